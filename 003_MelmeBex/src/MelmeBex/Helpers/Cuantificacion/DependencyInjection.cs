/*
 * Builds a new service provider on each call. It registers the Revit document, UI application and
 * event handler given by the caller, then core services, scanners, Revit services, exporters, use
 * cases and the main view model. Everything is a singleton, so each type resolves to one shared
 * instance within that provider.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Models.Cuantificacion;
using Microsoft.Extensions.DependencyInjection;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Configuración de Inyección de Dependencias usando Microsoft.Extensions.DependencyInjection
    /// </summary>
    public static class DependencyInjection
    {
        /// <summary>
        /// Configura y construye el contenedor de servicios
        /// </summary>
        public static ServiceProvider Configure(Document doc, UIApplication uiApp, ScheduleExternalEventHandler eventHandler)
        {
            var services = new ServiceCollection();

            // === CONTEXTO REVIT ===
            services.AddSingleton(doc);
            services.AddSingleton(uiApp);
            services.AddSingleton(eventHandler);

            // === SERVICIOS CORE ===
            services.AddSingleton<ILogService, FileLogService>();
            // A factory passes the repository the same Document and logger singletons that every
            // other service resolves.
            services.AddSingleton<ISettingsRepository>(sp => new JsonSettingsRepository(
                sp.GetRequiredService<Document>(),
                sp.GetRequiredService<ILogService>()
            ));

            // === HELPERS / SCANNERS ===
            services.AddSingleton<ScannerFactory>();
            services.AddSingleton<ScheduleBuilderService>();
            // The interface forwards to the ScheduleBuilderService singleton, so both resolve to
            // one instance rather than two.
            services.AddSingleton<IScheduleBuilder>(sp => sp.GetRequiredService<ScheduleBuilderService>());

            // === SERVICIOS REVIT ===
            services.AddSingleton<IParameterManager>(sp => new RevitParameterManager(
                sp.GetRequiredService<Document>(),
                sp.GetRequiredService<UIApplication>(),
                sp.GetRequiredService<ILogService>()
            ));

            // === SERVICIOS DE EXPORTACIÓN ===
            services.AddSingleton<ExcelExportService>();
            services.AddSingleton<CsvExportService>();

            // === USE CASES ===
            services.AddSingleton<MelmeBex.Services.Cuantificacion.ScanProjectUseCase>();
            services.AddSingleton<MelmeBex.Services.Cuantificacion.GenerateSchedulesUseCase>();

            // === VIEWMODELS ===
            services.AddSingleton<MainViewModel>();

            // The caller owns the provider. Disposing it disposes singletons the container
            // created, but not doc, uiApp or eventHandler, which were registered as ready
            // instances.
            return services.BuildServiceProvider();
        }
    }
}

/*
 * Service container of the take-off (Metrados) window: Initialize builds one container around
 * the active document and the region profile now active, with the document service, one service
 * per trade, the export service and the orchestrator that runs them all; Resolve hands them to the
 * window and its controls; Shutdown disposes it, so a change of country rebuilds every service
 * under the new profile (MetradosWindow.ReiniciarConNuevoPerfil).
 */
using System;
using Autodesk.Revit.UI;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using Microsoft.Extensions.DependencyInjection;

namespace App.Quantities
{
    public static class AppServices
    {
        private static ServiceProvider _provider;

        public static bool IsInitialized => _provider != null;

        public static void Initialize(UIApplication uiApp)
        {
            if (uiApp == null) throw new ArgumentNullException(nameof(uiApp));
            Shutdown();
            var services = new ServiceCollection();
            services.AddSingleton(uiApp);
            services.AddSingleton<IRegionProfile>(_ => RegionProfileContext.Current);
            services.AddSingleton(sp => new RevitDocumentService(sp.GetRequiredService<UIApplication>()));
            services.AddSingleton<IConcretoService>(sp => new ConcreteQuantityExtractor(sp.GetRequiredService<RevitDocumentService>(), sp.GetRequiredService<IRegionProfile>()));
            services.AddSingleton<IAceroService>(sp => new SteelTakeoffService(sp.GetRequiredService<RevitDocumentService>(), sp.GetRequiredService<IRegionProfile>()));
            services.AddSingleton<IEncofradoService>(sp => new FormworkTakeoffService(sp.GetRequiredService<RevitDocumentService>(), sp.GetRequiredService<IRegionProfile>()));
            services.AddSingleton<IAlbanileriaService>(sp => new MasonryTakeoffService(sp.GetRequiredService<RevitDocumentService>(), sp.GetRequiredService<IRegionProfile>()));
            services.AddSingleton<IAcabadosService>(sp => new FinishesTakeoffService(sp.GetRequiredService<RevitDocumentService>(), sp.GetRequiredService<IRegionProfile>()));
            services.AddSingleton<ICarpinteriaService>(sp => new CarpinteriaQuantityService(sp.GetRequiredService<RevitDocumentService>()));
            services.AddSingleton<IInstalacionesService>(sp => new InstallationQuantityService(sp.GetRequiredService<RevitDocumentService>(), sp.GetRequiredService<IRegionProfile>()));
            services.AddSingleton<IExportacionService, ExportService>();
            services.AddSingleton<IMetradosOrchestrator>(sp => new TakeoffOrchestrator(
                sp.GetRequiredService<RevitDocumentService>(),
                sp.GetRequiredService<IConcretoService>(),
                sp.GetRequiredService<IAceroService>(),
                sp.GetRequiredService<IEncofradoService>(),
                sp.GetRequiredService<IAlbanileriaService>(),
                sp.GetRequiredService<IAcabadosService>(),
                sp.GetRequiredService<ICarpinteriaService>(),
                sp.GetRequiredService<IInstalacionesService>()));
            _provider = services.BuildServiceProvider();
        }

        /// <summary>The registered service; throws when the container is not built or lacks it.</summary>
        public static T Resolve<T>() where T : class
        {
            if (_provider == null) throw new InvalidOperationException(nameof(AppServices) + ": not initialized");
            return _provider.GetRequiredService<T>();
        }

        /// <summary>The registered service, or null when the container is not built or lacks it.</summary>
        public static T ResolveOptional<T>() where T : class => _provider?.GetService<T>();

        public static void Shutdown()
        {
            var p = _provider;
            _provider = null;
            p?.Dispose();
        }
    }
}

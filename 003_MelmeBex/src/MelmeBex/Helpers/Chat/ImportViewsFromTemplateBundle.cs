/*
 * Provides an import bundle whose execution runs one action on the Revit API thread through the
 * shared event handler and always returns a failure saying template selection is not yet
 * implemented. ExecuteAsync wraps the wait in Task.Run, assigns the handler's RevitAction,
 * triggers it with EjecutarYEsperar and returns the result the action captured. Its workload
 * estimate and validation return fixed answers without inspecting the document.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Bundle de IMPORTACIÓN: Carga configuración de vistas desde plantilla
    /// </summary>
    public class ImportViewsFromTemplateBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_IMPORT_VIEWS_TEMPLATE";

        public string DisplayName => "Importar vistas desde plantilla";

        public string Description => "Importa configuración de vistas desde archivo plantilla";

        public BundleCategory Category => BundleCategory.Import;

        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler,
            Dictionary<string, object> parameters = null)
        {
            // Task.Run keeps the blocking wait in EjecutarYEsperar off the calling thread.
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;
                // Assigned before the event is triggered, this action replaces whatever the shared
                // handler held and sets result through the closure.
                eventHandler.RevitAction = (app) =>
                {
                    result = BundleExecutionResult.Fail(
                        "Bundle IMPORT requiere interfaz de usuario.\n" +
                        "Implementación pendiente: Selección de plantilla.");
                };
                eventHandler.EjecutarYEsperar(externalEvent);
                // A null result means the action never ran, so the fallback failure is returned
                // instead.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// Estima cantidad de vistas a importar
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // Returns 5 for any document, including null, since doc is never read.
            return 5;  // Estimado tentativo
        }

        /// <summary>
        /// Valida prerrequisitos antes de ejecutar
        /// </summary>
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Reports the bundle as valid for every document.
            return BundleValidationResult.Valid();
        }
    }
}

/*
 * Provides an import bundle whose execution runs one action on the Revit API thread through the
 * shared event handler and always returns a failure saying Excel file selection is not yet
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
    /// Bundle de IMPORTACIÓN: Carga hojas desde archivo Excel
    /// </summary>
    public class ImportSheetsFromExcelBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_IMPORT_SHEETS_EXCEL";

        public string DisplayName => "Importar hojas desde Excel";

        public string Description => "Importa lista de hojas desde archivo Excel";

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
                // The action must be assigned before the event is triggered; it replaces whatever
                // action the shared handler held and writes result through the closure.
                eventHandler.RevitAction = (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;

                    result = BundleExecutionResult.Fail(
                        "Bundle IMPORT requiere interfaz de usuario.\n" +
                        "Implementación pendiente: Selección de archivo Excel.");
                };
                eventHandler.EjecutarYEsperar(externalEvent);
                // result stays null when the action never ran, which yields this fallback failure
                // instead of a null return.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// Estima cantidad de hojas a importar
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // Returns 10 for any document, including null, since doc is never read.
            return 10;  // Estimado tentativo
        }

        /// <summary>
        /// Valida prerrequisitos antes de ejecutar
        /// </summary>
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            return BundleValidationResult.Valid();
        }
    }
}

/*
 * Defines a generic-model dimensioning command that uses the same execution pattern as the other
 * bundles. It assigns a Revit action to the shared event handler, waits on the external event and
 * returns whatever result the action recorded. Inside the action, the transaction is started and
 * committed around an Ok result with zero counts, and no elements are collected.
 * EstimateWorkloadAsync returns a constant, and ValidateAsync accepts every document.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    public class DimensionGenericModelsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_DIM_GENERIC_MODELS";
        public string DisplayName => "Acotar modelos genéricos";
        public string Description => "Acota modelos genéricos estructurales";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                // Stays null unless the Revit action runs before EjecutarYEsperar returns, which
                // selects the fallback failure at the end.
                BundleExecutionResult result = null;

                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;

                    using (Transaction t = new Transaction(doc, "Acotar Modelos Genéricos"))
                    {
                        t.Start();

                        try
                        {
                            // The result is set before Commit, so if Commit throws, the catch
                            // replaces it with a failure.
                            result = BundleExecutionResult.Ok("", 0, 0);
                            t.Commit();
                        }
                        catch (Exception ex)
                        {
                            t.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);

                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // The estimate is a fixed 10 and does not read the document.
            return 10;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // No condition is checked, so validation passes for any document, including an empty
            // one.
            return BundleValidationResult.Valid();
        }
    }
}

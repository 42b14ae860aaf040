/*
 * Tags every electrical fixture in all non-template plan views, as a chat bundle command.
 * ExecuteAsync gives the external event handler a Revit action, waits on a worker thread for that
 * action to run, and returns the result the action stored. EstimateWorkloadAsync and ValidateAsync
 * both count fixture instances in the document: one reports the count as the workload, the other
 * fails when it is zero.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Services.Chat;

namespace MelmeBex.Helpers.Chat
{
    public class TagOutletsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ELEC_TAG_OUTLETS";
        public string DisplayName => "Etiquetar tomacorrientes";
        public string Description => "Etiqueta todos los tomacorrientes en las vistas activas";
        public BundleCategory Category => BundleCategory.Tag;
        public string DisciplineCode => "DISCIPLINE_ELECTRICAL";

        public async System.Threading.Tasks.Task<BundleExecutionResult> ExecuteAsync(
            UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler,
            System.Collections.Generic.Dictionary<string, object> parameters = null)
        {
            // Runs on a pool thread so the wait inside EjecutarYEsperar does not block the caller,
            // while the Revit work itself happens when the external event fires.
            return await System.Threading.Tasks.Task.Run(() =>
            {
                // Stays null if the action never runs, which makes the return below fall back to
                // the failure message.
                BundleExecutionResult result = null;
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var t = new Transaction(doc, "Etiquetar Tomacorrientes"))
                    {
                        t.Start();
                        // All views share one transaction, so an exception in any view rolls back
                        // the tags already placed in the others.
                        try
                        {
                            var viewIds = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate).ToList();
                            int tagged = BulkOperationsHelper.TagElementsInMultipleViews(doc, viewIds.Cast<View>().ToList(), BuiltInCategory.OST_ElectricalFixtures);
                            if (t.Commit() != TransactionStatus.Committed) { result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de tomacorrientes"); return; }
                            result = BundleExecutionResult.Ok("Tomacorrientes etiquetados", tagged, tagged);
                        }
                        catch (System.Exception ex) { t.RollBack(); result = BundleExecutionResult.Fail($"Error: {ex.Message}"); }
                    }
                };
                eventHandler.EjecutarYEsperar(externalEvent);
                // Reached only after the wait ends, so a null result means the action did not
                // execute.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        public async System.Threading.Tasks.Task<int> EstimateWorkloadAsync(Document doc)
        {
            await System.Threading.Tasks.Task.CompletedTask;
            // Counts placed instances only; with 12 outlets placed from 3 loaded types the result
            // is 12, not 15.
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                .WhereElementIsNotElementType().Count();
        }

        public async System.Threading.Tasks.Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await System.Threading.Tasks.Task.CompletedTask;
            int count = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                .WhereElementIsNotElementType().Count();
            return count > 0 ? BundleValidationResult.Valid() : BundleValidationResult.Invalid("No hay tomacorrientes en el proyecto");
        }
    }
}

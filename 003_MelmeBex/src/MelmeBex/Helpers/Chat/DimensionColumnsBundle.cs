/*
 * Runs a chat-triggered bundle that asks BulkOperationsHelper to dimension structural columns in
 * every non-template plan view, all inside one Revit transaction. ExecuteAsync puts the work into
 * the external event handler, because Revit API changes must run in Revit's own context, and waits
 * for it on a worker thread. It then reports the total number of dimensions the helper returned.
 * EstimateWorkloadAsync and ValidateAsync both count placed column instances and finish
 * synchronously despite their async signatures.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Services.Chat;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Acota columnas estructurales
    /// </summary>
    public class DimensionColumnsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_DIM_COLUMNS";
        public string DisplayName => "Acotar columnas";
        public string Description => "Acota todas las columnas estructurales";

        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(
            UIApplication uiApp, 
            ExternalEvent externalEvent, 
            RevitExternalEventHandler eventHandler, 
            Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;
                
                // The lambda sets result through the closure, and result stays null if the handler
                // never runs it.
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Acotar Columnas"))
                    {
                        trans.Start();
                        try
                        {
                            // Templates are excluded, so only plan views that display the model
                            // are passed to the helper.
                            var views = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();
                                
                            int dimensionsCreated = 0;
                            // All views share one transaction, so an exception in any view also
                            // rolls back the dimensions already added in earlier views.
                            foreach (var view in views)
                            {
                                var dims = BulkOperationsHelper.DimensionElementsByCategory(doc, view, 
                                    BuiltInCategory.OST_StructuralColumns);
                                // Counts add up across views; two plan views that return 5 and 3
                                // dimensions give 8.
                                dimensionsCreated += dims.Count;
                            }
                            
                            trans.Commit();
                            // The same total is passed for both count arguments of the result.
                            result = BundleExecutionResult.Ok("Columnas acotadas", dimensionsCreated, dimensionsCreated);
                        }
                        catch (System.Exception ex)
                        {
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };
                
                eventHandler.EjecutarYEsperar(externalEvent);
                // A null result means the action never ran, so a failure is returned instead of
                // null.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // Estimar número de columnas
            var columns = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .ToList();
            // For example, 10 placed columns give an estimate of 10 whether the document has 1
            // plan view or 5.
            return columns.Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Type elements are excluded, so a project that has column families loaded but no
            // columns placed is reported invalid.
            var columns = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .ToList();
            // Only the presence of columns is checked; a document with columns but no plan views
            // still passes.
            if (columns.Count == 0)
                return BundleValidationResult.Invalid("No hay columnas");
            return BundleValidationResult.Valid();
        }
    }
}

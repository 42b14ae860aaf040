/*
 * Runs a chat-triggered bundle that finds every scope box in one Revit transaction and has
 * BulkOperationsHelper create views from them. ExecuteAsync puts the document work into the
 * external event handler, because Revit API changes must run in Revit's own context, and waits for
 * it on a worker thread. EstimateWorkloadAsync and ValidateAsync only read the document and finish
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
    /// Crea planos estructurales para cada scope box
    /// </summary>
    public class CreateStructuralViewsByScopeBoxBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_CREATE_VIEWS_BY_SCOPEBOX";
        public string DisplayName => "Crear planos estructurales por scope box";
        public string Description => "Crea planos estructurales para cada scope box";

        public BundleCategory Category => BundleCategory.Create;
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
                    using (var trans = new Transaction(doc, "Crear Vistas Estructurales por Scope Box"))
                    {
                        trans.Start();
                        try
                        {
                            var scopeBoxes = BulkOperationsHelper.GetAllScopeBoxes(doc);
                            var createdViews = BulkOperationsHelper.CreateViewsByScopeBoxes(doc, scopeBoxes);
                            
                            // Commit happens only after both helper calls succeed; an exception
                            // rolls back every view created so far.
                            trans.Commit();
                            // The two counts reported are the number of scope boxes found and the
                            // number of views the helper returned.
                            result = BundleExecutionResult.Ok("Planos estructurales creados", scopeBoxes.Count, createdViews.Count);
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
            var scopeBoxes = BulkOperationsHelper.GetAllScopeBoxes(doc);
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).ToList();
            // The estimate assumes one view per scope box per level, so 3 scope boxes and 4 levels
            // give 12; every Level element in the document is counted.
            return scopeBoxes.Count * levels.Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Validation checks only that scope boxes exist; a document with no levels still
            // passes.
            if (!BulkOperationsHelper.HasScopeBoxes(doc))
                return BundleValidationResult.Invalid("No hay scope boxes");
            return BundleValidationResult.Valid();
        }
    }
}

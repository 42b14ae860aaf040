/*
 * Defines a chat command that dimensions walls on every non-template plan view, in one
 * transaction, but only visits views containing at least one wall whose type function is Exterior.
 * ExecuteAsync sets a closure on the handler's RevitAction, calls EjecutarYEsperar, and returns
 * the outcome the closure stored, or a fallback failure if nothing was stored.
 * EstimateWorkloadAsync counts exterior walls across the whole model, while ValidateAsync only
 * checks that some wall exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Models.Chat;
using MelmeBex.Services.Chat;

namespace MelmeBex.Helpers.Chat
{
    public class DimensionExteriorWallsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_DIM_EXTERIOR_WALLS";
        public string DisplayName => "Acotar muros exteriores";
        public string Description => "Acota automaticamente todos los muros exteriores";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            // Task.Run keeps the wait for EjecutarYEsperar off the caller's thread.
            return await Task.Run(() =>
            {
                // This stays null unless the closure reaches the end of its try or its catch. A
                // null value picks the retry message on the last line.
                BundleExecutionResult result = null;
                
                eventHandler.RevitAction = (UIApplication app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    
                    using (Transaction trans = new Transaction(doc, "Acotar Muros Exteriores"))
                    {
                        trans.Start();
                        // The single Commit after the loop keeps all views in one undoable step.
                        // An exception in any view rolls back the work on all of them.
                        try
                        {
                            // Every non-template ViewPlan in the document is visited, whether or
                            // not it is open.
                            var viewPlans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int totalProcessed = 0;
                            foreach (var view in viewPlans)
                            {
                                // Filtrar por muros exteriores
                                var walls = new FilteredElementCollector(doc, view.Id)
                                    .OfCategory(BuiltInCategory.OST_Walls)
                                    .WhereElementIsNotElementType()
                                    .OfType<Wall>()
                                    .Where(w => w.WallType.Function == WallFunction.Exterior)
                                    .ToList();

                                // The filtered list only decides whether this view is processed. A
                                // view with no exterior wall is skipped. A view with any exterior
                                // wall is passed to the helper with the whole OST_Walls category
                                // rather than with this list.
                                if (walls.Any())
                                {
                                    var result2 = BulkOperationsHelper.DimensionElementsByCategory(doc, view, BuiltInCategory.OST_Walls);
                                    // For example, if two qualifying views return 5 and 3, the
                                    // total is 8, and it is reported as both numeric arguments to
                                    // Ok.
                                    totalProcessed += result2.Count;
                                }
                            }

                            trans.Commit();
                            result = BundleExecutionResult.Ok("Muros exteriores acotados", totalProcessed, totalProcessed);
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);
                // This path is reached when EjecutarYEsperar returns without the closure having
                // set a result.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            // The already-completed task means this method runs synchronously.
            await Task.CompletedTask;
            var walls = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType()
                .OfType<Wall>()
                .Where(w => w.WallType.Function == WallFunction.Exterior)
                .ToList();
            return walls.Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Walls of every function are counted here, not just exterior ones. The only rejected
            // case is a model with no wall instances at all.
            int wallCount = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType()
                .ToList()
                .Count;
            if (wallCount == 0)
                return BundleValidationResult.Invalid("No hay muros en el proyecto");
            return BundleValidationResult.Valid();
        }
    }
}

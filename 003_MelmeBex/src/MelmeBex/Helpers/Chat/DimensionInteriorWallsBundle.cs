/*
 * Defines a chat command that runs wall dimensioning on every non-template plan view inside one
 * transaction. ExecuteAsync sets a closure on the handler's RevitAction, calls EjecutarYEsperar,
 * and returns the outcome the closure stored, falling back to a failure if nothing was stored.
 * EstimateWorkloadAsync counts walls whose type function is Interior, and ValidateAsync only
 * requires that some wall exists.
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
    public class DimensionInteriorWallsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_DIM_INTERIOR_WALLS";
        public string DisplayName => "Acotar muros interiores";
        public string Description => "Acota automaticamente todos los muros interiores";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                // This is assigned only inside the closure. It stays null if the closure did not
                // finish before EjecutarYEsperar returned.
                BundleExecutionResult result = null;
                
                eventHandler.RevitAction = (UIApplication app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    
                    using (Transaction trans = new Transaction(doc, "Acotar Muros Interiores"))
                    {
                        trans.Start();
                        // All views share one transaction. The Commit after the loop makes a
                        // single undo step, and an exception anywhere triggers RollBack for every
                        // view.
                        try
                        {
                            var viewPlans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int totalProcessed = 0;
                            foreach (var view in viewPlans)
                            {
                                // Each view is passed to the helper with the whole OST_Walls
                                // category, and wall function is not checked at this point. For
                                // example, per-view counts of 2, 7 and 0 add up to 9.
                                var result2 = BulkOperationsHelper.DimensionElementsByCategory(doc, view, BuiltInCategory.OST_Walls);
                                totalProcessed += result2.Count;
                            }

                            trans.Commit();
                            result = BundleExecutionResult.Ok("Muros interiores acotados", totalProcessed, totalProcessed);
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);
                // If the closure never set a result, the user is asked to close open dialogs or
                // commands and try again.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            // Nothing is awaited, so the count that follows runs synchronously.
            await Task.CompletedTask;
            var walls = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType()
                .OfType<Wall>()
                .Where(w => w.WallType.Function == WallFunction.Interior)
                .ToList();
            return walls.Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Walls of any function count here. A model with zero wall instances is the only one
            // rejected.
            int wallCount = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType()
                .ToList()
                .Count;
            if (wallCount == 0)
                return BundleValidationResult.Invalid("No hay muros");
            return BundleValidationResult.Valid();
        }
    }
}

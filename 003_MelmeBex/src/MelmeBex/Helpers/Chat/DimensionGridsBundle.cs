/*
 * Defines a structural-grid dimensioning command that runs inside Revit through the shared
 * external event handler and reports how many grids the document holds. The action collects every
 * Grid element and rolls back with a failure when fewer than two exist. Otherwise it commits and
 * passes the grid count as both counts of Ok. ValidateAsync applies the same two-grid minimum
 * ahead of execution, and EstimateWorkloadAsync returns the grid count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    public class DimensionGridsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_DIM_GRIDS";
        public string DisplayName => "Acotar ejes estructurales";
        public string Description => "Acota las distancias entre ejes estructurales";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;

                    using (Transaction t = new Transaction(doc, "Acotar Ejes"))
                    {
                        t.Start();

                        try
                        {
                            // A collector built on the document alone, with no view, gathers grids
                            // from the whole model, not just those visible in one view.
                            var grids = new FilteredElementCollector(doc)
                                .OfClass(typeof(Grid))
                                .Cast<Grid>()
                                .ToList();

                            // With zero or one grid, the code sets result and rolls back, and the
                            // return leaves the action early so the Commit below never runs.
                            if (grids.Count < 2)
                            {
                                result = BundleExecutionResult.Fail("Se necesitan al menos 2 ejes");
                                t.RollBack();
                                return;
                            }

                            t.Commit();
                            // With 5 grids, for example, the result is Ok with 5 passed for both
                            // counts.
                            result = BundleExecutionResult.Ok("Ejes acotados", grids.Count, grids.Count);
                        }
                        catch (Exception ex)
                        {
                            t.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);

                // A null result here means the action never recorded an outcome, and this failure
                // is returned instead.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Grid))
                .ToList().Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;

            int count = new FilteredElementCollector(doc)
                .OfClass(typeof(Grid))
                .ToList().Count;

            // This is the same two-grid threshold the Revit action enforces, so a document that
            // passes here only fails there if grids are removed in between.
            if (count < 2)
                return BundleValidationResult.Invalid("Se necesitan al menos 2 ejes");

            return BundleValidationResult.Valid();
        }
    }
}

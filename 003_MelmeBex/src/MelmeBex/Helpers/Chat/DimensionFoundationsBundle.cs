/*
 * Defines a structural-foundation dimensioning command that hands a Revit action to the shared
 * event handler and waits for it to finish. That action opens one transaction and walks every
 * non-template plan view. In each view it calls BulkOperationsHelper.DimensionElementsByCategory
 * for the foundation category and adds up the returned counts. ValidateAsync and
 * EstimateWorkloadAsync read the document directly and count placed foundation instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Services.Chat;

namespace MelmeBex.Helpers.Chat
{
    public class DimensionFoundationsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_DIM_FOUNDATIONS";
        public string DisplayName => "Acotar fundaciones";
        public string Description => "Acota todas las fundaciones estructurales";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            // Task.Run moves assigning the action and waiting on the event off the caller's
            // thread, and the lambda's returned value becomes the awaited result.
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                // The closure captures result, which is written inside the Revit action and read
                // after EjecutarYEsperar returns, so the action has to be assigned before that
                // call.
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;

                    // The transaction is created and started outside the try, so an exception from
                    // either escapes this catch and leaves result null.
                    using (Transaction t = new Transaction(doc, "Acotar Fundaciones"))
                    {
                        t.Start();

                        try
                        {
                            // IsTemplate excludes view templates, so only real plan views are
                            // dimensioned.
                            var plantas = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int totalDimensiones = 0;

                            foreach (var planta in plantas)
                            {
                                // A single transaction spans all views, so a failure in any view
                                // rolls back dimensions already added in earlier ones. For
                                // example, three plans returning 4, 0 and 2 dimensions give a
                                // total of 6.
                                var dims = BulkOperationsHelper.DimensionElementsByCategory(doc, planta, BuiltInCategory.OST_StructuralFoundation);
                                totalDimensiones += dims.Count;
                            }

                            t.Commit();
                            result = BundleExecutionResult.Ok("", totalDimensiones, totalDimensiones);
                        }
                        catch (Exception ex)
                        {
                            t.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);

                // If the action has not set result by the time the wait returns, this failure
                // message is returned instead.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // WhereElementIsNotElementType keeps placed foundations and drops their family types,
            // and that instance count is the workload estimate.
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType()
                .ToList().Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;

            var fundaciones = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType()
                .ToList();

            // A document with no foundations is invalid, and any count of one or more passes.
            if (fundaciones.Count == 0)
                return BundleValidationResult.Invalid("No hay fundaciones");

            return BundleValidationResult.Valid();
        }
    }
}

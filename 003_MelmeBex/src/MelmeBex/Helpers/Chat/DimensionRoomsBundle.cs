/*
 * Defines a chat command that adds room dimensions to every non-template plan view in the model,
 * all inside one transaction. ExecuteAsync sets a closure as the handler's RevitAction and then
 * calls EjecutarYEsperar on the external event. The closure stores its outcome in a local
 * variable, and the outer task returns that value once the call ends. EstimateWorkloadAsync and
 * ValidateAsync read the model directly and count room instances.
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
    public class DimensionRoomsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_DIM_ROOMS";
        public string DisplayName => "Acotar habitaciones";
        public string Description => "Acota las dimensiones de todas las habitaciones";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            // Task.Run moves the waiting onto a thread-pool thread, so awaiting this method does
            // not hold the caller's thread while EjecutarYEsperar runs.
            return await Task.Run(() =>
            {
                // Only the closure assigns this. If it is still null after EjecutarYEsperar, the
                // fallback failure below is returned.
                BundleExecutionResult result = null;
                
                eventHandler.RevitAction = (UIApplication app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    
                    using (Transaction trans = new Transaction(doc, "Acotar Habitaciones"))
                    {
                        trans.Start();
                        // Commit runs only after every view is done. Any exception goes to
                        // RollBack, which discards the dimensions already added to earlier views,
                        // so the model gets either all of them or none.
                        try
                        {
                            // Template views are skipped. Every other ViewPlan in the document is
                            // processed, not only the active one.
                            var viewPlans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int totalProcessed = 0;
                            foreach (var view in viewPlans)
                            {
                                var result2 = BulkOperationsHelper.DimensionElementsByCategory(doc, view, BuiltInCategory.OST_Rooms);
                                // Counts are summed per view. For example, three plans returning
                                // 4, 0 and 2 give 6, and that same total is passed as both numeric
                                // arguments to Ok.
                                totalProcessed += result2.Count;
                            }

                            trans.Commit();
                            result = BundleExecutionResult.Ok("Habitaciones acotadas", totalProcessed, totalProcessed);
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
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
            // Nothing is actually awaited, since the task is already complete. The count below
            // runs synchronously on the calling thread.
            await Task.CompletedTask;
            // Each room instance is counted once for the whole document, so this figure can differ
            // from totalProcessed, which is summed view by view.
            var rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .ToList();
            return rooms.Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            int roomCount = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .ToList()
                .Count;
            // Only a count of zero is rejected. A single room is enough to pass.
            if (roomCount == 0)
                return BundleValidationResult.Invalid("No hay habitaciones en el proyecto");
            return BundleValidationResult.Valid();
        }
    }
}

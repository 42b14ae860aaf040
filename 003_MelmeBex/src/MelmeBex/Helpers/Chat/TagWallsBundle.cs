/*
 * Offers a chat command that tags walls in every non-template floor-plan view of the active
 * document. ExecuteAsync hands a Revit action to the shared event handler, raises the external
 * event and blocks on a pool thread until Revit has run it, then returns the result the action
 * stored. The tagging runs inside one transaction, committed on success and rolled back on any
 * exception. EstimateWorkloadAsync and ValidateAsync both count wall instances synchronously on
 * the caller's thread.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using MelmeBex.Services.Chat;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Bundle para etiquetar todos los muros en vistas activas.
    /// </summary>
    public class TagWallsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_TAG_WALLS";
        public string DisplayName => "Etiquetar muros";
        public string Description => "Etiqueta todos los muros en las vistas activas del proyecto";
        public BundleCategory Category => BundleCategory.Tag;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler,
            Dictionary<string, object> parameters = null)
        {
            // Ejecuta la espera sincrónica en un thread de Task.Run
            return await Task.Run(() =>
            {
                // Stays null if Revit never runs the action, which selects the failure message at
                // the end.
                BundleExecutionResult result = null;

                // Set before the event is raised so the handler runs this action; the closure
                // writes its outcome into result.
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var transaction = new Transaction(doc, "Etiquetar Muros"))
                    {
                        transaction.Start();
                        try
                        {
                            // Only plan views that are not templates are passed on as target
                            // views.
                            var viewCollector = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int tagsCreated = BulkOperationsHelper.TagElementsInMultipleViews(
                                doc,
                                viewCollector.Cast<View>().ToList(),
                                BuiltInCategory.OST_Walls);

                            if (transaction.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de muros");
                                return;
                            }
                            result = BundleExecutionResult.Ok(
                                "Muros etiquetados exitosamente", tagsCreated, tagsCreated);
                        }
                        catch (System.Exception ex)
                        {
                            // Rolling back undoes any tags created before the exception, so a
                            // failure leaves the model unchanged.
                            transaction.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                // EjecutarYEsperar pone en cola el Raise y espera bloqueante
                // hasta que Revit lo ejecute.
                eventHandler.EjecutarYEsperar(externalEvent);

                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            // Awaiting an already completed task never yields, so the method runs entirely
            // synchronously.
            await Task.CompletedTask;
            // WhereElementIsNotElementType drops wall types, so only wall instances are counted:
            // 40 walls estimate 40, however many plan views show them.
            var walls = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType()
                .Count();
            return walls;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;

            var walls = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType()
                .Count();

            // A project with no wall instances is reported invalid.
            if (walls == 0)
                return BundleValidationResult.Invalid("No hay muros en el proyecto");

            return BundleValidationResult.Valid();
        }
    }
}

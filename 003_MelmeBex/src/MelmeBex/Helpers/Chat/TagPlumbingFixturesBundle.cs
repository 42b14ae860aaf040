/*
 * Tagging runs inside Revit as a single named transaction, triggered through an external event.
 * ExecuteAsync stores the work as the handler's action, raises the event and returns the outcome
 * that the action wrote into a captured local. EstimateWorkloadAsync and ValidateAsync run the
 * same synchronous count of placed fixture instances.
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
    /// Bundle para etiquetar equipos sanitarios (Plumbing Fixtures)
    /// </summary>
    public class TagPlumbingFixturesBundle : IBundleCommand
    {
        #region Propiedades

        public string CommandCode => "BUNDLE_PLUMB_TAG_FIXTURES";
        public string DisplayName => "Etiquetar equipos sanitarios";
        public string Description => "Etiqueta todos los equipos sanitarios en las vistas activas";
        public BundleCategory Category => BundleCategory.Tag;
        public string DisciplineCode => "DISCIPLINE_PLUMBING";

        #endregion

        #region Métodos públicos

        public async Task<BundleExecutionResult> ExecuteAsync(
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler,
            Dictionary<string, object> parameters = null)
        {
            // Task.Run keeps the wait for Revit off the caller's thread, while the model changes
            // happen inside the handler's action.
            return await Task.Run(() =>
            {
                // Stays null unless the action runs to a commit or a rollback.
                BundleExecutionResult resultado = null;

                // The action goes on the shared handler, so it must be assigned before the event
                // is raised.
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;

                    using (var trans = new Transaction(doc, "Etiquetar Equipos Sanitarios"))
                    {
                        trans.Start();
                        try
                        {
                            // Collects every plan view in the document, whether open or not, and
                            // skips only templates.
                            var views = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int count = BulkOperationsHelper.TagElementsInMultipleViews(
                                doc, views.Cast<View>().ToList(),
                                BuiltInCategory.OST_PlumbingFixtures);

                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                resultado = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de equipos sanitarios");
                                return;
                            }
                            resultado = BundleExecutionResult.Ok($"Equipos sanitarios etiquetados", count, count);
                        }
                        catch (System.Exception ex)
                        {
                            // Rolling back removes any tags already placed in earlier views, so a
                            // failure leaves the model unchanged.
                            trans.RollBack();
                            resultado = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);
                // A null result means the action never finished.
                return resultado ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// Each fixture instance counts once, however many plans show it. Excluding element types
        /// leaves only placed instances.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                .WhereElementIsNotElementType()
                .Count();
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;

            var count = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                .WhereElementIsNotElementType()
                .Count();

            // A model with zero placed fixtures is rejected before any tagging starts.
            if (count == 0)
                return BundleValidationResult.Invalid("No hay equipos sanitarios en el proyecto");

            return BundleValidationResult.Valid();
        }

        #endregion
    }
}

/*
 * Tags every structural column in every non-template floor plan of the active project as a chat
 * command. ExecuteAsync places the tagging work on the shared RevitExternalEventHandler as its
 * RevitAction and triggers it through the external event, because Revit accepts model edits only
 * from its own API context. The outcome comes back through a local that the callback captures.
 * EstimateWorkloadAsync and ValidateAsync only read the document, counting column instances
 * without a transaction.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using MelmeBex.Services.Chat;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Etiqueta todas las columnas estructurales en todos los planos del proyecto.
    /// </summary>
    public class TagColumnsBundle : IBundleCommand
    {
        /// <summary>
        /// Identifier that the chat service matches to select this command.
        /// </summary>
        public string CommandCode => "BUNDLE_STRUCT_TAG_COLUMNS";
        public string DisplayName => "Etiquetar columnas";
        public string Description => "Etiqueta todas las columnas estructurales";
        public BundleCategory Category => BundleCategory.Tag;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(
            Autodesk.Revit.UI.UIApplication uiApp,
            Autodesk.Revit.UI.ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler,
            System.Collections.Generic.Dictionary<string, object> parameters
            = null)
        {
            // Runs on a pool thread so the caller is not blocked while EjecutarYEsperar runs.
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                // Overwrites any earlier action on the shared handler, so the action must be set
                // before the event is raised and read back after it.
                eventHandler.RevitAction = (UIApp) =>
                {
                    var doc = UIApp.ActiveUIDocument?.Document;
                    // Revit rejects element creation outside an open transaction, so all tags are
                    // created inside this one.
                    using (var trans = new Transaction(doc, "Etiquetar Columnas"))
                    {
                        trans.Start();
                        try
                        {
                            // Template views are skipped; every other plan view in the document is
                            // passed to the helper.
                            var allPlans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int tagsCreated =
                                BulkOperationsHelper.TagElementsInMultipleViews(
                                    doc,
                                    allPlans.Cast<View>().ToList(),
                                    BuiltInCategory.OST_StructuralColumns);

                            // Commit happens only after the helper returns, so the tags are kept
                            // only if the whole run succeeds.
                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de columnas");
                                return;
                            }
                            result = BundleExecutionResult.Ok(
                                $"Columnas etiquetadas", tagsCreated, tagsCreated);
                        }
                        catch (System.Exception ex)
                        {
                            // Undoes every tag created so far, so a failure leaves the model
                            // unchanged.
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);

                // If result is still null when EjecutarYEsperar returns, the callback never
                // assigned it, so a failure is reported instead of null.
                return result ?? BundleExecutionResult.Fail(
                    "Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// Counts column instances across the whole document, not per plan, so the figure does not
        /// grow with the number of views.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Autodesk.Revit.DB.Document doc)
        {
            // Completes synchronously; the method is async only to satisfy the interface.
            await Task.CompletedTask;
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType().Count();
        }

        public async Task<BundleValidationResult> ValidateAsync(
            Autodesk.Revit.DB.Document doc)
        {
            await Task.CompletedTask;
            int count = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType().Count();
            // With zero instances the command is reported invalid; one or more is valid.
            if (count == 0)
                return BundleValidationResult.Invalid(
                    "No hay columnas en el proyecto");
            return BundleValidationResult.Valid();
        }
    }
}

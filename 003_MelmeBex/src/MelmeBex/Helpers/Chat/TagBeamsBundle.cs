/*
 * Tags every structural beam (structural framing category) in every non-template floor plan of the
 * active project as a chat command. The flow matches the column command. ExecuteAsync hands a
 * callback to the shared RevitExternalEventHandler, raises the external event, and reads the
 * result that the callback sets. Tagging runs in a single transaction that is committed on success
 * and rolled back on any exception. The estimate and validation methods read only instance counts.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using MelmeBex.Services.Chat;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Etiqueta todas las vigas estructurales en todos los planos del proyecto.
    /// </summary>
    public class TagBeamsBundle : IBundleCommand
    {
        /// <summary>
        /// Identifier that the chat service matches to select this command.
        /// </summary>
        public string CommandCode => "BUNDLE_STRUCT_TAG_BEAMS";
        public string DisplayName => "Etiquetar vigas";
        public string Description => "Etiqueta todas las vigas estructurales";
        public BundleCategory Category => BundleCategory.Tag;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(
            Autodesk.Revit.UI.UIApplication uiApp,
            Autodesk.Revit.UI.ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler,
            System.Collections.Generic.Dictionary<string, object> parameters
            = null)
        {
            // Moves the event round-trip off the calling thread.
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                // The handler is shared, so this assignment replaces whatever action was set
                // before it.
                eventHandler.RevitAction = (UIApp) =>
                {
                    var doc = UIApp.ActiveUIDocument?.Document;
                    // Every tag is created inside this transaction so the batch commits or rolls
                    // back as one unit.
                    using (var trans = new Transaction(doc, "Etiquetar Vigas"))
                    {
                        trans.Start();
                        try
                        {
                            // Collects all plan views except templates.
                            var allPlans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            // OST_StructuralFraming is the category Revit uses for beams.
                            int tagsCreated =
                                BulkOperationsHelper.TagElementsInMultipleViews(
                                    doc,
                                    allPlans.Cast<View>().ToList(),
                                    BuiltInCategory.OST_StructuralFraming);

                            // Reached only if tagging threw nothing, so a partial batch is never
                            // committed.
                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de vigas");
                                return;
                            }
                            result = BundleExecutionResult.Ok(
                                "Vigas etiquetadas", tagsCreated, tagsCreated);
                        }
                        catch (System.Exception ex)
                        {
                            // Discards every tag made before the exception.
                            trans.RollBack();
                            result = BundleExecutionResult.Fail(
                                $"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);

                // A null result means the callback never ran to an assignment, so a failure
                // message is returned.
                return result ?? BundleExecutionResult.Fail(
                    "Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// Counts framing instances, excluding types, across the whole document.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Autodesk.Revit.DB.Document doc)
        {
            await Task.CompletedTask;
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType().Count();
        }

        public async Task<BundleValidationResult> ValidateAsync(
            Autodesk.Revit.DB.Document doc)
        {
            // Finishes synchronously; the method is async only to satisfy the interface.
            await Task.CompletedTask;
            int count = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType().Count();
            // A project with no framing instances is rejected before execution.
            if (count == 0)
                return BundleValidationResult.Invalid(
                    "No hay vigas en el proyecto");
            return BundleValidationResult.Valid();
        }
    }
}

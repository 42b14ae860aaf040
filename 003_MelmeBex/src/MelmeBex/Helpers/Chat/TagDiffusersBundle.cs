/*
 * Labels every duct-terminal (diffuser) instance in all non-template plan views as one bundle
 * command. ExecuteAsync, on a worker thread, places a closure on the shared event handler and
 * triggers the external event, so the tagging runs inside a single transaction. The outcome comes
 * back through a captured variable. EstimateWorkloadAsync and ValidateAsync both count diffuser
 * instances, and the latter rejects a project with none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using MelmeBex.Services.Chat;

namespace MelmeBex.Helpers.Chat
{
    public class TagDiffusersBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_MECH_TAG_DIFFUSERS";
        public string DisplayName => "Etiquetar difusores";
        public string Description => "Etiqueta todos los difusores en las vistas activas";
        public BundleCategory Category => BundleCategory.Tag;
        public string DisciplineCode => "DISCIPLINE_MECHANICAL";

        public async Task<BundleExecutionResult> ExecuteAsync(
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler,
            Dictionary<string, object> parameters = null)
        {
            // The wait happens off the caller's thread; result is captured by the closure below
            // and is set only if that closure actually runs.
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                // Only stored on the handler here; it runs when the handler invokes it after the
                // external event is raised.
                eventHandler.RevitAction = (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    using (Transaction trans = new Transaction(doc, "Etiquetar Difusores"))
                    {
                        trans.Start();
                        try
                        {
                            // Template views are skipped, and only plan views are collected, so
                            // sections and 3D views receive no tags.
                            var views = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int tagged = BulkOperationsHelper.TagElementsInMultipleViews(
                                doc,
                                views.Cast<View>().ToList(),
                                BuiltInCategory.OST_DuctTerminal);

                            // Commit is reached only if tagging threw nothing; otherwise the catch
                            // rolls back every tag added in this transaction.
                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de difusores");
                                return;
                            }
                            // The same tagged count is passed for both numeric arguments.
                            result = BundleExecutionResult.Ok($"Difusores etiquetados", tagged, tagged);
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);

                // A null result means the action never completed, so a failure is returned instead
                // of null.
                return result ?? BundleExecutionResult.Fail(
                    "Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // Counts instances only, with types excluded. For example, 12 placed diffusers give
            // 12, regardless of how many views show them.
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_DuctTerminal)
                .WhereElementIsNotElementType()
                .Count();
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            var count = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_DuctTerminal)
                .WhereElementIsNotElementType()
                .Count();

            // Zero instances blocks execution, since there would be nothing to label.
            if (count == 0)
                return BundleValidationResult.Invalid("No hay difusores en el proyecto");

            return BundleValidationResult.Valid();
        }
    }
}

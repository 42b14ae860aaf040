/*
 * Runs three electrical bulk operations against the active Revit document: creating one plan view
 * per scope box, and tagging electrical fixtures or electrical equipment in every non-template
 * plan view. Each ExecuteAsync starts a thread-pool task, hands a lambda to the shared handler's
 * RevitAction, then calls EjecutarYEsperar with the external event and reads the result the lambda
 * captured. All model changes happen inside one transaction that commits on success and rolls back
 * on any exception, so a run applies everything or nothing. EstimateWorkloadAsync and
 * ValidateAsync finish synchronously and only count elements in the document they receive.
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
    #region Views

    /// <summary>
    /// Creates plan views from the model's scope boxes; the Ok result carries the scope box count
    /// and the created view count.
    /// </summary>
    public class CreateElectricalViewsByScopeBoxBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ELEC_CREATE_VIEWS_BY_SCOPEBOX";
        public string DisplayName => "Crear planos eléctricos por scope box";
        public string Description => "Crea planos eléctricos para cada scope box";
        public BundleCategory Category => BundleCategory.Create;
        public string DisciplineCode => "DISCIPLINE_ELECTRICAL";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                // The lambda writes into the captured result variable, and the outer task reads
                // that variable only after EjecutarYEsperar returns.
                eventHandler.RevitAction = (app) =>
                {
                    // The null-conditional yields a null document when no UI document is active.
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Crear Vistas Eléctricas por Scope Box"))
                    {
                        trans.Start();
                        try
                        {
                            // Scope boxes are collected before view creation and inside the same
                            // transaction, so the views are built from the model state at this
                            // moment.
                            var scopeBoxes = BulkOperationsHelper.GetAllScopeBoxes(doc);
                            var createdViews = BulkOperationsHelper.CreateViewsByScopeBoxes(doc, scopeBoxes);
                            trans.Commit();

                            // With 4 scope boxes and 4 views returned by the helper, this yields
                            // Ok with 4 and then 4; the second number follows what the helper
                            // created, not the box count.
                            result = BundleExecutionResult.Ok($"Planos eléctricos creados", scopeBoxes.Count, createdViews.Count);
                        }
                        catch (Exception ex)
                        {
                            // Rolling back discards any views created before the failure, so no
                            // partial set remains.
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);
                // A null result means the lambda never assigned it, and the user is told to close
                // open dialogs or commands and retry.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// Awaiting a completed task only satisfies the async signature; the estimate is one unit
        /// per scope box.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            var scopeBoxes = BulkOperationsHelper.GetAllScopeBoxes(doc);
            return scopeBoxes.Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // An empty model is reported as invalid before any transaction is attempted.
            var hasScopeBoxes = BulkOperationsHelper.HasScopeBoxes(doc);
            return hasScopeBoxes ?
                BundleValidationResult.Valid() :
                BundleValidationResult.Invalid("No hay scope boxes");
        }
    }

    #endregion

    #region Tags

    /// <summary>
    /// Tags the ElectricalFixtures built-in category; every placed instance in that category is
    /// treated as a switch, whatever its family.
    /// </summary>
    public class TagSwitchesBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ELEC_TAG_SWITCHES";
        public string DisplayName => "Etiquetar interruptores";
        public string Description => "Etiqueta todos los interruptores eléctricos";
        public BundleCategory Category => BundleCategory.Tag;
        public string DisciplineCode => "DISCIPLINE_ELECTRICAL";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Etiquetar Interruptores"))
                    {
                        trans.Start();
                        try
                        {
                            // View templates are excluded so tags go only to real plan views;
                            // other view types such as sections are never collected.
                            var allViews = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            // The cast to View matches the helper's list type; its return value is
                            // used as the tag count.
                            var tagged = BulkOperationsHelper.TagElementsInMultipleViews(doc, allViews.Cast<View>().ToList(), BuiltInCategory.OST_ElectricalFixtures);
                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de interruptores");
                                return;
                            }
                            // The same tag count fills both numeric slots, so 120 tags yields Ok
                            // with 120 and 120.
                            result = BundleExecutionResult.Ok($"Interruptores etiquetados", tagged, tagged);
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
            await Task.CompletedTask;
            // Excluding element types leaves only placed instances, so the estimate counts each
            // fixture once even though execution may tag it in several views.
            var switches = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                .WhereElementIsNotElementType()
                .ToList();

            return switches.Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // The count is taken on the materialized list; any nonzero count passes.
            int count = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                .WhereElementIsNotElementType()
                .ToList()
                .Count;

            if (count == 0)
                return BundleValidationResult.Invalid("No hay interruptores");

            return BundleValidationResult.Valid();
        }
    }

    /// <summary>
    /// Mirrors the switch command but targets the ElectricalEquipment category, so panels and any
    /// other equipment in it are tagged.
    /// </summary>
    public class TagElectricalPanelsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ELEC_TAG_PANELS";
        public string DisplayName => "Etiquetar tableros eléctricos";
        public string Description => "Etiqueta todos los tableros y paneles eléctricos";
        public BundleCategory Category => BundleCategory.Tag;
        public string DisciplineCode => "DISCIPLINE_ELECTRICAL";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Etiquetar Tableros"))
                    {
                        trans.Start();
                        try
                        {
                            // Collects the same non-template plan views as the switch command,
                            // independently of it.
                            var allViews = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            // Passes the ElectricalEquipment category; the returned tag count is
                            // reported as the result.
                            var tagged = BulkOperationsHelper.TagElementsInMultipleViews(doc, allViews.Cast<View>().ToList(), BuiltInCategory.OST_ElectricalEquipment);
                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de tableros");
                                return;
                            }
                            result = BundleExecutionResult.Ok($"Tableros etiquetados", tagged, tagged);
                        }
                        catch (Exception ex)
                        {
                            // Rollback removes any tags placed in earlier views before the
                            // exception.
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// The estimate is one unit per placed equipment instance, independent of how many plan
        /// views exist.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            var panels = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType()
                .ToList();

            return panels.Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            int count = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType()
                .ToList()
                .Count;

            // A model with no equipment instances fails validation with a message naming
            // electrical panels.
            if (count == 0)
                return BundleValidationResult.Invalid("No hay tableros eléctricos");

            return BundleValidationResult.Valid();
        }
    }

    #endregion
}

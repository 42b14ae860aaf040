/*
 * Three electrical bundles share one command shape: fixed identity properties, a check that the
 * model qualifies, a workload estimate, and an execute step. ExecuteAsync starts a thread-pool
 * task that stores a closure in the shared handler's RevitAction and then calls EjecutarYEsperar
 * with the external event, so the model work runs through that event. The closure writes into a
 * captured result variable, which is read once that call returns. Every model change in a bundle
 * goes into a single transaction that is either committed or rolled back as a whole.
 * ElectricalBundlesFactory registers one instance of each bundle with TasksBundleManager.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using MelmeBex.Services.Chat;
using Diagnostics2;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Dimensions lighting fixtures in every non-template floor plan and reports the total number
    /// of dimensions created across all views.
    /// </summary>
    public class DimensionLightingFixturesBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ELEC_DIM_FIXTURES";
        public string DisplayName => "Acotar luminarias";
        public string Description => "Acota la distribución de luminarias";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_ELECTRICAL";

        /// <summary>
        /// The parameters dictionary is never read, so callers cannot change the behaviour through
        /// it.
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                // Stays null unless the closure actually runs. A null value here triggers the
                // fallback failure message below.
                BundleExecutionResult result = null;
                // The handler holds only one action, so this assignment must come before the event
                // is raised. Otherwise the handler would run whatever action it held before.
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var tx = new Transaction(doc, "Acotar Luminarias"))
                    {
                        tx.Start();
                        try
                        {
                            // Templates are filtered out so that only real plan views get
                            // dimensions.
                            var views = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int totalDims = 0;
                            foreach (var view in views)
                            {
                                var dims = BulkOperationsHelper.DimensionElementsByCategory(
                                    doc,
                                    view,
                                    BuiltInCategory.OST_LightingFixtures);
                                // Per-view counts are summed. For example, three plans returning
                                // 4, 0 and 2 dimensions give a total of 6.
                                totalDims += dims.Count;
                            }
                            // The commit happens only after every view is processed. An exception
                            // in any view rolls back the dimensions already added to earlier
                            // views.
                            tx.Commit();
                            // The same total is passed for both counts, because no separate
                            // planned figure exists for dimensions.
                            result = BundleExecutionResult.Ok("Luminarias acotadas", totalDims, totalDims);
                        }
                        catch (Exception ex)
                        {
                            tx.RollBack();
                            result = BundleExecutionResult.Fail("Error: " + ex.Message);
                        }
                    }
                };
                eventHandler.EjecutarYEsperar(externalEvent);
                // Covers the case where EjecutarYEsperar returns without the closure ever
                // assigning a result.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// Counts placed fixture instances, not the views the dimensions go into. The awaited
        /// completed task makes the method finish synchronously.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_LightingFixtures).WhereElementIsNotElementType().ToList().Count;
        }

        /// <summary>
        /// Only a model with no lighting fixture instances is rejected. Plan views are not checked,
        /// so a model with fixtures but no plans still passes.
        /// </summary>
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            var count = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_LightingFixtures).WhereElementIsNotElementType().ToList().Count;
            if (count == 0)
                return BundleValidationResult.Invalid("No hay luminarias", null);
            return BundleValidationResult.Valid();
        }
    }

    public static class ElectricalBundlesFactory
    {
        /// <summary>
        /// Registers a fresh instance of each bundle. The order of registration is the order of
        /// these calls.
        /// </summary>
        public static void RegisterAllBundles()
        {
            TasksBundleManager.RegisterBundle(new CreateElectricalViewsByLevelBundle());
            TasksBundleManager.RegisterBundle(new TagLightingFixturesBundle());
            TasksBundleManager.RegisterBundle(new TagOutletsBundle());
            TasksBundleManager.RegisterBundle(new TagSwitchesBundle());
            TasksBundleManager.RegisterBundle(new TagElectricalPanelsBundle());
            TasksBundleManager.RegisterBundle(new CreateElectricalViewsByScopeBoxBundle());
            TasksBundleManager.RegisterBundle(new DimensionLightingFixturesBundle());
        }
    }

    /// <summary>
    /// Creates one floor plan for every level in the project and names it after that level.
    /// </summary>
    public class CreateElectricalViewsByLevelBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ELEC_CREATE_VIEWS_BY_LEVEL";
        public string DisplayName => "Crear planos eléctricos por nivel";
        public string Description => "Crea planos eléctricos para todos los niveles";
        public BundleCategory Category => BundleCategory.Create;
        public string DisciplineCode => "DISCIPLINE_ELECTRICAL";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var tx = new Transaction(doc, "Crear Vistas Eléctricas"))
                    {
                        tx.Start();
                        try
                        {
                            // Sorting by elevation creates the views from the lowest level to the
                            // highest.
                            var levels = new FilteredElementCollector(doc)
                                .OfClass(typeof(Level))
                                .Cast<Level>()
                                .OrderBy(l => l.Elevation)
                                .ToList();

                            // Every plan uses the document's default floor-plan view type, and no
                            // type is chosen per level.
                            var viewFamilyType = doc.GetDefaultElementTypeId(ElementTypeGroup.ViewTypeFloorPlan);
                            var createdViews = new List<ViewPlan>();

                            foreach (var level in levels)
                            {
                                // A failure on one level is logged and skipped so the other levels
                                // still get views. The outer transaction still commits whatever
                                // succeeded.
                                ViewPlan view = null;
                                try
                                {
                                    view = ViewPlan.Create(doc, viewFamilyType, level.Id);
                                    // Revit rejects a view name that is already in use. Running
                                    // this bundle again on the same model therefore ends up in the
                                    // catch block for those levels.
                                    view.Name = "Eléctrico - " + level.Name;
                                    createdViews.Add(view);
                                }
                                catch (Exception ex)
                                {
                                    if (view != null) doc.Delete(view.Id);
                                    ErrorLogger.LogException("Chat", "ElectricalBundlesFactory.ExecuteAsync", ex);
                                }
                            }
                            tx.Commit();
                            // Reports the number of levels attempted against the number of views
                            // created. For example, 4 levels with one failure give 4 and 3.
                            result = BundleExecutionResult.Ok("Planos eléctricos creados", levels.Count, createdViews.Count);
                        }
                        catch (Exception ex)
                        {
                            tx.RollBack();
                            result = BundleExecutionResult.Fail("Error: " + ex.Message);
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
            // Counts every Level element, which matches the number of views the execute step will
            // try to create.
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Count();
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Rejects a project with no levels, because the execute step would then create
            // nothing.
            if (!BulkOperationsHelper.HasLevels(doc))
                return BundleValidationResult.Invalid("No hay niveles en el proyecto", null);
            return BundleValidationResult.Valid();
        }
    }

    /// <summary>
    /// Tags lighting fixtures in all non-template floor plans through one bulk helper call.
    /// </summary>
    public class TagLightingFixturesBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ELEC_TAG_FIXTURES";
        public string DisplayName => "Etiquetar luminarias";
        public string Description => "Etiqueta todas las luminarias en las vistas activas";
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
                    using (var tx = new Transaction(doc, "Etiquetar Luminarias"))
                    {
                        tx.Start();
                        try
                        {
                            var views = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            // The helper receives every plan at once and returns one total. That
                            // total is reported as both the planned count and the completed count.
                            var tagged = BulkOperationsHelper.TagElementsInMultipleViews(
                                doc,
                                views.Cast<View>().ToList(),
                                BuiltInCategory.OST_LightingFixtures);
                            // One transaction covers all views, so a failure anywhere discards
                            // every tag placed in this run.
                            if (tx.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de luminarias");
                                return;
                            }
                            result = BundleExecutionResult.Ok("Luminarias etiquetadas", tagged, tagged);
                        }
                        catch (Exception ex)
                        {
                            tx.RollBack();
                            result = BundleExecutionResult.Fail("Error: " + ex.Message);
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
            // Counts directly on the collector without building a list. It returns the same number
            // as the ToList-based count used by the dimension bundle.
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_LightingFixtures).WhereElementIsNotElementType().Count();
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Zero fixture instances makes the bundle invalid, because there would be nothing to
            // tag.
            var count = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_LightingFixtures).WhereElementIsNotElementType().Count();
            if (count == 0)
                return BundleValidationResult.Invalid("No hay luminarias en el proyecto", null);
            return BundleValidationResult.Valid();
        }
    }
}

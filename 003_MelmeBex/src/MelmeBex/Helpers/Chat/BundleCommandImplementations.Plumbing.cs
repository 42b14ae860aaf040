/*
 * Defines the plumbing batch commands: floor plans per level, plan views per scope box, and
 * dimensions on plumbing fixtures, plus a factory that registers them with TasksBundleManager.
 * Each ExecuteAsync assigns its model changes to the shared handler's RevitAction, raises the
 * external event through EjecutarYEsperar, and then returns whatever result the delegate stored. A
 * result that is still null means the delegate never assigned one, and a fixed failure message is
 * returned instead. ValidateAsync and EstimateWorkloadAsync only read the document and complete
 * synchronously. Every model change runs inside one transaction per command, so a failure that
 * reaches the outer catch undoes all of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Services.Chat;
using RevitView = Autodesk.Revit.DB.View;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Implementaciones de comandos bundle para tareas sanitarias
    /// </summary>
    public class CreatePlumbingViewsByLevelBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_PLUMB_CREATE_VIEWS_BY_LEVEL";
        public string DisplayName => "Crear planos sanitarios por nivel";
        public string Description => "Crea planos sanitarios para todos los niveles";
        public BundleCategory Category => BundleCategory.Create;
        public string DisciplineCode => "DISCIPLINE_PLUMBING";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            // Task.Run moves the wait inside EjecutarYEsperar off the calling thread, while the
            // model edits stay inside the RevitAction delegate.
            return await Task.Run(() =>
            {
                // Only the delegate's success or failure branch assigns this, so if it stays null,
                // the fallback message after EjecutarYEsperar is returned.
                BundleExecutionResult result = null;
                
                // The delegate must be set before EjecutarYEsperar is called, and this assignment
                // replaces any delegate left on the shared handler by an earlier command.
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Crear Vistas Sanitarias"))
                    {
                        trans.Start();
                        try
                        {
                            // Levels are sorted by elevation so views are created from the bottom
                            // up; for example, levels at 0, 3.5 and 7 get their views in that
                            // order.
                            var levels = new FilteredElementCollector(doc)
                                .OfClass(typeof(Level))
                                .Cast<Level>()
                                .OrderBy(l => l.Elevation)
                                .ToList();

                            // The document's default floor-plan view type is used for every level.
                            var viewType = doc.GetDefaultElementTypeId(ElementTypeGroup.ViewTypeFloorPlan);
                            var views = new List<ViewPlan>();

                            foreach (var level in levels)
                            {
                                // An exception for one level is logged and skipped, so the
                                // remaining levels still get views within the same transaction;
                                // a view whose rename fails is deleted again.
                                try
                                {
                                    var view = ViewPlan.Create(doc, viewType, level.Id);
                                    try { view.Name = $"Sanitario - {level.Name}"; }
                                    catch { doc.Delete(view.Id); throw; }
                                    views.Add(view);
                                }
                                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "PlumbingBundlesFactory.ExecuteAsync", ex); }
                            }

                            trans.Commit();
                            // Passes the number of levels and the number of views actually added,
                            // which differ when a level was skipped; for example, 5 levels with
                            // one failure give 5 and 4.
                            result = BundleExecutionResult.Ok("Planos sanitarios creados", levels.Count, views.Count);
                        }
                        catch (Exception ex)
                        {
                            // Rolling back discards every view created before the exception,
                            // including those from levels that succeeded.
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
        /// Counts all Level elements, which matches the one-view-per-level loop in ExecuteAsync.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Count();
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            if (!BulkOperationsHelper.HasLevels(doc))
                return BundleValidationResult.Invalid("No hay niveles en el proyecto");
            return BundleValidationResult.Valid();
        }
    }

    /// <summary>
    /// Crear vistas de planos sanitarios por scope box
    /// </summary>
    public class CreatePlumbingViewsByScopeBoxBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_PLUMB_CREATE_VIEWS_BY_SCOPEBOX";
        public string DisplayName => "Crear planos sanitarios por scope box";
        public string Description => "Crea planos sanitarios para cada scope box";
        public BundleCategory Category => BundleCategory.Create;
        public string DisciplineCode => "DISCIPLINE_PLUMBING";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;
                
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Crear Vistas Sanitarias por Scope Box"))
                    {
                        trans.Start();
                        try
                        {
                            // The same scope-box list is handed to the helper and used for the
                            // total, so the two counts in the result refer to one collection.
                            var scopeBoxes = BulkOperationsHelper.GetAllScopeBoxes(doc);
                            var views = BulkOperationsHelper.CreateViewsByScopeBoxes(doc, scopeBoxes);

                            trans.Commit();
                            // Reports the scope boxes found against the views the helper returned,
                            // which can differ if the helper created fewer views.
                            result = BundleExecutionResult.Ok("Planos sanitarios creados", scopeBoxes.Count, views.Count);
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
            // Uses the same helper as ExecuteAsync, so the estimate equals the number of scope
            // boxes that will be processed.
            return BulkOperationsHelper.GetAllScopeBoxes(doc).Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // This command refuses to run when HasScopeBoxes reports none, instead of running and
            // reporting zero views.
            if (!BulkOperationsHelper.HasScopeBoxes(doc))
                return BundleValidationResult.Invalid("No hay scope boxes");
            return BundleValidationResult.Valid();
        }
    }

    /// <summary>
    /// Acotar equipos sanitarios
    /// </summary>
    public class DimensionPlumbingFixturesBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_PLUMB_DIM_FIXTURES";
        public string DisplayName => "Acotar equipos sanitarios";
        public string Description => "Acota la distribución de equipos sanitarios";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_PLUMBING";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;
                
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Acotar Equipos Sanitarios"))
                    {
                        trans.Start();
                        try
                        {
                            // Template views are excluded, and every other plan view in the
                            // document is passed to the dimension helper.
                            var plumbingViews = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int count = 0;
                            foreach (var view in plumbingViews)
                            {
                                // Only elements of the plumbing fixture category are dimensioned
                                // in each view.
                                var dimensions = BulkOperationsHelper.DimensionElementsByCategory(
                                    doc, view, BuiltInCategory.OST_PlumbingFixtures);
                                // Sums the dimensions returned per view; for example, views
                                // returning 3, 0 and 2 give a count of 5.
                                count += dimensions.Count;
                            }

                            trans.Commit();
                            // The same count is passed for both figures because no separate target
                            // total is computed here.
                            result = BundleExecutionResult.Ok("Equipos sanitarios acotados", count, count);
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
            // Counts fixture instances, since WhereElementIsNotElementType drops family types,
            // rather than counting views or dimensions, so it can differ from the count
            // ExecuteAsync reports.
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                .WhereElementIsNotElementType()
                .ToList().Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Uses the same query as the workload estimate, and zero instances makes the bundle
            // invalid even when plan views exist.
            int fixtureCount = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                .WhereElementIsNotElementType()
                .ToList().Count;
            
            if (fixtureCount == 0)
                return BundleValidationResult.Invalid("No hay equipos sanitarios");
            return BundleValidationResult.Valid();
        }
    }

    /// <summary>
    /// Factory para crear bundles sanitarios
    /// </summary>
    public static class PlumbingBundlesFactory
    {
        /// <summary>
        /// Registers one instance of each plumbing bundle, including TagPlumbingFixturesBundle;
        /// each instance sets its delegate per call, so a single instance serves every run.
        /// </summary>
        public static void RegisterAllBundles()
        {
            TasksBundleManager.RegisterBundle(new CreatePlumbingViewsByLevelBundle());
            TasksBundleManager.RegisterBundle(new TagPlumbingFixturesBundle());
            TasksBundleManager.RegisterBundle(new CreatePlumbingViewsByScopeBoxBundle());
            TasksBundleManager.RegisterBundle(new DimensionPlumbingFixturesBundle());
        }
    }
}

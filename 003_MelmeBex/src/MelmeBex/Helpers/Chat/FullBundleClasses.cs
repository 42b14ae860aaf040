/*
 * Adds three chat-invoked architecture commands that share one pattern: ExecuteAsync stores a
 * lambda in the shared eventHandler.RevitAction, then calls EjecutarYEsperar with the external
 * event and reads back the result that the lambda captured. Each lambda opens a single transaction
 * on the active document, so a Revit undo reverses the whole command. Failures on one item are
 * logged and skipped, while a failure outside the loop rolls everything back.
 * EstimateWorkloadAsync and ValidateAsync do their work synchronously and only await an
 * already-completed task.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Services.Chat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB.Structure;

namespace MelmeBex.Helpers.Chat
{
    #region ARQUITECTURA - AVANZADO

    /// <summary>
    /// Creates several plan views on the lowest level, each named after one element label; the
    /// labels only shape the names, and the views are otherwise created alike.
    /// </summary>
    public class CreateViewsByCategoryBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_CREATE_VIEWS_BY_CATEGORY";
        public string DisplayName => "Crear vistas por categoría";
        public string Description => "Crea vistas organizadas por categoría de elementos";
        public BundleCategory Category => BundleCategory.Create;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        /// <summary>
        /// The work runs on a pool thread through Task.Run, so the caller's await does not block
        /// while EjecutarYEsperar waits.
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;
                // RevitAction is a single slot on the shared handler, so it must be assigned
                // before EjecutarYEsperar; a second command that assigns it first replaces this
                // lambda.
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var t = new Transaction(doc, "Crear Vistas por categoría"))
                    {
                        t.Start();
                        try
                        {
                            // Sorting by Elevation and taking one keeps only the lowest level. For
                            // example, with levels at -3.0 and 0.0 only the -3.0 level is used.
                            var levels = new FilteredElementCollector(doc)
                                .OfClass(typeof(Level))
                                .Cast<Level>()
                                .OrderBy(l => l.Elevation)
                                .Take(1)
                                .ToList();

                            var createdViews = new List<ViewPlan>();
                            // With no levels, the empty transaction still commits and the command
                            // reports zero views created.
                            if (levels.Any())
                            {
                                // The view type is the document's default for the
                                // ViewTypeFloorPlan group, and every view in the loop reuses
                                // it.
                                var viewType = doc.GetDefaultElementTypeId(ElementTypeGroup.ViewTypeFloorPlan);
                                var level = levels.First();

                                string[] categories = { "Muros", "Puertas", "Ventanas", "Mobiliario" };
                                foreach (var cat in categories)
                                {
                                    // A failure here, such as a duplicate view name, skips only
                                    // this label, and the loop continues; a view whose rename
                                    // fails is deleted again.
                                    try
                                    {
                                        var view = ViewPlan.Create(doc, viewType, level.Id);
                                        try { view.Name = $"Vista {cat} - {level.Name}"; }
                                        catch { doc.Delete(view.Id); throw; }
                                        createdViews.Add(view);
                                    }
                                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureAdvancedBundles.ExecuteAsync", ex); }
                                }
                            }

                            t.Commit();
                            // The fixed 4 matches the label array, while createdViews.Count is the
                            // number of views actually made. For example, if one name clashes, the
                            // call receives 4 and 3.
                            result = BundleExecutionResult.Ok("Vistas por categoría creadas", 4, createdViews.Count);
                        }
                        catch (Exception ex)
                        {
                            // Rolling back discards any views already created in this transaction,
                            // so a failure outside the loop leaves the model unchanged.
                            t.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };
                eventHandler.EjecutarYEsperar(externalEvent, null);
                // Result stays null when the lambda never ran, so a null here means Revit did not
                // process the request.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // Returns a fixed 5 that does not depend on the model.
            return 5;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Rejects models without any level, because the execution step needs at least one
            // level to host the views.
            if (!BulkOperationsHelper.HasLevels(doc))
                return BundleValidationResult.Invalid("No hay niveles en el proyecto", null);
            return BundleValidationResult.Valid();
        }
    }

    /// <summary>
    /// Adds wall dimensions to every non-template plan view in the document, not only to the active
    /// view.
    /// </summary>
    public class DimensionWallsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_DIM_WALLS";
        public string DisplayName => "Acotar muros";
        public string Description => "Acota todos los muros en las vistas activas";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var t = new Transaction(doc, "Acotar Muros"))
                    {
                        t.Start();
                        try
                        {
                            // Templates are excluded because they are not views that get placed.
                            var plans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int totalDims = 0;
                            foreach (var plan in plans)
                            {
                                var dims = BulkOperationsHelper.DimensionElementsByCategory(doc, plan, BuiltInCategory.OST_Walls);
                                // Adds up the dimensions that the helper returns for each plan, so
                                // the total covers all views.
                                totalDims += dims.Count;
                            }

                            t.Commit();
                            // totalDims is passed in both count positions, so the expected and
                            // actual counts always match.
                            result = BundleExecutionResult.Ok("Muros acotados", totalDims, totalDims);
                        }
                        catch (Exception ex)
                        {
                            t.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };
                eventHandler.EjecutarYEsperar(externalEvent, null);
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // Counts wall instances only, leaving out wall types. Twelve walls give 12, even
            // though each wall can be dimensioned once in every plan view.
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType().ToList().Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Uses the same instance query as the estimate, so validation fails exactly when the
            // estimate would be zero.
            var wallCount = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType().ToList().Count;
            if (wallCount == 0) return BundleValidationResult.Invalid("No hay muros en el proyecto", null);
            return BundleValidationResult.Valid();
        }
    }


    /// <summary>
    /// Despite the "Leyenda" naming, this creates schedule views, one for each listed category.
    /// </summary>
    public class CreateLegendsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_CREATE_LEGENDS";
        public string DisplayName => "Crear leyendas por categoría";
        public string Description => "Crea leyendas automáticas para cada categoría principal";
        public BundleCategory Category => BundleCategory.Create;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var t = new Transaction(doc, "Crear Leyendas"))
                    {
                        t.Start();
                        try
                        {
                            var createdLegends = new List<View>();
                            // These five categories set the expected count reported on success.
                            var categories = new[]
                            {
                                BuiltInCategory.OST_Walls,
                                BuiltInCategory.OST_Doors,
                                BuiltInCategory.OST_Windows,
                                BuiltInCategory.OST_Rooms,
                                BuiltInCategory.OST_Furniture
                            };

                            foreach (var cat in categories)
                            {
                                try
                                {
                                    // The schedule's category id is built directly from the
                                    // built-in category value.
                                    var schedViewId = new ElementId(cat);
                                    var sched = ViewSchedule.CreateSchedule(doc, schedViewId);
                                    // The label comes from LabelUtils, so the schedule names
                                    // follow the category names that Revit displays.
                                    string categoryName = Autodesk.Revit.DB.LabelUtils.GetLabelFor(cat);
                                    sched.Name = $"Leyenda - {categoryName}";
                                    createdLegends.Add(sched);
                                }
                                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureAdvancedBundles.ExecuteAsync", ex); }
                            }

                            t.Commit();
                            // Reports categories.Length, which is 5, beside the number of
                            // schedules that succeeded. For example, if the Rooms schedule fails,
                            // the call receives 5 and 4.
                            result = BundleExecutionResult.Ok("Leyendas creadas", categories.Length, createdLegends.Count);
                        }
                        catch (Exception ex)
                        {
                            t.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };
                eventHandler.EjecutarYEsperar(externalEvent, null);
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // The fixed 5 equals the number of schedule categories.
            return 5;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // No precondition is checked, so this command always passes validation.
            return BundleValidationResult.Valid();
        }
    }

    #endregion ARQUITECTURA
}

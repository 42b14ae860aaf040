/*
 * Two batch actions for the architecture discipline: one creates floor and ceiling plans for every
 * level, and the other creates one sheet per level. Each ExecuteAsync runs on a pool thread. It
 * stores a lambda in the shared handler's RevitAction, calls EjecutarYEsperar with the external
 * event, and then reads back the result the lambda set. All model changes happen inside that
 * lambda, within one transaction, so a run keeps either every view or sheet or none of them.
 * ValidateAsync checks prerequisites and EstimateWorkloadAsync counts the work beforehand; both
 * finish synchronously despite their async signatures.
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
    #region BUNDLE: Crear vistas por nivel

    /// <summary>
    /// BUNDLE_ARCH_CREATE_VIEWS_BY_LEVEL
    /// Crea vistas de planta y techo para todos los niveles
    /// </summary>
    public class CreateViewsByLevelBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_CREATE_VIEWS_BY_LEVEL";
        public string DisplayName => "Crear vistas por nivel";
        public string Description => "Crea vistas de planta y techo para todos los niveles del proyecto";
        public BundleCategory Category => BundleCategory.Create;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                // Stays null unless the lambda reaches an outcome; the check after
                // EjecutarYEsperar turns a null into a message asking the user to close dialogs or
                // active commands.
                BundleExecutionResult result = null;

                // The action must be assigned before EjecutarYEsperar, which receives only the
                // event and not the action itself.
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;

                    int totalCreated = 0;
                    int viewsCreated = 0;

                    using (var t = new Transaction(doc, "Crear Vistas por Nivel"))
                    {
                        t.Start();
                        try
                        {
                            // Levels are sorted by elevation, so levels at 0, 3 and 6 reach the
                            // helpers in that order.
                            var levels = new FilteredElementCollector(doc)
                                .OfClass(typeof(Level))
                                .Cast<Level>()
                                .OrderBy(l => l.Elevation)
                                .ToList();

                            // Crear vistas de planta
                            var floorPlans = BulkOperationsHelper.CreateFloorPlansByLevels(doc, levels);
                            // totalCreated counts one attempt per level per view type, while
                            // viewsCreated counts what the helpers returned; with 4 levels, 4
                            // floor plans and 3 ceiling plans returned, the totals are 8 and 7.
                            totalCreated += levels.Count;
                            viewsCreated += floorPlans.Count;

                            // Crear vistas de techo
                            var ceilingPlans = BulkOperationsHelper.CreateCeilingPlansByLevels(doc, levels);
                            totalCreated += levels.Count;
                            viewsCreated += ceilingPlans.Count;

                            t.Commit();
                            result = BundleExecutionResult.Ok(
                                "Vistas creadas exitosamente",
                                totalCreated,
                                viewsCreated);
                            // The per-type counts let the caller tell floor plans from ceiling
                            // plans, which the two combined counts cannot show.
                            result.AdditionalData["FloorPlans"] = floorPlans.Count;
                            result.AdditionalData["CeilingPlans"] = ceilingPlans.Count;
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the collector, either helper or the commit undoes
                            // every view made so far in this run.
                            t.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);
                return result ?? BundleExecutionResult.Fail(
                    "Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");

            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            int levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Count();
            // Two views per level, so 5 levels estimate 10; only levels are counted, and existing
            // views are not checked.
            return levels * 2; // Planta + Techo
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;

            // Only levels are checked here, while the sheets bundle also requires a title block.
            if (!BulkOperationsHelper.HasLevels(doc))
                return BundleValidationResult.Invalid("No hay niveles en el proyecto",
                    new List<string> { "Crear al menos un nivel" });

            return BundleValidationResult.Valid();
        }
    }

    #endregion

    #region BUNDLE: Crear hojas por nivel

    /// <summary>
    /// BUNDLE_ARCH_CREATE_SHEETS_BY_LEVEL
    /// Crea hojas para cada nivel del proyecto
    /// </summary>
    public class CreateSheetsByLevelBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_CREATE_SHEETS_BY_LEVEL";
        public string DisplayName => "Crear hojas por nivel";
        public string Description => "Crea hojas para cada nivel del proyecto";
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

                    using (var t = new Transaction(doc, "Crear Hojas por Nivel"))
                    {
                        t.Start();
                        try
                        {
                            // The title block is checked before any level is read, so a model
                            // without one fails before anything is created.
                            var titleBlockId = BulkOperationsHelper.GetFirstTitleBlockId(doc);
                            if (titleBlockId == ElementId.InvalidElementId)
                            {
                                // The result is set before the rollback so the caller sees this
                                // message instead of the generic one; return leaves only the
                                // lambda, and the using block still disposes the transaction.
                                result = BundleExecutionResult.Fail("No hay bloques de título disponibles");
                                t.RollBack();
                                return;
                            }

                            var levels = new FilteredElementCollector(doc)
                                .OfClass(typeof(Level))
                                .Cast<Level>()
                                .OrderBy(l => l.Elevation)
                                .ToList();

                            var sheets = BulkOperationsHelper.CreateSheetsByLevels(doc, levels, titleBlockId);

                            t.Commit();
                            // Passes the level count and the returned sheet count, the same
                            // pairing the views bundle uses, but adds no AdditionalData.
                            result = BundleExecutionResult.Ok(
                                "Hojas creadas exitosamente",
                                levels.Count,
                                sheets.Count);
                        }
                        catch (Exception ex)
                        {
                            t.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);
                return result ?? BundleExecutionResult.Fail(
                    "Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");

            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Count();
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;

            // Both checks always run, so a model missing both levels and title blocks gets the
            // message "Faltan: Niveles,Bloques de título".
            var issues = new List<string>();
            if (!BulkOperationsHelper.HasLevels(doc)) issues.Add("Niveles");
            if (!BulkOperationsHelper.HasTitleBlocks(doc)) issues.Add("Bloques de título");

            if (issues.Any())
                return BundleValidationResult.Invalid("Faltan: " + string.Join(",", issues), issues);

            return BundleValidationResult.Valid();
        }
    }

    #endregion
}

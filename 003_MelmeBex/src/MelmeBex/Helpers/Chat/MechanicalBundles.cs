/*
 * Defines chat-invoked bundles for the mechanical discipline and registers them with
 * TasksBundleManager. Each bundle is meant to be used in one order: ValidateAsync gates the run,
 * EstimateWorkloadAsync sizes it, and ExecuteAsync hands a closure to the shared event handler and
 * waits. The closure runs the model edit inside Revit's API context and writes its outcome into a
 * captured local, which the background task reads once the wait returns. All edits of a run happen
 * in one transaction, so an error outside the per-item handling rolls back the whole run.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Services.Chat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelmeBex.Helpers.Chat
{
    public static class MechanicalBundlesFactory
    {
        /// <summary>
        /// Each call builds new bundle instances; the bundles shown keep no state between runs.
        /// </summary>
        public static void RegisterAllBundles()
        {
            TasksBundleManager.RegisterBundle(new CreateMechanicalViewsByLevelBundle());
            TasksBundleManager.RegisterBundle(new TagMechanicalEquipmentBundle());
            TasksBundleManager.RegisterBundle(new TagDiffusersBundle());
        }
    }

    public class CreateMechanicalViewsByLevelBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_MECH_CREATE_VIEWS_BY_LEVEL";
        public string DisplayName => "Crear planos mecánicos por nivel";
        public string Description => "Crea planos mecánicos para todos los niveles";
        public BundleCategory Category => BundleCategory.Create;
        public string DisciplineCode => "DISCIPLINE_MECHANICAL";

        /// <summary>
        /// Task.Run keeps the wait off the caller's thread, while the Revit work runs only when the
        /// external event fires, since the Revit API may only be called from Revit's own context.
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                // Stays null unless the action reaches its try block, because both the success and
                // the catch branch assign it.
                BundleExecutionResult result = null;

                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Crear Vistas Mecánicas"))
                    {
                        trans.Start();
                        try
                        {
                            // Sorting by elevation makes views get created from the lowest level
                            // upward.
                            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();

                            // Every level gets the document's default floor plan view type;
                            // nothing here picks a mechanical-specific type.
                            var vtid = doc.GetDefaultElementTypeId(ElementTypeGroup.ViewTypeFloorPlan);
                            var views = new List<ViewPlan>();

                            foreach (var level in levels)
                            {
                                // A failure on one level is logged and skipped, so the remaining
                                // levels still get their views.
                                ViewPlan vp = null;
                                try
                                {
                                    vp = ViewPlan.Create(doc, vtid, level.Id);
                                    // View names must be unique, so a level whose name is already
                                    // taken throws here and is handled by the catch below.
                                    vp.Name = "Mecánico - " + level.Name;
                                    views.Add(vp);
                                }
                                catch (Exception ex)
                                {
                                    if (vp != null)
                                        doc.Delete(vp.Id);
                                    Diagnostics2.ErrorLogger.LogException("Chat", "MechanicalBundlesFactory.ExecuteAsync", ex);
                                }
                            }

                            trans.Commit();
                            // Processed is every level and successful is the views created, so 5
                            // levels with 4 views gives FailedItems 5 - 4 = 1.
                            result = BundleExecutionResult.Ok("Planos mecánicos creados", levels.Count, views.Count);
                        }
                        catch (Exception ex)
                        {
                            // Reached only for errors outside the per-level loop, such as
                            // collecting levels; it also discards views already created in this
                            // run.
                            trans.RollBack();
                            result = BundleExecutionResult.Fail("Error: " + ex.Message);
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);
                // A null result means the action never ran or threw before its try, so the user
                // gets a retry hint instead of a null.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // Counts every level, the same number ExecuteAsync reports as processed.
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Count();
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;

            // Only the presence of levels is checked here.
            if (!BulkOperationsHelper.HasLevels(doc))
                return BundleValidationResult.Invalid("No hay niveles en el proyecto");

            return BundleValidationResult.Valid();
        }
    }

    public class TagMechanicalEquipmentBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_MECH_TAG_EQUIPMENT";
        public string DisplayName => "Etiquetar equipos HVAC";
        public string Description => "Etiqueta todos los equipos mecánicos en las vistas activas";
        public BundleCategory Category => BundleCategory.Tag;
        public string DisciplineCode => "DISCIPLINE_MECHANICAL";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Etiquetar Equipos HVAC"))
                    {
                        trans.Start();
                        try
                        {
                            // Takes every non-template plan view in the document, not just the
                            // open one.
                            var views = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            // The helper returns a single count, which is passed as both processed
                            // and successful, so FailedItems is always 0 for this bundle.
                            int total = BulkOperationsHelper.TagElementsInMultipleViews(doc, views.Cast<View>().ToList(), BuiltInCategory.OST_MechanicalEquipment);
                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de equipos HVAC");
                                return;
                            }
                            result = BundleExecutionResult.Ok("Equipos HVAC etiquetados", total, total);
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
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
            // Counts placed instances only; WhereElementIsNotElementType drops the family types of
            // the category.
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                .WhereElementIsNotElementType()
                .Count();
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            int count = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                .WhereElementIsNotElementType()
                .Count();
            // Refuses to run when no mechanical equipment instance exists; plan views are not
            // checked.
            if (count == 0)
                return BundleValidationResult.Invalid("No hay equipos mecánicos en el proyecto");
            return BundleValidationResult.Valid();
        }
    }
}

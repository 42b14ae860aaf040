/*
 * Three commands tag doors, windows and rooms across every non-template plan view, and they differ
 * only in the category they pass, the transaction name and their messages. ExecuteAsync does not
 * touch the model on the calling thread. It stores a lambda in the shared event handler, raises
 * the external event, waits, and then reads the outcome that the lambda wrote into a captured
 * local. Inside the lambda, one transaction wraps the collection of views and the call to the
 * shared bulk tagging helper. EstimateWorkloadAsync and ValidateAsync both count the category's
 * placed instances, and validation rejects a model with none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Bundle para etiquetar puertas en múltiples vistas
    /// </summary>
    public class TagDoorsBundle : IBundleCommand
    {
        /// <summary>
        /// Código único del comando
        /// </summary>
        public string CommandCode => "BUNDLE_ARCH_TAG_DOORS";

        /// <summary>
        /// Nombre para mostrar en UI
        /// </summary>
        public string DisplayName => "Etiquetar puertas";

        /// <summary>
        /// Descripción detallada del bundle
        /// </summary>
        public string Description => "Etiqueta todas las puertas en las vistas activas";

        /// <summary>
        /// Categoría del bundle
        /// </summary>
        public BundleCategory Category => BundleCategory.Tag;

        /// <summary>
        /// Código de la disciplina (para inferencia automática)
        /// </summary>
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        /// <summary>
        /// Ejecuta el bundle completo
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            // The whole body runs on a pool thread, so the blocking wait below holds that thread
            // instead of the caller's.
            return await Task.Run(() =>
            {
                // This stays null unless the lambda actually ran. The fallback on the return line
                // depends on that to detect an operation that never completed.
                BundleExecutionResult result = null;

                // Assigning RevitAction replaces whatever action the shared handler held before.
                // The action must therefore be set before the event is raised, and two commands
                // sharing this handler must not overlap.
                eventHandler.RevitAction = (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    // All tags across all views go into a single transaction, so they either all
                    // commit together or all roll back together.
                    using (Transaction trans = new Transaction(doc, "Etiquetar Puertas"))
                    {
                        trans.Start();
                        try
                        {
                            // The list holds every ViewPlan that is not a view template. Templates
                            // only carry view settings and show no elements to tag.
                            var views = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            // The helper creates the tags and returns a single count. That count
                            // is reported as both the modified and the processed total.
                            int tagsCount = Services.Chat.BulkOperationsHelper.TagElementsInMultipleViews(
                                doc, views.Cast<View>().ToList(), BuiltInCategory.OST_Doors);

                            // Commit comes before the result is built, so an Ok result always
                            // means the tags were saved.
                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de puertas");
                                return;
                            }

                            result = BundleExecutionResult.Ok(
                                "Puertas etiquetadas",
                                successful: tagsCount,
                                processed: tagsCount);
                        }
                        catch (Exception ex)
                        {
                            // Rolling back discards any tags the helper had already created before
                            // the exception. The model is left as it was, and only the exception
                            // message goes back to the caller.
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                // When this returns, result holds either the action's outcome or null. It is null
                // if Revit never ran the action, for example because a dialog or another command
                // was active.
                eventHandler.EjecutarYEsperar(externalEvent);
                // Returning this message turns a skipped or unfinished action into a failure
                // instead of a null result.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// Estima el número de elementos que será procesado
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            // Awaiting an already completed task lets the method satisfy the async signature while
            // all of its work runs synchronously.
            await Task.CompletedTask;
            // Only instances are counted, because type elements are excluded. The count covers the
            // whole model and does not depend on views. A door visible in three plans counts once
            // here, even though it may be tagged in each plan.
            var doors = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType()
                .ToList();

            return doors.Count;
        }

        /// <summary>
        /// Valida que el bundle puede ejecutarse en el documento actual
        /// </summary>
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            
            // This is the same instance query as the estimate, repeated here so that validation
            // does not depend on the estimate having been called.
            var doors = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType()
                .ToList();

            // Only an empty model fails, so a model with a single door passes validation.
            if (doors.Count == 0)
            {
                return BundleValidationResult.Invalid("No hay puertas en el proyecto");
            }

            return BundleValidationResult.Valid();
        }
    }

    /// <summary>
    /// Bundle para etiquetar ventanas automatizado
    /// </summary>
    public class TagWindowsBundle : IBundleCommand
    {
        /// <summary>
        /// Código único del comando
        /// </summary>
        public string CommandCode => "BUNDLE_ARCH_TAG_WINDOWS";

        /// <summary>
        /// Nombre para mostrar en UI
        /// </summary>
        public string DisplayName => "Etiquetar ventanas";

        /// <summary>
        /// Descripción detallada del bundle
        /// </summary>
        public string Description => "Etiqueta todas las ventanas en las vistas activas";

        /// <summary>
        /// Categoría del bundle
        /// </summary>
        public BundleCategory Category => BundleCategory.Tag;

        /// <summary>
        /// Código de la disciplina (para inferencia automática)
        /// </summary>
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        /// <summary>
        /// Ejecuta el bundle completo
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            // This follows the door command step for step. Only the category, the transaction name
            // and the success message change.
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                eventHandler.RevitAction = (app) =>
                {
                    // The handler runs this action only when Revit has an active document
                    // (ValidateUIApplication), so doc is never null here.
                    Document doc = app.ActiveUIDocument?.Document;
                    using (Transaction trans = new Transaction(doc, "Etiquetar Ventanas"))
                    {
                        trans.Start();
                        try
                        {
                            // These are the same non-template plan views the other two commands
                            // use, so all three commands tag the same set of views.
                            var views = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            // Window instances are handed to the same helper. Each window is
                            // tagged in whichever of these views the helper finds it in.
                            int tagsCount = Services.Chat.BulkOperationsHelper.TagElementsInMultipleViews(
                                doc, views.Cast<View>().ToList(), BuiltInCategory.OST_Windows);

                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de ventanas");
                                return;
                            }

                            result = BundleExecutionResult.Ok(
                                "Ventanas etiquetadas",
                                successful: tagsCount,
                                processed: tagsCount);
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                eventHandler.EjecutarYEsperar(externalEvent);
                // This is the same fallback as the other commands, and it applies when the wait
                // ends with the action never having run.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// Estima el número de elementos que será procesado
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // This counts window instances across the whole model, leaving out window types.
            var windows = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Windows)
                .WhereElementIsNotElementType()
                .ToList();

            return windows.Count;
        }

        /// <summary>
        /// Valida que el bundle puede ejecutarse en el documento actual
        /// </summary>
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            
            // This repeats the estimate's query so that validation can stand on its own.
            var windows = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Windows)
                .WhereElementIsNotElementType()
                .ToList();

            // An empty result, for example a model with window families loaded but none placed,
            // makes the command invalid.
            if (windows.Count == 0)
            {
                return BundleValidationResult.Invalid("No hay ventanas en el proyecto");
            }

            return BundleValidationResult.Valid();
        }
    }

    /// <summary>
    /// Bundle para etiquetar habitaciones en múltiples vistas
    /// </summary>
    public class TagRoomsBundle : IBundleCommand
    {
        /// <summary>
        /// Código único del comando
        /// </summary>
        public string CommandCode => "BUNDLE_ARCH_TAG_ROOMS";

        /// <summary>
        /// Nombre para mostrar en UI
        /// </summary>
        public string DisplayName => "Etiquetar habitaciones";

        /// <summary>
        /// Descripción detallada del bundle
        /// </summary>
        public string Description => "Etiqueta todas las habitaciones en las vistas activas";

        /// <summary>
        /// Categoría del bundle
        /// </summary>
        public BundleCategory Category => BundleCategory.Tag;

        /// <summary>
        /// Código de la disciplina (para inferencia automática)
        /// </summary>
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        /// <summary>
        /// Ejecuta el bundle completo
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            // The rooms command has the same structure as the other two, with OST_Rooms as the
            // category handed to the helper.
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                eventHandler.RevitAction = (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    using (Transaction trans = new Transaction(doc, "Etiquetar Habitaciones"))
                    {
                        trans.Start();
                        try
                        {
                            // The list is rebuilt each time the action runs, so it reflects the
                            // views that exist at that moment.
                            var views = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            // Rooms use the same helper and the same counting rule as doors and
                            // windows.
                            int tagsCount = Services.Chat.BulkOperationsHelper.TagElementsInMultipleViews(
                                doc, views.Cast<View>().ToList(), BuiltInCategory.OST_Rooms);

                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de habitaciones");
                                return;
                            }

                            // As with the other commands, one count is reported both as elements
                            // modified and as elements processed.
                            result = BundleExecutionResult.Ok(
                                "Habitaciones etiquetadas",
                                successful: tagsCount,
                                processed: tagsCount);
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
                            // Failures are reported with the raw exception message after the
                            // changes are rolled back.
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                };

                // This blocks the pool thread until the handler signals, and then the captured
                // result is read.
                eventHandler.EjecutarYEsperar(externalEvent);
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// Estima el número de elementos que será procesado
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // This counts room instances model-wide, excluding types. It counts elements, not the
            // tags that will be placed.
            var rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .ToList();

            return rooms.Count;
        }

        /// <summary>
        /// Valida que el bundle puede ejecutarse en el documento actual
        /// </summary>
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            
            // This is the same room query as the estimate, so validation and estimate agree on
            // what counts as a room.
            var rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .ToList();

            // A count of zero rooms is the only case that makes the rooms command invalid.
            if (rooms.Count == 0)
            {
                return BundleValidationResult.Invalid("No hay habitaciones en el proyecto");
            }

            return BundleValidationResult.Valid();
        }
    }
}

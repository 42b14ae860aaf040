/*
 * Defines three bulk creation commands: plan views per scope box, plan views per room, and sheets
 * for four element categories. Each ExecuteAsync runs on a worker task and assigns a closure to
 * the event handler's RevitAction, then calls EjecutarYEsperar with the external event. The
 * closure performs all model changes inside one transaction and writes its outcome into a captured
 * result, which is read after that call returns. ValidateAsync checks the project's preconditions,
 * and EstimateWorkloadAsync gives a size estimate without touching the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Chat;
using MelmeBex.Services.Chat;

namespace MelmeBex.Helpers.Chat
{
    public class CreateViewsByScopeBoxBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_CREATE_VIEWS_BY_SCOPEBOX";
        public string DisplayName => "Crear vistas por scope box";
        public string Description => "Crea vistas para cada scope box del proyecto";
        public BundleCategory Category => BundleCategory.Create;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(
            UIApplication uiApp, ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            // Task.Run keeps the caller's thread free while EjecutarYEsperar is called. Only the
            // closure assigned below touches the document.
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;
                // The closure captures result. If it has not set result by the time
                // EjecutarYEsperar returns, the fallback below reports a failure asking the user
                // to close open dialogs or commands.
                eventHandler.RevitAction = app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    using (Transaction trans = new Transaction(doc, "Crear Vistas por Scope Box"))
                    {
                        trans.Start();
                        // Any exception during collection or creation rolls back the whole
                        // transaction, so either every view is kept or none is.
                        try
                        {
                            List<Element> scopeBoxes = BulkOperationsHelper.GetAllScopeBoxes(doc);
                            List<ViewPlan> createdViews = BulkOperationsHelper.CreateViewsByScopeBoxes(doc, scopeBoxes);
                            trans.Commit();
                            // Ok receives the scope box count and the created view count
                            // separately, so the two numbers can differ.
                            result = BundleExecutionResult.Ok("Vistas creadas por scope box", scopeBoxes.Count, createdViews.Count);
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
            // Awaiting the completed task only makes the method async. The counting runs
            // synchronously on the calling thread.
            await Task.CompletedTask;
            var scopeBoxes = BulkOperationsHelper.GetAllScopeBoxes(doc);
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).ToList();
            // The estimate is scope boxes times levels. For example, 3 scope boxes and 4 levels
            // give 12.
            return scopeBoxes.Count * levels.Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Scope boxes are checked before levels, so a project that lacks both reports the
            // scope box message.
            if (!BulkOperationsHelper.HasScopeBoxes(doc))
                return BundleValidationResult.Invalid("No hay scope boxes en el proyecto");
            if (!BulkOperationsHelper.HasLevels(doc))
                return BundleValidationResult.Invalid("No hay niveles en el proyecto");
            return BundleValidationResult.Valid();
        }
    }

    public class CreateViewsByRoomBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_CREATE_VIEWS_BY_ROOM";
        public string DisplayName => "Crear vistas por habitacion";
        public string Description => "Crea una vista individual para cada habitacion";
        public BundleCategory Category => BundleCategory.Create;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(
            UIApplication uiApp, ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;
                eventHandler.RevitAction = app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    using (Transaction trans = new Transaction(doc, "Crear Vistas por Habitacion"))
                    {
                        trans.Start();
                        try
                        {
                            // Rooms are not collected separately here, so the created view count
                            // is passed as both numbers to Ok.
                            List<ViewPlan> createdViews = BulkOperationsHelper.CreateViewsByRooms(doc);
                            trans.Commit();
                            result = BundleExecutionResult.Ok("Vistas creadas por habitacion", createdViews.Count, createdViews.Count);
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
            // Collects room instances only, excluding element types. ValidateAsync repeats the
            // same query.
            var rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .ToList();
            return rooms.Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            var rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .ToList();
            // A project with zero rooms is invalid, so the command is not offered for an empty
            // model.
            if (rooms.Count == 0)
                return BundleValidationResult.Invalid("No hay habitaciones en el proyecto");
            return BundleValidationResult.Valid();
        }
    }

    public class CreateSheetsByCategoryBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_CREATE_SHEETS_BY_CATEGORY";
        public string DisplayName => "Crear hojas por categoría";
        public string Description => "Crea hojas organizadas por categoría de elementos";
        public BundleCategory Category => BundleCategory.Create;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(
            UIApplication uiApp, ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;
                eventHandler.RevitAction = app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    using (Transaction trans = new Transaction(doc, "Crear Hojas por Categoría"))
                    {
                        trans.Start();
                        try
                        {
                            ElementId titleBlockId = BulkOperationsHelper.GetFirstTitleBlockId(doc);
                            // When no title block is found, result is set before rolling back. The
                            // lambda then returns early, so nothing from this transaction is kept
                            // and the fallback message is not used.
                            if (titleBlockId == ElementId.InvalidElementId)
                            {
                                result = BundleExecutionResult.Fail("No hay bloques de título");
                                trans.RollBack();
                                return;
                            }
                            List<ViewSheet> allSheets = new List<ViewSheet>();
                            // Categories are processed in a fixed order: walls, doors, windows,
                            // rooms. Every call receives the same title block and the literal "A".
                            BuiltInCategory[] categories = {
                                BuiltInCategory.OST_Walls,
                                BuiltInCategory.OST_Doors,
                                BuiltInCategory.OST_Windows,
                                BuiltInCategory.OST_Rooms
                            };
                            foreach (BuiltInCategory cat in categories)
                            {
                                List<ViewSheet> sheets = BulkOperationsHelper.CreateSheetsByCategory(doc, cat, titleBlockId, "A");
                                allSheets.AddRange(sheets);
                            }
                            trans.Commit();
                            // The first count is the number of categories, always 4. The second is
                            // the total number of sheets gathered across all categories.
                            result = BundleExecutionResult.Ok("Hojas creadas por categoría", categories.Length, allSheets.Count);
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
            // A fixed estimate of 10 is returned regardless of the document's contents.
            return 10;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Validation checks only for title blocks. Execution checks GetFirstTitleBlockId
            // again, so a missing title block at run time still ends in a failure result.
            if (!BulkOperationsHelper.HasTitleBlocks(doc))
                return BundleValidationResult.Invalid("No hay bloques de título");
            return BundleValidationResult.Valid();
        }
    }
}

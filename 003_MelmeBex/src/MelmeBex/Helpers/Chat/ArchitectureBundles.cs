/*
 * Defines three architecture bundle commands that each change the active Revit model inside one
 * transaction. The first dimensions walls in up to three plan views, the second tags curtain wall
 * panels across all plan views, and the third places plan views on sheets. Every ExecuteAsync
 * follows the same path: on a thread-pool thread it stores a lambda in the shared
 * eventHandler.RevitAction, calls EjecutarYEsperar with the external event, and then reads the
 * result that the lambda assigned. The lambda runs the collector queries and the
 * BulkOperationsHelper call, commits on success and rolls back on any exception.
 * EstimateWorkloadAsync and ValidateAsync read the document directly and finish synchronously.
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
    #region ACOTAR MUROS Y EJES

    /// <summary>
    /// Dimensions walls in a capped set of plan views and reports the total number of dimensions
    /// the helper returned. The only category passed to the helper is OST_Walls.
    /// </summary>
    public class DimensionWallsAndGridsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_DIM_WALLS_GRIDS";
        public string DisplayName => "Acotar muros y ejes";
        public string Description => "Acota distancias entre muros y ejes estructurales";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            // Task.Run keeps the EjecutarYEsperar call off the caller's thread, and the outer
            // await hands back whatever result the lambda produced.
            return await Task.Run(() =>
            {
                // Stays null unless the lambda below reaches a branch that assigns it, and the
                // fallback at the end depends on that.
                BundleExecutionResult result = null;
                // The lambda is only stored here and runs when the handler invokes RevitAction, so
                // it must be assigned before EjecutarYEsperar is called.
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Acotar Muros y Ejes"))
                    {
                        trans.Start();
                        try
                        {
                            // Takes non-template plan views in collector order, capped by Take(3).
                            // A model with 10 plan views gets walls dimensioned only in the first
                            // 3.
                            var views = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .Take(3)
                                .ToList();
                            int count = 0;
                            foreach (var view in views)
                            {
                                // The collection the helper returns is only counted here, so a
                                // view with no walls adds 0 to the total.
                                var dims = BulkOperationsHelper.DimensionElementsByCategory(doc, view, BuiltInCategory.OST_Walls);
                                count += dims.Count;
                            }
                            // Committing once after all views have been processed makes every
                            // created dimension a single undoable step.
                            trans.Commit();
                            result = BundleExecutionResult.Ok("Muros y ejes acotados", count, count);
                        }
                        catch (Exception ex)
                        {
                            // An exception in any view also undoes the dimensions already created
                            // in earlier views, so partial work is not kept.
                            trans.RollBack();
                            result = BundleExecutionResult.Fail("Error: " + ex.Message);
                        }
                    }
                };
                eventHandler.EjecutarYEsperar(externalEvent);
                // A null result means the lambda did not assign one before EjecutarYEsperar
                // returned, and a failure asking the user to close dialogs is returned instead.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// Returns a fixed estimate of 20 whatever the document holds. Awaiting the already
        /// completed task only makes the method async, and it still completes synchronously.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            return 20;
        }

        /// <summary>
        /// Reports valid even for a model with no plan views or walls.
        /// </summary>
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            return BundleValidationResult.Valid();
        }
    }

    #endregion

    #region ETIQUETAR PANELES DE MURO CORTINA

    /// <summary>
    /// Tags curtain wall panels in every non-template plan view through one helper call. Validation
    /// rejects models that have no panel instances.
    /// </summary>
    public class TagCurtainPanelsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_TAG_CURTAIN_PANELS";
        public string DisplayName => "Etiquetar paneles de muro cortina";
        public string Description => "Etiqueta todos los paneles de muros cortina";
        public BundleCategory Category => BundleCategory.Tag;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Etiquetar Paneles Muro Cortina"))
                    {
                        trans.Start();
                        try
                        {
                            // Unlike the dimensioning bundle, this passes every non-template plan
                            // view with no cap.
                            var views = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();
                            // The helper receives the views as a List<View> and returns one count,
                            // which is used for both numbers in the result.
                            int count = BulkOperationsHelper.TagElementsInMultipleViews(doc,
                                views.Cast<View>().ToList(), BuiltInCategory.OST_CurtainWallPanels);
                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de paneles de muro cortina");
                                return;
                            }
                            result = BundleExecutionResult.Ok("Paneles de muro cortina etiquetados", count, count);
                        }
                        catch (Exception ex)
                        {
                            // Any failure undoes the tags already placed in every view and reports
                            // the exception message.
                            trans.RollBack();
                            result = BundleExecutionResult.Fail("Error: " + ex.Message);
                        }
                    }
                };
                eventHandler.EjecutarYEsperar(externalEvent);
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// Counts only panel instances, because WhereElementIsNotElementType drops panel types. For
        /// example, 40 placed panels of 2 types yields 40.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            var curtainPanels = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_CurtainWallPanels)
                .WhereElementIsNotElementType()
                .ToList();
            return curtainPanels.Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            var curtainPanels = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_CurtainWallPanels)
                .WhereElementIsNotElementType()
                .ToList();
            // A model with no panel instances is rejected before execution rather than reporting
            // zero tags.
            if (curtainPanels.Count == 0)
                return BundleValidationResult.Invalid("No hay paneles de muro cortina");
            return BundleValidationResult.Valid();
        }
    }

    #endregion

    #region COLOCAR VISTAS EN HOJAS

    /// <summary>
    /// Places the document's non-template plan views on its sheets through BulkOperationsHelper.
    /// Validation requires at least one sheet to exist.
    /// </summary>
    public class PlaceViewsOnSheetsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_ARCH_PLACE_VIEWS_ON_SHEETS";
        public string DisplayName => "Colocar vistas en hojas";
        public string Description => "Coloca automaticamente vistas en hojas disponibles";
        public BundleCategory Category => BundleCategory.Place;
        public string DisciplineCode => "DISCIPLINE_ARCHITECTURE";

        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;
                eventHandler.RevitAction = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Colocar Vistas en Hojas"))
                    {
                        trans.Start();
                        try
                        {
                            // Sheets are gathered before views, and both lists are passed whole to
                            // the helper in a single call.
                            var sheets = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewSheet))
                                .Cast<ViewSheet>()
                                .Where(s => !s.IsTemplate)
                                .ToList();
                            var views = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();
                            // The helper's return value is stored as unplaced and reported as the
                            // second number, with the total plan view count as the first.
                            int unplaced = BulkOperationsHelper.PlaceViewsOnSheets(doc, sheets, views.Cast<View>().ToList());
                            trans.Commit();
                            result = BundleExecutionResult.Ok("Vistas colocadas en hojas", views.Count, unplaced);
                        }
                        catch (Exception ex)
                        {
                            // A failure rolls back every placement made so far, so no sheet is
                            // left partly filled.
                            trans.RollBack();
                            result = BundleExecutionResult.Fail("Error: " + ex.Message);
                        }
                    }
                };
                eventHandler.EjecutarYEsperar(externalEvent);
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }

        /// <summary>
        /// The workload equals the number of non-template plan views, which is the same set
        /// ExecuteAsync passes to the helper.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            var views = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>()
                .Where(v => !v.IsTemplate)
                .ToList();
            return views.Count;
        }

        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Any ViewSheet element counts here, with no IsTemplate filter applied.
            var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).ToList();
            if (sheets.Count == 0)
                return BundleValidationResult.Invalid("No hay hojas en el proyecto");
            return BundleValidationResult.Valid();
        }
    }

    #endregion
}

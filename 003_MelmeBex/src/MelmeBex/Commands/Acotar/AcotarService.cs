/*
 * Dimensions elements along a line the user defines with two picked points. Four commands share
 * this code and differ only in the discipline they pass to Run. Run checks the licence, the active
 * document and the view type, picks the points, and draws a temporary detail line as a preview. It
 * then asks for a dimension type and offset in a modal window, and hands the line to
 * ReferenceLineDimensioner in one transaction that also removes the preview. Cancelling at any
 * step returns Cancelled, and DimResult carries the outcome back for the final message.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Commands.Utilidades;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.Acotar
{
    /// <summary>
    /// Acotar por línea de referencia · Evvilin.
    /// El flujo: pedir las dos puntas de la línea → previsualizar → diálogo (tipo + distancia) → acotar.
    /// </summary>
    public static class AcotarService
    {
        public static Result Run(ExternalCommandData commandData, ref string message, AcotarDiscipline disc)
        {
            // The busy indicator is disposed only when Run returns, so it stays active through
            // point picking and the options dialog as well.
            using (ContractDocuments.BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            try
            {
                // Licencia
                if (!ViewTemplateDefaults.SuiteServiceHost.IsServiceActive)
                {
                    ViewTemplateDefaults.SuiteServiceHost.ShowPortal();
                    if (!ViewTemplateDefaults.SuiteServiceHost.IsServiceActive)
                    {
                        return Result.Cancelled;
                    }
                }

                UIApplication uiApp = commandData.Application;
                UIDocument uiDoc    = uiApp.ActiveUIDocument;
                Document   doc      = uiDoc?.Document;
                if (uiDoc == null || doc == null)
                {
                    Diagnostics2.Dialogs.Show("Evvilin", MelmeBex.Localization.Lang.Get("Acot_NoDoc"), null);
                    return Result.Cancelled;
                }
                View view = doc.ActiveView;
                bool isSection = view is ViewSection;
                bool isPlan    = view is ViewPlan;
                if (!isSection && !isPlan)
                {
                    Diagnostics2.Dialogs.Show("Evvilin", MelmeBex.Localization.Lang.Get("Acot_OnlyPlanSection"), null);
                    return Result.Cancelled;
                }
                // Levels are refused in plan views, so that discipline runs only in section views;
                // the other three accept both view types.
                if (disc == AcotarDiscipline.Niveles && !isSection)
                {
                    Diagnostics2.Dialogs.Show("Evvilin", MelmeBex.Localization.Lang.Get("Acot_LevelsNeedSection"), null);
                    return Result.Cancelled;
                }

                // 1) Puntos
                XYZ p1, p2;
                // Pressing Esc during either pick throws OperationCanceledException, which ends
                // the command before anything is created in the model.
                try
                {
                    p1 = uiDoc.Selection.PickPoint(MelmeBex.Localization.Lang.Get("Acot_PickStart"));
                    p2 = uiDoc.Selection.PickPoint(MelmeBex.Localization.Lang.Get("Acot_PickEnd"));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
                // Revit lengths are in feet, so 10.0 / 304.8 is 10 mm in feet (about 0.0328 ft).
                // Picks closer than that are rejected, so Line.CreateBound always gets two points
                // at least 10 mm apart.
                if (p1.DistanceTo(p2) < 10.0 / 304.8)
                {
                    Diagnostics2.Dialogs.Show("Evvilin", MelmeBex.Localization.Lang.Get("Acot_RefLineTooShort"), null);
                    return Result.Cancelled;
                }
                Line refLine = Line.CreateBound(p1, p2);

                // 2) Previz temporal (verde neón, grosor 6)
                ElementId tempLineId = ElementId.InvalidElementId;
                // The preview is committed in its own transaction so it stays visible while the
                // dialog is open. If creating or overriding it fails, the id is reset and the run
                // continues without a preview.
                try
                {
                    using (var tx = new Transaction(doc, "Línea de referencia"))
                    {
                        tx.Start();
                        DetailCurve dc = doc.Create.NewDetailCurve(view, refLine);
                        var og = new OverrideGraphicSettings();
                        og.SetProjectionLineColor(new Autodesk.Revit.DB.Color(40, 200, 70));
                        og.SetProjectionLineWeight(6);
                        // The override applies only in this view and only to the new detail curve.
                        view.SetElementOverrides(dc.Id, og);
                        tempLineId = dc.Id;
                        tx.Commit();
                    }
                }
                catch { tempLineId = ElementId.InvalidElementId; }

                // 3) Diálogo de opciones (tipo de cota + distancia)
                var winOpts = new AcotarWindow(doc, disc);
                // WindowInteropHelper makes the Revit main window the WPF owner so the dialog
                // stays above it; a zero handle leaves the dialog unowned.
                var helper = new System.Windows.Interop.WindowInteropHelper(winOpts);
                IntPtr owner = uiApp.MainWindowHandle;
                if (owner != IntPtr.Zero) helper.Owner = owner;
                bool? okOpts = winOpts.ShowDialog();
                // A closed dialog, a false result or no chosen dimension type all count as
                // cancelling. In each case the preview is removed in a separate transaction before
                // returning.
                if (okOpts != true || winOpts.SelectedDimType == null)
                {
                    DeleteTempLine(doc, tempLineId);
                    return Result.Cancelled;
                }
                // Acotado real
                DimResult res;
                // Dimensioning and removing the preview share one transaction, so both are
                // committed together as a single undo step.
                using (var tx = new Transaction(doc, "Acotar por línea de referencia · Evvilin"))
                {
                    tx.Start();
                    res = ReferenceLineDimensioner.Dimension(doc, view, refLine, disc,
                        winOpts.SelectedDimType, winOpts.DistanceMeters);
                    if (tempLineId != ElementId.InvalidElementId)
                    {
                        // A failed delete is only logged, so the new dimensions are still
                        // committed.
                        try { doc.Delete(tempLineId); } catch (Exception e) { Diagnostics2.ErrorLogger.LogException("Acotar", "PushButton.Run", e); }
                    }
                    tx.Commit();
                }
                // Succeeded is returned even when the dimensioner reports failure; its message is
                // shown to the user instead.
                if (!res.Success)
                    Diagnostics2.Dialogs.Show("Evvilin", res.Message, null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The error text is passed back through message and also shown in a dialog.
                message = ex.Message;
                Diagnostics2.Dialogs.Show("Error", "Error:\n" + ex.Message, null);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Removes the preview in a transaction of its own, used on cancel when no other
        /// transaction is open. An invalid id means no preview exists, so nothing is done; errors
        /// are logged rather than thrown.
        /// </summary>
        private static void DeleteTempLine(Document doc, ElementId id)
        {
            if (id == ElementId.InvalidElementId) return;
            try
            {
                using (var tx = new Transaction(doc, "Quitar línea de referencia"))
                {
                    tx.Start();
                    doc.Delete(id);
                    tx.Commit();
                }
            }
            catch (Exception e) { Diagnostics2.ErrorLogger.LogException("Acotar", "PushButton.DeleteTempLine", e); }
        }
    }

    // ------------------------------ Comandos por disciplina ------------------------------

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class CmdAcotamibeTixs : IExternalCommand
    {
        /// <summary>
        /// Each command class only fixes the discipline, and all the behaviour lives in
        /// AcotarService.Run.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => AcotarService.Run(commandData, ref message, AcotarDiscipline.Estructuras);
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class CmdAcotarArquitectura : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => AcotarService.Run(commandData, ref message, AcotarDiscipline.Arquitectura);
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class CmdAcotarGrillas : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => AcotarService.Run(commandData, ref message, AcotarDiscipline.Grillas);
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class CmdAcotarNiveles : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => AcotarService.Run(commandData, ref message, AcotarDiscipline.Niveles);
    }

    /// <summary>
    /// Outcome of a dimensioning run. In Run, only Success and Message are read.
    /// </summary>
    public class DimResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public int DimensionsCreated { get; set; }
        public int ElementsCrossed { get; set; }

        /// <summary>
        /// Fail builds a failed result and leaves both counts at zero.
        /// </summary>
        public static DimResult Fail(string msg) => new DimResult { Success = false, Message = msg };
    }
}

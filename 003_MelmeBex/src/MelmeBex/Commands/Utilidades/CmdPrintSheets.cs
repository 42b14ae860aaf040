/*
 * Opens the sheet export dialog for the active document, after checking that the service is active
 * and that the model has at least one real sheet.
 */
using System;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using MelmeBex.Localization;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.Utilidades
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdPrintSheets : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }
                try
                {
                    UIApplication uiapp = commandData.Application;
                    Document doc = uiapp.ActiveUIDocument?.Document;
                    // With no open document the command returns Cancelled without any message.
                    if (doc == null) return Result.Cancelled;
                    // Templates and placeholder sheets are excluded, so a model whose only sheets
                    // are placeholders gets the no-sheets message instead of the dialog.
                    var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                                     .Where(s => s != null && !s.IsTemplate && !s.IsPlaceholder).ToList();
                    // With no sheets, a result showing a count of 0 is displayed, and the command
                    // still returns Succeeded.
                    if (sheets.Count == 0) { UtilUi.Show(uiapp, MelmeBex.Localization.Lang.Get("Util_PRN"), "0", MelmeBex.Localization.Lang.Get("Util_REV_NoSheets")); return Result.Succeeded; }
                    var win = new PrintSheetsWindow(uiapp, doc);
                    UtilUi.Own(win, uiapp);
                    win.ShowDialog();
                    return Result.Succeeded;
                }
                catch (Exception ex) { message = ex.Message; return Result.Failed; }
            }
        }
    }
}

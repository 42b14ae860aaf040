/*
 * Opens the project text tools window as a modal dialog over the main application window, after
 * checking the service and that a document is open.
 */
using System;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.UI.Views;
using Diagnostics2;
using Lang = MelmeBex.Localization.Lang;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Herramientas de texto del proyecto.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdTextTools : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            using var busy = ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");

if (!App.IsServiceActive)
{
    App.ShowServicePortal();
    if (!App.IsServiceActive) return Result.Cancelled;
}
            var uiapp = commandData.Application;
            // This check sits outside the try, so a missing document shows a message and cancels
            // rather than returning Failed.
            if (uiapp.ActiveUIDocument?.Document == null)
            {
                Dialogs.Show("Evvilin", Lang.Get("Common_NoDocument"), null);
                return Result.Cancelled;
            }

            try
            {
                var ventana = new TextToolsWindow(uiapp);
                var hwnd = uiapp.MainWindowHandle;
                // Setting the WPF owner from the main-window handle keeps the dialog above the
                // application; a zero handle leaves it unowned.
                if (hwnd != IntPtr.Zero) new WindowInteropHelper(ventana).Owner = hwnd;
                ventana.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

}

/*
 * Opens the wall-cutting window as a modeless window owned by the host main window, but only once
 * the suite service is active and a model is open. A static field holds the one live window. A
 * second run restores and activates that window instead of building another, and the Closed
 * handler clears the field so the next run creates a fresh one. Category and wall counts are read
 * from the model once, when the window is built.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.BrickEdges;
using ContractDocuments;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using Diagnostics2;

namespace MelmeBex.Commands.Recortar
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class PushButton : IExternalCommand
    {
        // Reference to the window instance to allow singleton behavior
        private static RecortarWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    // ShowServicePortal may leave the service inactive, so the flag is read again,
                    // and the command cancels without opening anything if it is still off.
                    if (!App.IsServiceActive)
                    {
                        return Result.Cancelled;
                    }
                }

                UIApplication uiapp = commandData.Application;
                if (uiapp.ActiveUIDocument?.Document == null)
                {
                    Dialogs.Show("Evvilin", Lang.Get("RC_NoDoc"), null);
                    return Result.Cancelled;
                }

                // Handle existing window
                if (_window != null && _window.IsLoaded)
                {
                    // Restoring a minimized window first makes the reused window visible before it
                    // is activated.
                    if (_window.WindowState == System.Windows.WindowState.Minimized) 
                        _window.WindowState = System.Windows.WindowState.Normal;
                    _window.Activate();
                    return Result.Succeeded;
                }

                Document doc = uiapp.ActiveUIDocument.Document;
                var data = WallCutter.CountByCategory(doc);
                
                int elementCount = WallCutter.CountWalls(doc);

                _window = new RecortarWindow(uiapp, data, elementCount);
                _window.Closed += (s, e) => _window = null;
                
                // Set Owner for proper modality/focus behavior
                IntPtr h = uiapp.MainWindowHandle;
                // Owner is set only when the host reports a main window handle; a zero handle
                // leaves the window unowned.
                if (h != IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(_window).Owner = h;

                _window.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The exception text goes back to the host through message and is also shown in a
                // dialog.
                message = ex.Message;
                Dialogs.Show("Error", "Error:\n" + ex.Message, null);
                return Result.Failed;
            }
            }
        }
    }
}

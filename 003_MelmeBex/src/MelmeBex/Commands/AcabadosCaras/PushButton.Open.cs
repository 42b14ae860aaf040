/*
 * Written from its callers (Execute, ChatWindow's specialist list): the part of the AcabadosCaras
 * command that opens the manual finishes window for faces picked in the model, in the manner of
 * the AcabadosManual command.
 */
using System;
using Autodesk.Revit.UI;
using ContractDocuments;
using Diagnostics2;
using Finishes;
using MelmeBex.Localization;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.AcabadosCaras
{
    public partial class PushButton
    {
        /// <summary>
        /// Opens the manual finishes window for faces the user picks in the model. The suite
        /// service must be active, and the portal is offered once if it is not. A window that is
        /// still loaded is brought forward instead of opening a second one. Otherwise an open
        /// document and at least one picked face are required, and the window is then shown
        /// modelessly. Any exception is shown in a dialog and returned in message with
        /// Result.Failed.
        /// </summary>
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }

            // A field that still holds a window but is no longer loaded falls through, and a new
            // window replaces it.
            if (_currentWindow != null && _currentWindow.IsLoaded)
            {
                _currentWindow.Activate();
                if (_currentWindow.WindowState == System.Windows.WindowState.Minimized) _currentWindow.WindowState = System.Windows.WindowState.Normal;
                return Result.Succeeded;
            }

            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc?.Document == null) { Dialogs.ShowPretty("MelmeBex", Lang.Get("Common_NoDocument"), null); return Result.Cancelled; }

                var caras = WallSelection.PickReferences(uiDoc, Lang.Get("Acabados_ElegirCaras"));
                // An empty pick ends the command as cancelled, so the window never opens with no
                // faces.
                if (caras.Count == 0)
                {
                    Dialogs.ShowPretty("Acabados AU", Lang.Get("Acabados_SinSeleccion"), null);
                    return Result.Cancelled;
                }

                var win = new AcabadosManualWindow(uiApp, null, null, caras);
                _currentWindow = win;
                // Clearing the field on close makes the next call build a new window rather than
                // activate a closed one.
                win.Closed += (s, e) => _currentWindow = null;
                win.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Dialogs.ShowPretty("Error - Acabados", ex.Message, null);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}

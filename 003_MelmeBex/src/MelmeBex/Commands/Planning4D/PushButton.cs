/*
 * Opens the 4D planning window from a ribbon command while keeping at most one such window alive.
 * Both `Execute` and the static `OpenFromUiApp` share `_currentWindow`, so any caller of
 * `OpenFromUiApp` reuses an open window instead of creating another. The order of checks is
 * service activation, then the existing window, then the active document, and only then a new
 * window. Failures come back as `Result.Failed` with a text that `Execute` copies into Revit's
 * message.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using MelmeBex.UI.Views;
using Evvilin.Core.Services;
using ContractDocuments;
using Diagnostics2;

namespace MelmeBex.Commands.Planning4D
{
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction around this command, so any model
    /// edits must run in transactions the code starts itself.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class PushButton : IExternalCommand
    {
        /// <summary>
        /// Static, so it outlives each command call; it is set when a window is created and cleared
        /// by that window's `Closed` handler.
        /// </summary>
        private static Planning4DWindow? _currentWindow;

        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // The busy scope is disposed when `Execute` returns, whichever branch returns.
            using (var busy = BusyIndicator.Begin2(
                MelmeBex.Localization.Lang.Get("Busy_Working"), "Planning4D_Command"))
            {
                var result = OpenFromUiApp(commandData.Application, out string? openMessage);
                // Revit's incoming message is replaced only when `OpenFromUiApp` reports text,
                // which happens only in the exception path.
                if (!string.IsNullOrEmpty(openMessage))
                    message = openMessage;
                return result;
            }
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string? message)
        {
            message = string.Empty;

            // The portal may activate the service, so the flag is read again before giving up with
            // `Cancelled`.
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive)
                    return Result.Cancelled;
            }

            // Ventana unica — no se abren multiples ventanas por diferentes vias de entrada
            if (_currentWindow != null && _currentWindow.IsLoaded)
            {
                _currentWindow.Activate();
                // Activating alone does not restore a minimized window, so its state is reset to
                // `Normal` as well.
                if (_currentWindow.WindowState == WindowState.Minimized)
                    _currentWindow.WindowState = WindowState.Normal;
                return Result.Succeeded;
            }

            try
            {
                var uiDocument = uiApp.ActiveUIDocument;
                if (uiDocument == null)
                {
                    Dialogs.ShowWarning(
                        "4D BIM", MelmeBex.Localization.Lang.Get("P4D_NoDocument"));
                    return Result.Cancelled;
                }

                // The field is assigned before `Show` so that a second call made while this window
                // is open finds it and reuses it.
                var window = new Planning4DWindow(uiApp);
                _currentWindow = window;
                window.Closed += (s, e) => _currentWindow = null;
                window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = $"Error: {ex.Message}";
                return Result.Failed;
            }
        }
    }
}

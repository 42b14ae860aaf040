/*
 * Opens the formwork (Encofra) window from the ribbon or from the AI chat (OpenFromUiApp), keeping
 * at most one such window alive, in the same order as the other tool commands: service
 * activation, the existing window, the active document, then a new window.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using MelmeBex.UI.Views;
using Diagnostics2;

namespace MelmeBex.Commands.Encofra
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class PushButton : IExternalCommand
    {
        private static EncofraWindow? _currentWindow;

        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            var result = OpenFromUiApp(commandData.Application, out string? openMessage);
            if (!string.IsNullOrEmpty(openMessage)) message = openMessage;
            return result;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string? message)
        {
            message = string.Empty;
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }

            if (_currentWindow != null && _currentWindow.IsLoaded)
            {
                _currentWindow.Activate();
                if (_currentWindow.WindowState == WindowState.Minimized) _currentWindow.WindowState = WindowState.Normal;
                return Result.Succeeded;
            }

            try
            {
                if (uiApp.ActiveUIDocument == null)
                {
                    Dialogs.ShowWarning(MelmeBex.Localization.Lang.Get("Common_RevitContextUnavail"), "Encofra");
                    return Result.Cancelled;
                }
                var window = new EncofraWindow(uiApp);
                _currentWindow = window;
                window.Closed += (s, e) => _currentWindow = null;
                window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Encofra", "PushButton.OpenFromUiApp", ex);
                message = $"Error: {ex.Message}";
                return Result.Failed;
            }
        }
    }
}

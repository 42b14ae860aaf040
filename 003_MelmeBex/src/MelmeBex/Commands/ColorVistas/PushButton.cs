/*
 * Opens the view-coloring editor, from this button's Execute or from the chat through the static
 * OpenFromUiApp. The suite service is checked first, then an open window is brought forward, and
 * only then is an open model required. The window follows the active view, so it is shown
 * modeless; the static field and its Closed handler keep a single one.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using MelmeBex.Commands.Utilidades;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using Diagnostics2;

namespace MelmeBex.Commands.ColorVistas
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class PushButton : IExternalCommand
    {
        private static ColorVistasWindow _currentWindow;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                Result result = OpenFromUiApp(commandData.Application, out string msg);
                if (!string.IsNullOrEmpty(msg)) message = msg;
                return result;
            }
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                if (_currentWindow != null && _currentWindow.IsLoaded)
                {
                    _currentWindow.Activate();
                    if (_currentWindow.WindowState == System.Windows.WindowState.Minimized)
                        _currentWindow.WindowState = System.Windows.WindowState.Normal;
                    return Result.Succeeded;
                }

                if (uiApp.ActiveUIDocument?.Document == null)
                {
                    Dialogs.Show("Evvilin", Lang.Get("Common_NoDocument"), null);
                    return Result.Cancelled;
                }

                _currentWindow = new ColorVistasWindow(uiApp);
                _currentWindow.Closed += (s, e) => _currentWindow = null;
                UtilUi.Own(_currentWindow, uiApp);
                _currentWindow.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Dialogs.Show(Lang.Get("Common_Error"), ex.Message, Dialogs.MessageIcon.Error);
                return Result.Failed;
            }
        }
    }
}

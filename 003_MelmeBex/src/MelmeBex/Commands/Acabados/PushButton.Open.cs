/*
 * Written from its callers (Execute, ChatWindow's specialist list): the part of the Acabados
 * command that opens the window, in the manner of the AcabadosManual command. The handler and its
 * external event are made once and kept in the static fields; the rooms picked are handed to the
 * window, which starts with none when the pick is cancelled.
 */
using System;
using Autodesk.Revit.UI;
using ContractDocuments;
using Diagnostics2;
using Finishes;
using MelmeBex.Localization;

namespace MelmeBex.Commands.Acabados
{
    internal partial class PushButton
    {
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }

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
                DocumentTitle = uiDoc.Document.Title;

                // ExternalEvent.Create needs a valid API context, so the pair is made here, inside
                // the command.
                if (_handler == null) _handler = new FinishPlanHandler();
                if (_externalEvent == null) _externalEvent = ExternalEvent.Create(_handler);

                var win = new MelmeBex.UI.Views.AcabadosWindow(uiApp, _handler, _externalEvent, ElegirHabitaciones(uiDoc));
                _currentWindow = win;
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

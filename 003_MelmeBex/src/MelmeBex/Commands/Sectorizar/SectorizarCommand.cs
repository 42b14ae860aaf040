/*
 * Opens the Sectorizar tool window and keeps only one instance of it open per session. Execute
 * hands off to OpenFromUiApp, which checks the licence service and requires an open project
 * document. It then either brings the existing window forward or builds a new one. The event
 * handler is created once and passed to every window built afterwards. The window field is cleared
 * when its window closes, so the next call builds a fresh window. PushButton enables the ribbon
 * button only while a document is open.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using Diagnostics2;

namespace MelmeBex.Commands.Sectorizar
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : IExternalCommand
    {
        /// <summary>
        /// Held statically so a repeated click finds the open window; the Closed handler sets it
        /// back to null.
        /// </summary>
        private static SectorizarWindow _mainWindow;
        /// <summary>
        /// Created lazily on the first open and kept for the session, so each new window reuses the
        /// same handler.
        /// </summary>
        private static Helpers.Sectorizar.SectorizarEventHandler _handler;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Result result = OpenFromUiApp(commandData.Application, out var failureMessage);
            // A failure message replaces Revit's message only when it is non-empty; the result is
            // returned either way.
            if (!string.IsNullOrEmpty(failureMessage))
            {
                message = failureMessage;
            }
            return result;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;

            // When inactive, the portal is shown and the state is read again, so activating there
            // lets the command continue at once.
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive)
                {
                    return Result.Cancelled;
                }
            }

            try
            {
                var doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null) {
                    Dialogs.Toast(Lang.Get("Sectorizar_EvvilinSectorizar"), Lang.Get("Common_NoDocument"), Dialogs.MessageIcon.Warning);
                    return Result.Cancelled;
                }
                if (doc.IsFamilyDocument) {
                    Dialogs.Toast(Lang.Get("Sectorizar_EvvilinSectorizar"), Lang.Get("Costos_NoFamilia"), Dialogs.MessageIcon.Warning);
                    return Result.Cancelled;
                }

                // A non-null field whose window is no longer loaded falls through, and a new
                // window replaces it.
                if (_mainWindow != null && _mainWindow.IsLoaded)
                {
                    // Ya esta abierta: traerla al frente
                    if (_mainWindow.WindowState == WindowState.Minimized)
                        _mainWindow.WindowState = WindowState.Normal;
                    _mainWindow.Activate();
                    return Result.Succeeded;
                }

                // The busy indicator covers only handler and window construction; Show runs after
                // it is disposed.
                using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                {
                    if (_handler == null)
                        _handler = new Helpers.Sectorizar.SectorizarEventHandler();

                    _mainWindow = new SectorizarWindow(uiApp, _handler);
                    _mainWindow.Closed += (s, e) => _mainWindow = null;
                }

                _mainWindow.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception is logged, returned as the message for Revit, and shown in an
                // error toast with the result Failed.
                ErrorLogger.LogError("Sectorizar", "Command.OpenFromUiApp", ex);
                message = ex.Message;
                Dialogs.Toast(Lang.Get("Sectorizar_EvvilinSectorizar"), string.Format(Lang.Get("Sectorizar_NoSePudoAbrir"), ex.Message), Dialogs.MessageIcon.Error);
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Enables the button whenever a document is open, family documents included, which
    /// OpenFromUiApp then rejects with a warning.
    /// </summary>
    public class PushButton : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication application, CategorySet selectedCategories)
        {
            return application?.ActiveUIDocument?.Document != null;
        }
    }
}

/*
 * Opens the expCAD window and keeps at most one open, reusing it while it stays loaded.
 * OpenFromUiApp first requires the service to be active. It then either brings the existing window
 * forward, or checks for an active document, records its title in DocumentTitle, resets the expCAD
 * logger and shows a new window built from the UIApplication. Any exception becomes a dialog with
 * the stack trace, the message for Revit and Result.Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using MelmeBex.Helpers.expCAD;
using MelmeBex.Localization;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.expCAD
{
    /// <summary>
    /// Opens the expCAD window for the active Revit document.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(RegenerationOption.Manual)]
    internal class PushButton : IExternalCommand
    {
        /// <summary>Singleton guard — only one window instance allowed at a time.</summary>
        static ExpCADWindow? _currentWindow;

        /// <summary>Public static property to access the active document title from anywhere in the addin.</summary>
        public static string DocumentTitle { get; private set; } = string.Empty;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                string localMessage;
                // Same adapter as the GridN8 command: only a non-empty out message replaces
                // Revit's ref message.
                var result = OpenFromUiApp(commandData.Application, out localMessage);
                if (!string.IsNullOrEmpty(localMessage))
                    message = localMessage;
                return result;
            }
        }

        /// <summary>
        /// Opens the main expCAD window. Only one instance can be open at a time.
        /// </summary>
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;

            try
            {
                // The service check comes before window reuse, so an inactive service blocks even
                // reactivating an open window. Errors from the portal land in the catch below.
                if (!Helpers.expCAD.App.IsServiceActive)
                {
                    Helpers.expCAD.App.ShowServicePortal();
                    if (!Helpers.expCAD.App.IsServiceActive) return Result.Cancelled;
                }

                // If window already open and loaded, just bring it to front
                if (_currentWindow != null && _currentWindow.IsLoaded)
                {
                    // Show before Activate brings back a window that was hidden rather than
                    // closed. A closed window has already cleared _currentWindow through its
                    // Closed handler.
                    _currentWindow.Show();
                    _currentWindow.Activate();
                    if (_currentWindow.WindowState == System.Windows.WindowState.Minimized)
                        _currentWindow.WindowState = System.Windows.WindowState.Normal;
                    return Result.Succeeded;
                }

                // The reuse path returns before this check, so DocumentTitle keeps the title from
                // when the window was created, even if another document is now active.
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc?.Document == null)
                {
                    ExpCADLogger.Warning("PushButton", "No hay documento activo");
                    Diagnostics2.Dialogs.Show("expCAD — Advertencia", "No hay un documento de Revit abierto.");
                    return Result.Cancelled;
                }

                // The active-document line is logged before ExpCADLogger.Initialize runs.
                DocumentTitle = uiDoc.Document.Title;
                ExpCADLogger.Info("PushButton", $"Documento activo: {DocumentTitle}");

                // Reset and reinitialize debug logger for this Revit session
                ExpCADLogger.Initialize();

                // The reference is set before Show. The Closed handler resets it, so the next run
                // after closing builds a new window.
                var window = new ExpCADWindow(uiApp);
                _currentWindow = window;

                // Clear static reference when window is closed
                window.Closed += (s, e) => _currentWindow = null;

                window.Show();
                ExpCADLogger.Debug("PushButton", "Ventana expCAD mostrada correctamente");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                ExpCADLogger.Error("PushButton", "Error al iniciar expCAD", ex);
                Diagnostics2.Dialogs.Show("expCAD — Error",
                    $"Error al iniciar expCAD:\n\n{ex.Message}\n\nStack trace:\n{ex.StackTrace}");
                return Result.Failed;
            }
        }
    }
}

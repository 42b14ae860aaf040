/*
 * Lets the user pick a wall in the active Revit document and opens the wall pattern window for
 * that wall and its built profile. The gates run in a fixed order: active service, open document,
 * picked wall, then a successful profile build. Each failed gate returns `Result.Cancelled`, with
 * a warning only for a missing wall or a profile error. The window is modal and owned by Revit's
 * main window. Any other exception is logged and reported as `Result.Failed`.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.UI.Views;
using Evvilin.Core.Services;
using ContractDocuments;
using Diagnostics2;
using ViewTemplateDefaults;

namespace MelmeBex.Commands.PatronMuro
{
    /// <summary>
    /// Command that picks a wall, builds its profile and opens the wall pattern window.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public sealed class PushButton : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The indicator stays in scope through the modal `ShowDialog` below and is disposed
            // only when `Execute` returns.
            using (var busy = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "PatronMuroCommand"))
            {
                if (!App.IsServiceActive)
                {
                    // The portal can change the service state, so activation is tested again
                    // before cancelling.
                    App.ShowServicePortal();
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }
                try
            {
                UIApplication uiApp = commandData.Application;
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                // With no active UI document, `doc` becomes null through `?.` and the command
                // cancels silently.
                Document doc = uiDoc?.Document;
                if (doc == null)
                {
                    return Result.Cancelled;
                }

                // Pick wall
                Wall sourceWall;
                try
                {
                    // The pick prompt uses the pattern command's own text key, while the warnings
                    // below share `PM_NoWall` with the profile command.
                    sourceWall = WallSelector.PickWall(uiDoc, MelmeBex.Localization.Lang.Get("PM_PickWall"));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // A cancelled pick comes through as Revit's `OperationCanceledException` and
                    // is treated as a normal cancel instead of an error.
                    return Result.Cancelled;
                }

                if (sourceWall == null)
                {
                    Dialogs.ShowWarning(MelmeBex.Localization.Lang.Get("PMuro_Title"), MelmeBex.Localization.Lang.Get("PM_NoWall"));
                    return Result.Cancelled;
                }

                // Build wall profile
                if (!WallProfileBuilder.TryBuildProfile(sourceWall, out WallFace profile, out string traceError))
                {
                    // The builder's `traceError` is shown only after `GetLocalizedMessage` has
                    // mapped it to user text.
                    Dialogs.ShowWarning(MelmeBex.Localization.Lang.Get("PMuro_Title"), WallSelector.GetLocalizedMessage(traceError));
                    return Result.Cancelled;
                }

                // Open the pattern window
                var window = new PatronMuroWindow(uiApp, sourceWall, profile);

                // Set window owner
                IntPtr mainWindowHandle = uiApp.MainWindowHandle;
                if (mainWindowHandle != IntPtr.Zero)
                {
                    // The owner is set only for a nonzero handle, so the pattern window stays tied
                    // to Revit's main window when one exists.
                    new System.Windows.Interop.WindowInteropHelper(window)
                        .Owner = mainWindowHandle;
                }

                window.ShowDialog();

                // `Succeeded` is returned once the dialog closes, whatever the user did inside it.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The failure is logged with this command's source name, and its text goes back to
                // Revit through `message`.
                ErrorLogger.Error("MelmeBex", "PatronMuro.PushButton.Execute", ex.Message, ex);
                message = ex.Message;
                return Result.Failed;
            }
            }
        }
    }
}

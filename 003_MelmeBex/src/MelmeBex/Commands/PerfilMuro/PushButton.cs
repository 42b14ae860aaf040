/*
 * Lets the user pick a wall in the active Revit document and opens the wall profile window for it.
 * The command requires an active service, then an open document, then a picked wall and a profile
 * built from that wall. Each of these gates ends with `Result.Cancelled`, and only a missing wall
 * or a failed profile build shows a warning. The window runs modally, owned by Revit's main
 * window. Any other exception is logged and returned as `Result.Failed`.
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

namespace MelmeBex.Commands.PerfilMuro
{
    /// <summary>
    /// Command that picks a wall, builds its profile and opens the wall profile window.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public sealed class PushButton : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // `ShowDialog` blocks inside this scope, so the busy indicator stays in scope until
            // the profile window closes.
            using (var busy = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "PerfilMuroCommand"))
            {
                if (!App.IsServiceActive)
                {
                    // Showing the portal may activate the service, so the flag is checked a second
                    // time.
                    App.ShowServicePortal();
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }
                try
            {
                UIApplication uiApp = commandData.Application;
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                // A missing active UI document yields a null `doc` through `?.`, and the command
                // cancels without showing any dialog.
                Document doc = uiDoc?.Document;
                if (doc == null)
                {
                    return Result.Cancelled;
                }

                // Pick wall
                Wall sourceWall;
                try
                {
                    // A cancel during the pick arrives as Revit's `OperationCanceledException`; it
                    // is caught here so that it ends as `Cancelled` rather than reaching the outer
                    // handler, which would report `Failed`.
                    sourceWall = WallSelector.PickWall(uiDoc, MelmeBex.Localization.Lang.Get("PF_PickWall"));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }

                // A null result without an exception still means no usable wall, and the user gets
                // a warning.
                if (sourceWall == null)
                {
                    Dialogs.ShowWarning(MelmeBex.Localization.Lang.Get("PF_Title"), MelmeBex.Localization.Lang.Get("PM_NoWall"));
                    return Result.Cancelled;
                }

                // Build wall profile
                if (!WallProfileBuilder.TryBuildProfile(sourceWall, out WallFace profile, out string traceError))
                {
                    // `traceError` carries the builder's reason, which `GetLocalizedMessage` turns
                    // into the text shown to the user.
                    Dialogs.ShowWarning(MelmeBex.Localization.Lang.Get("PF_Title"), WallSelector.GetLocalizedMessage(traceError));
                    return Result.Cancelled;
                }

                // Open window with the picked wall and its profile
                var window = new PerfilMuroWindow(uiApp, sourceWall, profile);

                // Set window owner
                IntPtr mainWindowHandle = uiApp.MainWindowHandle;
                if (mainWindowHandle != IntPtr.Zero)
                {
                    // Setting the Win32 owner ties the WPF window to Revit's main window; when the
                    // handle is zero, the window opens without an owner.
                    new System.Windows.Interop.WindowInteropHelper(window).Owner = mainWindowHandle;
                }

                window.ShowDialog();

                // Reached after the modal window closes, however the user closed it.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The exception is logged with its source and then handed back to Revit through
                // `message`.
                ErrorLogger.Error("MelmeBex", "PerfilMuro.PushButton.Execute", ex.Message, ex);
                message = ex.Message;
                return Result.Failed;
            }
            }
        }
    }
}

/*
 * Opens the RG Navigator window for the active 3D view and keeps at most one instance. The whole
 * command runs inside a busy indicator. It checks the licence service, sets the language from
 * Revit's UI language, and requires a document whose active view is a View3D. It then activates
 * the window already held, or creates and shows a new one.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using ContractDocuments;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using Diagnostics2;

namespace MelmeBex.Commands.RGNavigator;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal class PushButton : IExternalCommand
{
    /// <summary>
    /// Set when a window is shown and cleared by its Closed handler.
    /// </summary>
    private static Window? _currentWindow;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
        {
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }
            try
            {
                // Runs before any localized text below is read, so the toasts use Revit's
                // language.
                Lang.Init(commandData.Application.Application.Language);
                var app   = commandData.Application;
                var uiDoc = app.ActiveUIDocument;

                if (uiDoc?.Document == null)
                {
                    Dialogs.Toast(Lang.Get("RG_Title"), Lang.Get("RG_NoActiveDocument"));
                    return Result.Cancelled;
                }
                if (uiDoc.ActiveView is not View3D)
                {
                    Dialogs.Toast(Lang.Get("RG_Title"), Lang.Get("RG_Require3DView"));
                    return Result.Cancelled;
                }

                if (_currentWindow != null)
                {
                    // A failure to activate is only logged; the command still reports success.
                    try { _currentWindow.Activate(); }
                    catch (Exception ex) { ErrorLogger.LogException("RGNavigator", "PushButton.Execute", ex); }
                    return Result.Succeeded;
                }

                var win = new RGNavigatorWindow(app);
                _currentWindow = win;
                win.Closed += (_, __) => _currentWindow = null;
                win.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = $"{ex.GetType().Name}: {ex.Message}";
                // Only the first stack-trace line is shown, taken as element zero after splitting
                // on newlines; a null trace leaves that part empty.
                Dialogs.Toast("RG Navigator — Error",
                    $"{ex.GetType().Name}\n{ex.Message}\n\n" +
                    $"{ex.StackTrace?.Split('\n')[0]}");
                return Result.Failed;
            }
        }
    }
}

/*
 * Opens the clash-detection window (DeteccionChoquesWindow) and keeps only one instance open.
 * OpenFromUiApp checks the clash module's licence (ClashDetectionLauncher) and requires an open
 * project document; a second call brings the open window forward. The AI chat starts it through
 * OpenFromUiApp as well.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using Diagnostics2;
using Finishes;
using MelmeBex.Localization;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.DeteccionChoques;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class PushButton : IExternalCommand
{
    private static DeteccionChoquesWindow? _windowInstance;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
        {
            var result = OpenFromUiApp(commandData.Application, out var failureMessage);
            if (!string.IsNullOrEmpty(failureMessage)) message = failureMessage;
            return result;
        }
    }

    public static Result OpenFromUiApp(UIApplication uiApp, out string message)
    {
        message = string.Empty;
        if (!ClashDetectionLauncher.IsServiceActive)
        {
            ClashDetectionLauncher.OpenPortal();
            if (!ClashDetectionLauncher.IsServiceActive) return Result.Cancelled;
        }

        Document? doc = uiApp.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument)
        {
            Dialogs.ShowWarning(Lang.Get("NAV_SinDocumento"), Lang.Get("NAV_Titulo"));
            return Result.Cancelled;
        }

        if (_windowInstance != null && _windowInstance.IsLoaded)
        {
            if (_windowInstance.WindowState == System.Windows.WindowState.Minimized)
                _windowInstance.WindowState = System.Windows.WindowState.Normal;
            _windowInstance.Activate();
            return Result.Succeeded;
        }

        _windowInstance = new DeteccionChoquesWindow(uiApp);
        _windowInstance.Closed += (_, _) => _windowInstance = null;
        _windowInstance.Show();
        return Result.Succeeded;
    }
}

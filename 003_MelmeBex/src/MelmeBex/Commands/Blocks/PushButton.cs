/*
 * Opens the block library (BlocksWindow), from the Familias panel's block buttons or from any caller
 * holding a UIApplication, behind the suite's licence check (ModuleWindowOpener). The library reads
 * the host's version number for the catalogue's families; the window is modeless, as the families
 * it places load through an external event.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Services.Blocks;
using MelmeBex.UI;
using MelmeBex.UI.Views.Blocks;

namespace MelmeBex.Commands.Blocks
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PushButton : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var result = OpenFromUiApp(commandData.Application, out var m);
            if (!string.IsNullOrEmpty(m)) message = m;
            return result;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message) =>
            ModuleWindowOpener.Open(uiApp, () => App.IsServiceActive, App.ShowServicePortal, app =>
            {
                int.TryParse(app.Application.VersionNumber, out var version);
                BlocksContext.RevitVersion = version;
                var ventana = new BlocksWindow();
                WindowOwnership.Attach(ventana, app.MainWindowHandle);
                ventana.Show();
            }, out message);
    }
}

/*
 * Opens the MCP server's window (McpWindow: start and stop, start-on-open, write permission, client
 * setup, key and audit folder), from the MCP panel's settings button or from any caller holding a
 * UIApplication, behind the suite's licence check (ModuleWindowOpener).
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.Mcp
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
            ModuleWindowOpener.Open(uiApp, () => App.IsServiceActive, App.ShowServicePortal,
                app => ModuleWindowOpener.ShowModal(new McpWindow(), app), out message);
    }
}

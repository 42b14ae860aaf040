/*
 * A command that opens the brick-wall window by calling OpenFromUiApp, then passes that call's
 * result and any message it produced back to the host.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.UI.Views.SmartBrick;

namespace MelmeBex.Commands.SmartBrick
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class SmartBrickWallCommand : IExternalCommand
    {
        private static SmartBrickWallView _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {

            Result result = OpenFromUiApp(commandData.Application, out string messageOut);
            // The host's message is replaced only when OpenFromUiApp returned a non-empty one.
            if (!string.IsNullOrEmpty(messageOut)) message = messageOut;
            return result;
        }
    }
}

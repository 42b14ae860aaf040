/*
 * Adds a second finishes command whose Execute runs OpenFromUiApp under a busy indicator and
 * copies any non-empty message back to Revit. Its static _currentWindow is a separate field from
 * the other command's, so each command tracks its own window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using ContractDocuments;
using Windows = System.Windows;

namespace MelmeBex.Commands.AcabadosCaras
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class PushButton : IExternalCommand
    {
        private static AcabadosManualWindow _currentWindow;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                string msg;
                var result = OpenFromUiApp(commandData.Application, out msg);
                if (!string.IsNullOrEmpty(msg)) message = msg;
                return result;
            }
        }
    }
}

/*
 * Opens the detail numbering window (DetalleNumeroWindow), from its ribbon button or from any
 * caller holding a UIApplication, behind the detail numbering module's licence gate
 * (ModuleWindowOpener).
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Finishes;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.DetalleNumero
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
            ModuleWindowOpener.Open(uiApp, () => DetailNumberLauncher.IsServiceActive, DetailNumberLauncher.OpenPortal,
                app => ModuleWindowOpener.ShowModal(new DetalleNumeroWindow(app), app), out message);
    }
}

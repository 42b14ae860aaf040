/*
 * Opens the import-from-Excel window (ImportarDesdeExcelWindow), from its ribbon button or from
 * any caller holding a UIApplication, behind the Excel import module's licence gate
 * (ModuleWindowOpener).
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Addin.BrickPlacement;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.ImportarDesdeExcel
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
            ModuleWindowOpener.Open(uiApp, () => ExcelImportModule.IsServiceActive, ExcelImportModule.ShowServicePortal,
                app => ModuleWindowOpener.ShowModal(new ImportarDesdeExcelWindow(app), app), out message);
    }
}

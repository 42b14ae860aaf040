/*
 * Opens the column-cutting window after the license check. Columns already selected are handed to
 * the window; the window gets its ExternalEvent and handler here, so the cut runs later inside
 * Revit's API context.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Structural.UI.Views;
using Core;

namespace Evvilin.Structural.Commands.RecorColum
{
    public partial class PushButton
    {
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            if (!LicenseGate.IsServiceActive)
            {
                LicenseGate.ShowServicePortal();
                if (!LicenseGate.IsServiceActive) return Result.Cancelled;
            }

            UIDocument uidoc = uiApp.ActiveUIDocument;
            Document doc = uidoc.Document;
            var filtro = new ColumnFilter();
            var columnas = uidoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .Where(el => el != null && filtro.AllowElement(el))
                .ToList();

            var ventana = new RecorColumWindow(uiApp, columnas);
            var handler = new AnalysisEventHandler();
            ventana.SetExternalEvent(ExternalEvent.Create(handler), handler);
            WindowOwnerHelper.SetMainWindowOwner(ventana);
            ventana.Show();
            return Result.Succeeded;
        }
    }
}

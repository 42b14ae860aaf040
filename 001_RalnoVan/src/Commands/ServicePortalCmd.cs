/*
 * The ribbon's service portal button: opens the licence window, where the licence is checked.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalnoVan.Commands
{
    [Transaction(TransactionMode.Manual)]
    public sealed class ServicePortalCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            App.ShowServicePortal();
            return Result.Succeeded;
        }
    }
}

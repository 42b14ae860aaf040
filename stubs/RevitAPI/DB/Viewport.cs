// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Viewport : Element
    {
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public XYZ LabelOffset { get; set; } = XYZ.Zero;
        public double LabelLineLength { get; set; }
        private XYZ _center = XYZ.Zero;
        public XYZ GetBoxCenter() => _center;
        public void SetBoxCenter(XYZ newCenterPoint) => _center = newCenterPoint;
        // The host refuses a view already placed on a sheet; here every view may go.
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) => true;
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point) => document.Add(new Viewport { SheetId = viewSheetId, ViewId = viewId, _center = point });
    }
}

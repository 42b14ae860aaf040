// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Viewport : Element
    {
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public XYZ LabelOffset { get; set; } = XYZ.Zero;
        public double LabelLineLength { get; set; }
        public ViewportRotation Rotation { get; set; }
        /// <summary>Stand-in: the box is a point at its centre; the host measures the real one.</summary>
        public Outline GetBoxOutline() => new Outline(_center, _center);
        public Outline GetLabelOutline() => new Outline(_center, _center);
        private XYZ _center = XYZ.Zero;
        public XYZ GetBoxCenter() => _center;
        public void SetBoxCenter(XYZ newCenterPoint) => _center = newCenterPoint;
        // The host refuses a view already placed on a sheet; here every view may go.
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) => true;
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point) => document.Add(new Viewport { SheetId = viewSheetId, ViewId = viewId, _center = point });
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class TextNote : Element
    {
        public string Text { get; set; } = string.Empty;
        public XYZ Coord { get; set; } = XYZ.Zero;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) =>
            document.Add(new TextNote { Text = text, Coord = position, OwnerViewId = viewId, TypeId = typeId });
    }
}

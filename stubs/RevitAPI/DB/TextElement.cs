// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class TextElement : Element
    {
        public string Text { get; set; } = string.Empty;
        public XYZ Coord { get; set; } = XYZ.Zero;
        public double Width { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public static double GetMinimumAllowedWidth(Document document, ElementId typeId) => 0.002;
    }
}

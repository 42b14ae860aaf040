// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FilledRegionType : ElementType
    {
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color ForegroundPatternColor { get; set; }
        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public bool IsMasking { get; set; }
    }
}

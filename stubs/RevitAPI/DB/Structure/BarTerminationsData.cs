// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Structure
{
    public class BarTerminationsData
    {
        public BarTerminationsData(Document document) { }
        public ElementId HookTypeIdAtStart { get; set; } = ElementId.InvalidElementId;
        public ElementId HookTypeIdAtEnd { get; set; } = ElementId.InvalidElementId;
        public RebarTerminationOrientation TerminationOrientationAtStart { get; set; }
        public RebarTerminationOrientation TerminationOrientationAtEnd { get; set; }
    }
}

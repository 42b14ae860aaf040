// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>One piece of a room's outline.</summary>
    public class BoundarySegment
    {
        public BoundarySegment(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
        public Curve GetCurve() => Curve;
    }
}

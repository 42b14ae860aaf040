// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Segments of a curve inside a solid; the stand-in has none (geometry booleans are the host's work).</summary>
    public class SolidCurveIntersection
    {
        private readonly System.Collections.Generic.List<Curve> _segments = new System.Collections.Generic.List<Curve>();
        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
    }
}

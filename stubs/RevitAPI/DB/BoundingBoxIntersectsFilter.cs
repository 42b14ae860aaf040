// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Passes elements whose bounding box meets the outline.</summary>
    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;
        private readonly double _tolerance;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) { _outline = outline; _tolerance = tolerance; }
        public override bool PassesFilter(Element element)
        {
            var bb = element?.get_BoundingBox(null);
            return bb != null && _outline.Intersects(new Outline(bb.Min, bb.Max), _tolerance);
        }
    }
}

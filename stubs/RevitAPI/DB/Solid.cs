// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Solid : GeometryObject
    {
        public double Volume { get; set; }
        public double SurfaceArea { get; set; }
        public FaceArray Faces { get; } = new FaceArray();
        public BoundingBoxXYZ BoundingBox { get; set; } = new BoundingBoxXYZ();
        public BoundingBoxXYZ GetBoundingBox() => BoundingBox;
        public EdgeArray Edges { get; } = new EdgeArray();
        /// <summary>Stand-in: geometry booleans are the host's work; reports no segments inside.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options) => new SolidCurveIntersection();
        /// <summary>The centre of the solid's box (the host computes the true centroid).</summary>
        public XYZ ComputeCentroid() => BoundingBox?.Min != null && BoundingBox.Max != null ? (BoundingBox.Min + BoundingBox.Max) / 2 : XYZ.Zero;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>An edge of a face; the stand-in holds its curve.</summary>
    public class Edge : GeometryObject
    {
        public Curve Curve { get; set; }
        public Curve AsCurve() => Curve;
        public double ApproximateLength => Curve?.Length ?? 0;
        public System.Collections.Generic.IList<XYZ> Tessellate() => Curve?.Tessellate() ?? new System.Collections.Generic.List<XYZ>();
        /// <summary>Stand-in: the edge curve as it is (the host follows the face orientation).</summary>
        public Curve AsCurveFollowingFace(Face faceForDir) => Curve;
        public Face[] Faces { get; } = new Face[2];
        public Face GetFace(int index) => Faces[index];
        public bool IsFlippedOnFace(Face face) => false;
        public XYZ Evaluate(double param) => Curve?.Evaluate(param, true);
    }
}

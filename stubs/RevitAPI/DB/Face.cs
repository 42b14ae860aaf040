// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Face : GeometryObject
    {
        public double Area { get; set; }
        public Reference Reference { get; set; }
        public IList<CurveLoop> CurveLoops { get; set; } = new List<CurveLoop>();
        public EdgeArrayArray EdgeLoops { get; } = new EdgeArrayArray();
        public IList<CurveLoop> GetEdgesAsCurveLoops() => CurveLoops;
        /// <summary>Tessellation is the host's work: an empty mesh.</summary>
        public Mesh Triangulate() => new Mesh();
        /// <summary>Stand-in: the host gives the face's parameter box and normals; a unit box and +Z here.</summary>
        public BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(0, 0, 1, 1);
        public virtual XYZ ComputeNormal(UV point) => new XYZ(0, 0, 1);
        public int Id { get; set; }
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public bool OrientationMatchesSurfaceOrientation { get; set; } = true;
        public bool IsInside(UV point) { var b = GetBoundingBox(); return point.U >= b.Min.U && point.U <= b.Max.U && point.V >= b.Min.V && point.V <= b.Max.V; }
        /// <summary>Point and normal at (u, v); PlanarFace works them out, other faces are the host's.</summary>
        public virtual XYZ Evaluate(UV params0) => XYZ.Zero;
        public virtual IntersectionResult Project(XYZ point) => null;
        public Surface GetSurface() => null;
        public Mesh Triangulate(double levelOfDetail) => new Mesh();
        /// <summary>Stand-in: intersecting is the host's work; reports no contact.</summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
        results = new IntersectionResultArray();
        return SetComparisonResult.Disjoint;
        }
    }
}

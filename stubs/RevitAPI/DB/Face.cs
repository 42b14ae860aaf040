// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Face : GeometryObject
    {
        public double Area { get; set; }
        public IList<CurveLoop> CurveLoops { get; set; } = new List<CurveLoop>();
        public EdgeArrayArray EdgeLoops { get; } = new EdgeArrayArray();
        public IList<CurveLoop> GetEdgesAsCurveLoops() => CurveLoops;
        /// <summary>Tessellation is the host's work: an empty mesh.</summary>
        public Mesh Triangulate() => new Mesh();
        public int Id { get; set; }
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public bool OrientationMatchesSurfaceOrientation { get; set; } = true;
        /// <summary>The face's parameter range; the stand-in holds what a caller put there.</summary>
        public BoundingBoxUV BoundingBoxUV { get; set; } = new BoundingBoxUV();
        public BoundingBoxUV GetBoundingBox() => BoundingBoxUV;
        public bool IsInside(UV point) => point.U >= BoundingBoxUV.Min.U && point.U <= BoundingBoxUV.Max.U && point.V >= BoundingBoxUV.Min.V && point.V <= BoundingBoxUV.Max.V;
        /// <summary>Point and normal at (u, v); PlanarFace works them out, other faces are the host's.</summary>
        public virtual XYZ Evaluate(UV params0) => XYZ.Zero;
        public virtual XYZ ComputeNormal(UV point) => XYZ.BasisZ;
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

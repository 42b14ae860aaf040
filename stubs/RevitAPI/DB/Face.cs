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
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Mesh : GeometryObject
    {
        public IList<XYZ> Vertices { get; } = new List<XYZ>();
        /// <summary>The triangles of the mesh (stand-in: set by callers and tests).</summary>
        public IList<MeshTriangle> Triangles { get; } = new List<MeshTriangle>();
        public MeshTriangle get_Triangle(int index) => Triangles[index];
        public int NumTriangles => Triangles.Count;
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
    }
}

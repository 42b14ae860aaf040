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

        /// <summary>A copy of the mesh with its vertices and triangles moved by the transform.</summary>
        public Mesh get_Transformed(Transform transform)
        {
            var copia = new Mesh { MaterialElementId = MaterialElementId, GraphicsStyleId = GraphicsStyleId };
            foreach (var v in Vertices) copia.Vertices.Add(transform.OfPoint(v));
            foreach (var t in Triangles)
                copia.Triangles.Add(new MeshTriangle(transform.OfPoint(t.get_Vertex(0)), transform.OfPoint(t.get_Vertex(1)), transform.OfPoint(t.get_Vertex(2))));
            return copia;
        }
    }
}

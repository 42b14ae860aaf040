// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class TriangulatedShellComponent
    {
        public System.Collections.Generic.List<XYZ> Vertices { get; } = new System.Collections.Generic.List<XYZ>();
        public System.Collections.Generic.List<TriangleInShellComponent> Triangles { get; } = new System.Collections.Generic.List<TriangleInShellComponent>();
        public bool IsClosed { get; set; }
        public int VertexCount => Vertices.Count;
        public int TriangleCount => Triangles.Count;
        public XYZ GetVertex(int vertexIndex) => Vertices[vertexIndex];
        public TriangleInShellComponent GetTriangle(int triangleIndex) => Triangles[triangleIndex];
    }
}

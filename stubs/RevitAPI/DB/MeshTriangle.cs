// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class MeshTriangle
    {
        private readonly XYZ[] _vertices;
        public MeshTriangle(XYZ a, XYZ b, XYZ c) { _vertices = new[] { a, b, c }; }
        public XYZ get_Vertex(int index) => _vertices[index];
    }
}

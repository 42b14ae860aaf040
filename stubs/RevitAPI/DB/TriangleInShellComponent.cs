// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class TriangleInShellComponent
    {
        public int VertexIndex0 { get; set; }
        public int VertexIndex1 { get; set; }
        public int VertexIndex2 { get; set; }
    }
}

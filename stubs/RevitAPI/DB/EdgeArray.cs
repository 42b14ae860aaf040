// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class EdgeArray : System.Collections.Generic.IEnumerable<Edge>
    {
        private readonly System.Collections.Generic.List<Edge> _edges = new System.Collections.Generic.List<Edge>();
        public int Size => _edges.Count;
        public void Append(Edge edge) => _edges.Add(edge);
        public System.Collections.Generic.IEnumerator<Edge> GetEnumerator() => _edges.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

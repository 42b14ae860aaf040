// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class EdgeArrayArray : System.Collections.Generic.IEnumerable<EdgeArray>
    {
        private readonly System.Collections.Generic.List<EdgeArray> _loops = new System.Collections.Generic.List<EdgeArray>();
        public int Size => _loops.Count;
        public void Append(EdgeArray loop) => _loops.Add(loop);
        public System.Collections.Generic.IEnumerator<EdgeArray> GetEnumerator() => _loops.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

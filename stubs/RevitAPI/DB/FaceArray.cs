// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _faces = new List<Face>();
        public int Size => _faces.Count;
        public bool IsEmpty => _faces.Count == 0;
        public void Append(Face face) => _faces.Add(face);
        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CurveArrArray : IEnumerable
    {
        private readonly List<CurveArray> _arrays = new List<CurveArray>();
        public int Size => _arrays.Count;
        public bool IsEmpty => _arrays.Count == 0;
        public void Append(CurveArray curveArray) => _arrays.Add(curveArray);
        public CurveArray get_Item(int index) => _arrays[index];
        public IEnumerator GetEnumerator() => _arrays.GetEnumerator();
        [System.Runtime.CompilerServices.IndexerName("Entry")] public CurveArray this[int index] => _arrays[index];
    }
}

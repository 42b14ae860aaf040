// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CurveArray : IEnumerable
    {
        private readonly List<Curve> _curves = new List<Curve>();
        public int Size => _curves.Count;
        public void Append(Curve curve) => _curves.Add(curve);
        public IEnumerator GetEnumerator() => _curves.GetEnumerator();
        public Curve get_Item(int index) => _curves[index];
    }
}

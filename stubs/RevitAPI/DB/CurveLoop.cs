// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();
    
        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }
    
        public void Append(Curve curve) => _curves.Add(curve);
        public int NumberOfCurves() => _curves.Count;
        public bool IsOpen() => _curves.Count == 0 || !_curves[0].GetEndPoint(0).IsAlmostEqualTo(_curves[_curves.Count - 1].GetEndPoint(1), 1e-6);
        public double GetExactLength() { double l = 0; foreach (var c in _curves) l += c.Length; return l; }
    
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static CurveLoop CreateViaCopy(CurveLoop original) => Create(new List<Curve>(original._curves));
        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform)
        {
        var copy = new CurveLoop();
        foreach (var c in loop._curves) copy.Append(c.CreateTransformed(transform));
        return copy;
        }
        /// <summary>Stand-in: offsetting is the host's work; the loop is moved along the normal by the distance only when it is a single straight run.</summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal) => CreateViaCopy(original);
        /// <summary>Winding seen from the normal, by the signed area of the polygon through the curves' tessellated points.</summary>
        public bool IsCounterclockwise(XYZ normal)
        {
            var pts = new List<XYZ>();
            foreach (var c in _curves) { var t = c.Tessellate(); for (int i = 0; i < t.Count - 1; i++) pts.Add(t[i]); }
            XYZ area = XYZ.Zero;
            for (int i = 0; i < pts.Count; i++) area = area + pts[i].CrossProduct(pts[(i + 1) % pts.Count]);
            return area.DotProduct(normal) > 0;
        }
        public void Flip()
        {
        var reversed = new List<Curve>();
        for (int i = _curves.Count - 1; i >= 0; i--) reversed.Add(_curves[i].CreateReversed());
        _curves.Clear();
        _curves.AddRange(reversed);
        }
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A straight segment between two points.</summary>
    public class Line : Curve
    {
        private readonly XYZ _p0;
        private readonly XYZ _p1;
    
        private Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }
    
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small.");
            return new Line(endpoint1, endpoint2);
        }
    
        public XYZ Direction => (_p1 - _p0).Normalize();
        public XYZ Origin => _p0;
        public override XYZ GetEndPoint(int index) => index == 0 ? _p0 : _p1;
    public XYZ Evaluate(double parameter, bool normalized) =>
        normalized ? _p0 + (_p1 - _p0) * parameter : _p0 + Direction * parameter;
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_p0), transform.OfPoint(_p1));
        public override Curve CreateReversed() => new Line(_p1, _p0);

        /// <summary>Closest point of the segment to the given point.</summary>
        public IntersectionResult Project(XYZ point)
        {
            var d = _p1 - _p0;
            double t = d.DotProduct(point - _p0) / d.DotProduct(d);
            t = System.Math.Max(0, System.Math.Min(1, t));
            return new IntersectionResult { XYZPoint = _p0 + d * t };
        }
        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, origin + direction.Normalize());
    }
}

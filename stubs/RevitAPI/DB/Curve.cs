// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public virtual double Length => GetEndPoint(0).DistanceTo(GetEndPoint(1));
        public virtual bool IsBound => true;
        /// <summary>Raw parameter of an end: the stand-in runs its curves from 0 to their length.</summary>
        public virtual double GetEndParameter(int index) => index == 0 ? 0 : Length;
        public abstract Curve CreateTransformed(Transform transform);
        public virtual Curve CreateReversed() => this;
        public Curve Clone() => (Curve)MemberwiseClone();
        /// <summary>Stand-in: only arcs change their bounds.</summary>
        public virtual void MakeBound(double startParameter, double endParameter) { }
        /// <summary>Point at a parameter; the stand-in runs straight from end 0 to end 1 (Arc overrides).</summary>
        public virtual XYZ Evaluate(double parameter, bool normalized)
        {
            double t = normalized ? parameter : (Length > 0 ? parameter / Length : 0);
            return GetEndPoint(0) + (GetEndPoint(1) - GetEndPoint(0)) * t;
        }
        public virtual double ComputeNormalizedParameter(double rawParameter) => Length > 0 ? rawParameter / Length : 0;
        public virtual Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var t = Transform.CreateTranslation(Evaluate(parameter, normalized));
            t.BasisX = (GetEndPoint(1) - GetEndPoint(0)).Normalize();
            return t;
        }
    public virtual System.Collections.Generic.IList<XYZ> Tessellate() => new System.Collections.Generic.List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    /// <summary>Stand-in: curve intersection is the host's work; reports no contact.</summary>
    public CurveIntersectResult Intersect(Curve curve, CurveIntersectResultOption resultOption) =>
        new CurveIntersectResult(SetComparisonResult.Disjoint, new System.Collections.Generic.List<CurveOverlapPoint>());
        public Reference Reference { get; set; }
        public Reference GetEndPointReference(int index) => Reference;
    /// <summary>Stand-in: curve intersection is the host's work; reports no contact.</summary>
    public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
    {
        resultArray = new IntersectionResultArray();
        return SetComparisonResult.Disjoint;
    }
        /// <summary>The nearest point of the curve, taken along the chord from end 0 to end 1 (parameter in length units).</summary>
        public double Distance(XYZ point) => Project(point).Distance;
        public IntersectionResult Project(XYZ point)
        {
        XYZ a = GetEndPoint(0), d = GetEndPoint(1) - a;
        double l2 = d.DotProduct(d), t = l2 > 0 ? System.Math.Max(0, System.Math.Min(1, (point - a).DotProduct(d) / l2)) : 0;
        var p = a + d * t;
        return new IntersectionResult { XYZPoint = p, Parameter = t * Length, Distance = p.DistanceTo(point) };
        }
    }
}

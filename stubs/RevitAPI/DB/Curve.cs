// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public virtual double Length => GetEndPoint(0).DistanceTo(GetEndPoint(1));
        public virtual bool IsBound => true;
        public abstract Curve CreateTransformed(Transform transform);
        public virtual Curve CreateReversed() => this;
    public virtual System.Collections.Generic.IList<XYZ> Tessellate() => new System.Collections.Generic.List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    /// <summary>Stand-in: curve intersection is the host's work; reports no contact.</summary>
    public CurveIntersectResult Intersect(Curve curve, CurveIntersectResultOption resultOption) =>
        new CurveIntersectResult(SetComparisonResult.Disjoint, new System.Collections.Generic.List<CurveOverlapPoint>());
    }
}

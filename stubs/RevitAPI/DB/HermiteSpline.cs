// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A spline through its control points; the stand-in runs from the first point to the last.</summary>
    public class HermiteSpline : Curve
    {
        private HermiteSpline(IList<XYZ> points, bool periodic) { ControlPoints = points.ToList(); IsPeriodic = periodic; }

        public IList<XYZ> ControlPoints { get; }
        public bool IsPeriodic { get; }

        public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic, HermiteSplineTangents tangents) => new HermiteSpline(controlPoints, periodic);

        public override XYZ GetEndPoint(int index) => index == 0 ? ControlPoints[0] : ControlPoints[ControlPoints.Count - 1];

        public override IList<XYZ> Tessellate() => ControlPoints.ToList();

        public override Curve CreateTransformed(Transform transform) => new HermiteSpline(ControlPoints.Select(transform.OfPoint).ToList(), IsPeriodic);
    }
}

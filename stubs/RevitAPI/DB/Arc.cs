// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A circular arc: center, radius, in-plane axes and start/end angles (radians).</summary>
    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, double start, double end, XYZ xAxis, XYZ yAxis)
        {
            Center = center; Radius = radius; _start = start; _end = end; XDirection = xAxis.Normalize(); YDirection = yAxis.Normalize();
        }

        private double _start;
        private double _end;

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);

        /// <summary>Arc through three points: its ends and one point on it.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            // Circumcentre of the triangle (end0, end1, pointOnArc).
            XYZ a = end0 - pointOnArc, b = end1 - pointOnArc;
            XYZ n = a.CrossProduct(b);
            double d = 2 * n.DotProduct(n);
            if (d < 1e-18) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The points are collinear.");
            XYZ center = pointOnArc + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(n) / d;
            double r = center.DistanceTo(end0);
            XYZ x = (end0 - center).Normalize();
            XYZ y = n.Normalize().CrossProduct(x);
            double Angle(XYZ p) { var v = p - center; var t = Math.Atan2(v.DotProduct(y), v.DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
            return new Arc(center, r, 0, Angle(end1), x, y);
        }

        private XYZ At(double t) => Center + XDirection * (Radius * Math.Cos(t)) + YDirection * (Radius * Math.Sin(t));

        public override XYZ GetEndPoint(int index) => At(index == 0 ? _start : _end);
        public override double Length => Radius * Math.Abs(_end - _start);
        public double GetEndParameter(int index) => index == 0 ? _start : _end;
        public override XYZ Evaluate(double parameter, bool normalized) => At(normalized ? _start + (_end - _start) * parameter : parameter);
        public override void MakeBound(double startParameter, double endParameter) { _start = startParameter; _end = endParameter; }
        /// <summary>
        /// Radius is carried over unchanged and the axes are renormalized, so a scaling transform
        /// moves and turns the arc without resizing it, whereas Revit scales the curve with the
        /// transform.
        /// </summary>
        public override Curve CreateTransformed(Transform transform) =>
            new Arc(transform.OfPoint(Center), Radius, _start, _end, transform.OfVector(XDirection), transform.OfVector(YDirection));
    }
}

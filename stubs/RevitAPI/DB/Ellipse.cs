// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>An elliptical arc: center, the two radii along the in-plane axes, start/end parameters (radians).</summary>
    public class Ellipse : Curve
    {
        private Ellipse(XYZ center, double xRadius, double yRadius, XYZ xAxis, XYZ yAxis, double start, double end)
        {
            Center = center; RadiusX = xRadius; RadiusY = yRadius; XDirection = xAxis.Normalize(); YDirection = yAxis.Normalize(); _start = start; _end = end;
        }

        private readonly double _start;
        private readonly double _end;

        public XYZ Center { get; }
        public double RadiusX { get; }
        public double RadiusY { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }

        public static Curve CreateCurve(XYZ center, double xRadius, double yRadius, XYZ xAxis, XYZ yAxis, double startParameter, double endParameter) =>
            new Ellipse(center, xRadius, yRadius, xAxis, yAxis, startParameter, endParameter);

        private XYZ At(double t) => Center + XDirection * (RadiusX * Math.Cos(t)) + YDirection * (RadiusY * Math.Sin(t));

        public override XYZ GetEndPoint(int index) => At(index == 0 ? _start : _end);

        public override Curve CreateTransformed(Transform transform) =>
            new Ellipse(transform.OfPoint(Center), RadiusX, RadiusY, transform.OfVector(XDirection), transform.OfVector(YDirection), _start, _end);
    }
}

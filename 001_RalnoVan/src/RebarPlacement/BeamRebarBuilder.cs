/*
 * Places reinforcement in a Revit beam: two horizontal layers of main bars near the top and
 * bottom, plus closed rectangular stirrups at spacing positions along the beam's location curve.
 * CreateBeamRebar reads the beam's bounding box for heights and its location curve for direction.
 * It takes the section width from GetExtentAlong, then passes the cover-reduced half width to
 * CreateMainBars and the stirrup loop. Config sizes are in millimetres and are converted to
 * Revit's internal feet before use.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RebarPlacement
{
    /// <summary>
    /// Creates longitudinal (main) and stirrup (ring) rebar bars along the length of a beam.
    /// </summary>
    public class BeamRebarBuilder
    {
        /// <summary>
        /// Feet per millimetre (1 / 304.8), used to convert the config's cover.
        /// </summary>
        private const double MmToFoot = 0.0032808398950131233;

        /// <summary>
        /// Document used for bar type lookups and every Rebar.CreateFromCurves call.
        /// </summary>
        private Document doc;

        public BeamRebarBuilder(Document document)
        {
            doc = document;
        }

        /// <summary>
        /// Create longitudinal (main) and stirrup (ring) rebar bars along the beam length.
        /// </summary>
        public void CreateBeamRebar(Element beam, BeamRebarConfig config)
        {
            // A null bounding box ends the method before any rebar is created.
            BoundingBoxXYZ? bbox = beam.get_BoundingBox(null);
            if (bbox == null)
                return;

            double cover = config.Cover * MmToFoot;

            // Get the beam's location curve for proper longitudinal direction
            LocationCurve? locCurve = beam.Location as LocationCurve;
            if (locCurve is null)
                return;

            Curve beamCurve = locCurve.Curve;
            double beamLength = beamCurve.Length;
            // Curves shorter than 0.1 ft produce no bars at all.
            if (beamLength < 0.1)
                return;

            // Z-range of the beam
            double minZ = bbox.Min.Z;
            double maxZ = bbox.Max.Z;
            double beamHeight = maxZ - minZ;

            // These are world-axis extents, so for a beam running diagonally in plan each one also
            // includes part of the length; on their own they overstate the section width.
            double width = bbox.Max.X - bbox.Min.X;
            double depth = bbox.Max.Y - bbox.Min.Y;
            // The section width is the beam's extent across its axis in plan, limited by the
            // smaller plan extent of the bounding box. Example: 300 mm width and 25 mm cover give 125 mm.
            XYZ midPerpendicular = beamCurve.ComputeDerivatives(0.5, true).BasisX.CrossProduct(XYZ.BasisZ).Normalize();
            double sectionWidth = Math.Min(Math.Min(width, depth), GetExtentAlong(beam, midPerpendicular));
            // This half width is both the stirrup's half width and the outermost main-bar offset,
            // so main bars sit on the stirrup legs' line.
            double innerStirrupHalf = sectionWidth / 2.0 - cover;

            // Top main bars: at maxZ - cover
            double topMainZ = maxZ - cover;
            // Bottom main bars: at minZ + cover
            double botMainZ = minZ + cover;

            // Create top main bars + bottom main bars
            RebarBarType? topMainType = DialogExtensions.FindRebarBarType(doc, config.TopMainDiameter);
            // A missing bar type or a zero count silently skips that layer; the other layers are
            // still placed.
            if (topMainType is not null && config.TopMainCount > 0)
            {
                CreateMainBars(beam, topMainType, beamCurve, topMainZ, innerStirrupHalf, config.TopMainCount, cover, config.TopMainShape);
            }

            RebarBarType? botMainType = DialogExtensions.FindRebarBarType(doc, config.BotMainDiameter);
            if (botMainType is not null && config.BotMainCount > 0)
            {
                CreateMainBars(beam, botMainType, beamCurve, botMainZ, innerStirrupHalf, config.BotMainCount, cover, config.BotMainShape);
            }

            // Stirrups at the computed positions along the beam
            RebarBarType? stirrupType = DialogExtensions.FindRebarBarType(doc, config.StirrupDiameter);
            if (stirrupType is not null)
            {
                // The returned values are treated below as distances along the curve from its
                // start, in feet.
                List<double> stirrupPositions = DialogExtensions.ComputeSpacingPositions(config.StirrupSpacing, config.StirrupBothSides, beamLength, cover);

                double stirrupTopZ = maxZ - cover;
                double stirrupBotZ = minZ + cover;

                foreach (double arcLength in stirrupPositions)
                {
                    // Converts a distance to a normalized curve parameter, clamping overshoot.
                    // Example: 6.2 ft on a 6 ft beam gives 1.03, which becomes 1.0.
                    double param = arcLength / beamLength;
                    if (param > 1.0) param = 1.0;

                    XYZ center = beamCurve.Evaluate(param, true);
                    Transform deriv = beamCurve.ComputeDerivatives(param, true);
                    XYZ longitudinalDir = deriv.BasisX.Normalize();
                    // Crossing the tangent with world Z gives a horizontal vector across the beam,
                    // so the stirrup width is measured in plan.
                    XYZ perpendicularDir = longitudinalDir.CrossProduct(XYZ.BasisZ).Normalize();

                    // These points form a closed rectangle in the vertical plane normal to the
                    // axis: bottom-left, bottom-right, top-right, top-left, listed in loop order.
                    XYZ pt1 = new XYZ(center.X - perpendicularDir.X * innerStirrupHalf, center.Y - perpendicularDir.Y * innerStirrupHalf, stirrupBotZ);
                    XYZ pt2 = new XYZ(center.X + perpendicularDir.X * innerStirrupHalf, center.Y + perpendicularDir.Y * innerStirrupHalf, stirrupBotZ);
                    XYZ pt3 = new XYZ(center.X + perpendicularDir.X * innerStirrupHalf, center.Y + perpendicularDir.Y * innerStirrupHalf, stirrupTopZ);
                    XYZ pt4 = new XYZ(center.X - perpendicularDir.X * innerStirrupHalf, center.Y - perpendicularDir.Y * innerStirrupHalf, stirrupTopZ);

                    var curves = new List<Curve>(4)
                    {
                        Line.CreateBound(pt1, pt2),
                        Line.CreateBound(pt2, pt3),
                        Line.CreateBound(pt3, pt4),
                        Line.CreateBound(pt4, pt1)
                    };

                    // The tangent is the normal of the stirrup's plane, which is what the loop
                    // needs for a planar shape.
                    Rebar stirrup = Rebar.CreateFromCurves(doc, RebarStyle.StirrupTie, stirrupType, null, null, beam, longitudinalDir,
                        curves, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                    DialogExtensions.AssignRebarShape(stirrup, doc, config.StirrupShape);
                }
            }
        }

        /// <summary>
        /// Projects the tessellated edge points of every solid onto dir, descending into nested
        /// instances via the stack, and returns the spread. With no solids it returns
        /// double.MaxValue, so the Math.Min in the caller falls back to the bounding-box extents.
        /// </summary>
        private static double GetExtentAlong(Element element, XYZ dir)
        {
            double min = double.MaxValue, max = double.MinValue;
            var stack = new Stack<GeometryElement>();
            GeometryElement? root = element.get_Geometry(new Options());
            if (root is not null)
                stack.Push(root);
            while (stack.Count > 0)
            {
                foreach (GeometryObject obj in stack.Pop())
                {
                    if (obj is GeometryInstance inst)
                    {
                        stack.Push(inst.GetInstanceGeometry());
                        continue;
                    }
                    if (obj is not Solid solid)
                        continue;
                    foreach (Edge edge in solid.Edges)
                    {
                        foreach (XYZ p in edge.Tessellate())
                        {
                            double d = p.DotProduct(dir);
                            min = Math.Min(min, d);
                            max = Math.Max(max, d);
                        }
                    }
                }
            }
            return max >= min ? max - min : double.MaxValue;
        }

        /// <summary>
        /// Builds each main bar as a polyline that follows the beam curve in plan at a fixed
        /// lateral offset. For example, three bars with half width h sit at -h, 0 and +h, while a
        /// single bar is centred.
        /// </summary>
        private void CreateMainBars(Element beam, RebarBarType barType, Curve beamCurve, double planarZ, double halfWidthY, int barCount, double cover, string shape)
        {
            if (barCount <= 0)
                return;

            // Y positions for bars
            List<double> yPositions = new List<double>();
            if (barCount == 1)
            {
                yPositions.Add(0.0);
            }
            else
            {
                for (int i = 0; i < barCount; i++)
                    yPositions.Add(-halfWidthY + (2 * halfWidthY) * i / (barCount - 1));
            }

            double length = beamCurve.Length;
            // One segment per 1.64 ft of length, with at least 12. A 10 ft beam gives 6, raised to
            // 12 segments (13 points); a 30 ft beam gives 18.
            int numPoints = Math.Max(12, (int)(length / 1.6404199475065617));

            foreach (double yOffset in yPositions)
            {
                List<XYZ> pts = new List<XYZ>();

                for (int i = 0; i <= numPoints; i++)
                {
                    double t = (double)i / numPoints;
                    XYZ center = beamCurve.Evaluate(t, true);
                    Transform deriv = beamCurve.ComputeDerivatives(t, true);
                    XYZ longitudinalDir = deriv.BasisX.Normalize();
                    XYZ perpendicularDir = longitudinalDir.CrossProduct(XYZ.BasisZ).Normalize();

                    // Z is fixed at planarZ rather than taken from the curve, so every bar lies in
                    // one horizontal plane and CreateFromCurves below can use BasisZ as its
                    // normal.
                    XYZ offsetPt = new XYZ(center.X + perpendicularDir.X * yOffset, center.Y + perpendicularDir.Y * yOffset, planarZ);
                    pts.Add(offsetPt);
                }

                var curves = new List<Curve>();
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    // Drops segments under 0.001 ft so no near-zero-length line is passed to
                    // Line.CreateBound.
                    if (pts[i].DistanceTo(pts[i + 1]) < 0.001)
                        continue;
                    curves.Add(Line.CreateBound(pts[i], pts[i + 1]));
                }

                if (curves.Count == 0)
                    continue;

                Rebar main = Rebar.CreateFromCurves(doc, RebarStyle.Standard, barType, null, null, beam, XYZ.BasisZ,
                    curves, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                DialogExtensions.AssignRebarShape(main, doc, shape);
            }
        }
    }
}

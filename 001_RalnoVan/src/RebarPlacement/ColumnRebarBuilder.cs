/*
 * Places reinforcement in a column treated as round: vertical main bars evenly spaced on a circle
 * inside the cover, plus horizontal closed ties stacked up the height. All geometry comes from the
 * element's bounding box, so the circle is centred on the box and sized by its narrower side. Bar
 * types, hook type and shape names are resolved through DialogExtensions, and each created Rebar
 * then gets a shape assigned. Every step adds elements, so a Revit transaction must already be
 * open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RebarPlacement
{
    public class ColumnRebarBuilder
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Document doc;

        public ColumnRebarBuilder(Document document)
        {
            doc = document;
        }

        public void CreateColumnRebar(Element column, RoundColumnRebarConfig config)
        {
            BoundingBoxXYZ bb = column.get_BoundingBox(null);
            if (bb == null) return;

            // The factor is 1/304.8, the feet in one millimetre, so a Cover of 40 becomes about
            // 0.131 ft in Revit's internal unit.
            double coverFt = config.Cover * 0.0032808398950131233;
            double z0 = bb.Min.Z;
            double z1 = bb.Max.Z;
            double height = z1 - z0;
            if (height < 0.1) return;

            double cx = (bb.Min.X + bb.Max.X) / 2.0;
            double cy = (bb.Min.Y + bb.Max.Y) / 2.0;
            double halfW = (bb.Max.X - bb.Min.X) / 2.0;
            double halfH = (bb.Max.Y - bb.Min.Y) / 2.0;
            // Bar centres sit on this radius; e.g. a 0.6 × 0.8 ft box with 0.131 ft cover gives
            // min(0.3, 0.4) − 0.131 = 0.169 ft.
            double coreRadius = Math.Min(halfW, halfH) - coverFt;

            if (coreRadius < 0.01) return;

            RebarBarType mainBarType = DialogExtensions.FindRebarBarType(doc, config.MainBarType);
            RebarBarType spiralBarType = DialogExtensions.FindRebarBarType(doc, config.SpiralBarType);

            RebarHookType startHookType = null;
            // Only a top column looks up a hook, a 90° one; other columns get straight bars.
            if (config.IsTopColumn)
            {
                startHookType = DialogExtensions.FindHookTypeByAngle(doc, 90.0, 1.0);
            }

            if (mainBarType != null && config.NumberOfBars > 0)
            {
                double mainBarDia = mainBarType.BarModelDiameter;
                // Non-top bars project 40 bar diameters above the box top, e.g. 0.0656 ft × 40 ≈
                // 2.62 ft.
                double extension = config.IsTopColumn ? 0 : (mainBarDia * 40.0);

                for (int i = 0; i < config.NumberOfBars; i++)
                {
                    // Bar i sits at i/N of a full turn, so 8 bars land every 45°, the first on the
                    // +X side of the centre.
                    double angle = 2.0 * Math.PI * i / config.NumberOfBars;
                    double x = cx + coreRadius * Math.Cos(angle);
                    double y = cy + coreRadius * Math.Sin(angle);
                    double zStart = z0;
                    double zEnd = config.IsTopColumn ? z1 : (z1 + extension); // Top column: no extension above host

                    var linePath = new XYZ(x, y, zStart);
                    var lineEnd = new XYZ(x, y, zEnd);

                    IList<Curve> curves = new List<Curve>
                    {
                        Line.CreateBound(linePath, lineEnd)
                    };

                    // The outward radial unit vector is the normal of the bar's plane, which
                    // therefore holds the vertical axis and the circle's tangent.
                    XYZ norm = new XYZ(Math.Cos(angle), Math.Sin(angle), 0);

                    // The hook goes in the end-hook argument, so it lands at zEnd, the top; the
                    // last two flags let Revit reuse a matching shape or create one.
                    Rebar rebar = Rebar.CreateFromCurves(
                        doc,
                        RebarStyle.Standard,
                        mainBarType,
                        null,
                        config.IsTopColumn ? startHookType : null,
                        column,
                        norm,
                        curves,
                        RebarHookOrientation.Left,
                        RebarHookOrientation.Right,
                        true,
                        true
                    );

                    DialogExtensions.AssignRebarShape(rebar, doc, config.MainBarShape);
                }
            }

            if (spiralBarType != null)
            {
                // Positions are offsets from the box bottom, hence z0 is added; ties are made even
                // when no main bars were placed.
                var spiralPositions = DialogExtensions.ComputeSpacingPositions(config.StirrupSpacing, config.StirrupBothSides, height, coverFt);

                foreach (var sz in spiralPositions)
                {
                    double tr = z0 + sz;
                    // Each tie is a closed 24-chord polygon at the main bars' radius.
                    IList<Curve> spiralCurves = CreateCircleCurves(cx, cy, coreRadius, tr, 24);

                    Rebar rebar = Rebar.CreateFromCurves(
                        doc,
                        RebarStyle.StirrupTie,
                        spiralBarType,
                        null,
                        null,
                        column,
                        XYZ.BasisZ,
                        spiralCurves,
                        RebarHookOrientation.Left,
                        RebarHookOrientation.Left,
                        true,
                        true
                    );
                    
                    DialogExtensions.AssignRebarShape(rebar, doc, config.SpiralShape);
                }
            }
        }

        /// <summary>
        /// Segment i joins angle i to angle i+1, so with 24 segments each spans 15° and the last
        /// one returns to the start point, closing the loop; chords lie inside the true circle.
        /// </summary>
        private static IList<Curve> CreateCircleCurves(double cx, double cy, double radius, double z, int segments)
        {
            var curves = new List<Curve>();
            for (int i = 0; i < segments; i++)
            {
                double angle1 = 2.0 * Math.PI * i / segments;
                double angle2 = 2.0 * Math.PI * (i + 1) / segments;

                var p1 = new XYZ(cx + radius * Math.Cos(angle1), cy + radius * Math.Sin(angle1), z);
                var p2 = new XYZ(cx + radius * Math.Cos(angle2), cy + radius * Math.Sin(angle2), z);

                curves.Add(Line.CreateBound(p1, p2));
            }
            return curves;
        }
    }
}

/*
 * Turns a settings object into Revit rebar inside beams, and groups beams into runs of matching
 * section. PartirPorSeccion splits a beam list into runs; Generate walks one run and calls
 * PlaceBeamRebar on each beam. PlaceBeamRebar reads the beam's bounding box, location line and
 * solid geometry to size up to four longitudinal layers and a set of rectangular stirrups. Each
 * longitudinal layer goes through CreateRebarLayer, which spreads bars evenly across the width.
 * Config sizes are millimetres and are turned into Revit's internal feet with MmToFeet.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RebarPlacement
{
    /// <summary>
    /// 根據 BeamRebarConfig 在梁元素上生成 Revit 鋼筋。
    /// </summary>
    public class BeamRebarGenerator
    {
        /// <summary>
        /// One millimetre in feet (1/304.8): multiplying converts mm to feet, dividing converts
        /// feet back to mm.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;

        /// <summary>
        /// Document that every bar is created in and that bar types are looked up from.
        /// </summary>
        private readonly Document _doc;

        public BeamRebarGenerator(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Only reads: measures beams and splits runs, but Generate places nothing.
        /// </summary>
        private readonly bool _soloLectura;

        public BeamRebarGenerator(Document doc, bool soloLectura) : this(doc)
        {
            _soloLectura = soloLectura;
        }

        /// <summary>
        /// Places the bars of every beam of a run with one settings object, beam by beam.
        /// </summary>
        public void Generate(List<Element> tramo, BeamRebarConfig config)
        {
            if (_soloLectura) return;
            foreach (Element viga in tramo) PlaceBeamRebar(viga, config);
        }

        /// <summary>
        /// Longest bent leg, in mm, that fits in the beam's depth inside the cover at top and
        /// bottom; 0 when the beam has no bounding box or no room.
        /// </summary>
        public double PataMaximaEn(Element viga, BeamRebarConfig config)
        {
            BoundingBoxXYZ bbox = viga.get_BoundingBox(null);
            if (bbox == null) return 0;
            // Example: a 600 mm deep beam (about 1.9685 ft) with 40 mm cover gives 600 − 80 = 520
            // mm.
            double pata = (bbox.Max.Z - bbox.Min.Z) / MmToFeet - 2 * config.Cover;
            return pata > 0 ? pata : 0;
        }

        /// <summary>
        /// Splits beams into runs: beams of one section (same type, width and depth within 5 mm)
        /// whose location lines meet end to end make one run; any other beam stands alone. Runs
        /// keep the order of the beams given.
        /// </summary>
        public static List<List<Element>> PartirPorSeccion(List<Element> vigas)
        {
            // Endpoint tolerance in internal feet, about 15 mm.
            const double tolerancia = 0.05;
            var tramos = new List<List<Element>>();
            foreach (Element viga in vigas)
            {
                List<Element> unido = null;
                for (int i = 0; i < tramos.Count; i++)
                {
                    // A run qualifies when any member has the same section and an end touching the
                    // new beam.
                    if (!tramos[i].Exists(v => MismaSeccion(v, viga) && SeTocan(v, viga, tolerancia))) continue;
                    // The beam joins the first qualifying run; decrementing i after RemoveAt keeps
                    // the loop from skipping the run that slides into the freed index.
                    if (unido == null) { tramos[i].Add(viga); unido = tramos[i]; }
                    // A beam that joins two runs merges them into the first.
                    else { unido.AddRange(tramos[i]); tramos.RemoveAt(i); i--; }
                }
                // A beam touching no run starts a new one at the end of the list.
                if (unido == null) tramos.Add(new List<Element> { viga });
            }
            return tramos;
        }

        private static bool MismaSeccion(Element a, Element b)
        {
            // Different types never match, and a missing box also means no match, so such beams
            // end up alone.
            if (a.GetTypeId() != b.GetTypeId()) return false;
            BoundingBoxXYZ ba = a.get_BoundingBox(null), bb = b.get_BoundingBox(null);
            if (ba == null || bb == null) return false;
            double tol = 5 * MmToFeet;
            // Depth is the box height and width comes from Ancho; both must agree within 5 mm
            // (about 0.0164 ft).
            return Math.Abs((ba.Max.Z - ba.Min.Z) - (bb.Max.Z - bb.Min.Z)) <= tol
                && Math.Abs(Ancho(a, ba) - Ancho(b, bb)) <= tol;
        }

        /// <summary>Plan extent across the beam's line.</summary>
        private static double Ancho(Element viga, BoundingBoxXYZ bbox)
        {
            Curve c = (viga.Location as LocationCurve)?.Curve;
            double dx = bbox.Max.X - bbox.Min.X, dy = bbox.Max.Y - bbox.Min.Y;
            // Without a location line, the narrower plan side of the box is taken as the width.
            if (c == null) return Math.Min(dx, dy);
            XYZ eje = c.GetEndPoint(1) - c.GetEndPoint(0);
            // The fallback is the box side across the dominant plan direction, e.g. the Y extent
            // dy for a beam drawn mostly along X.
            return GetLateralExtent(viga, eje.CrossProduct(XYZ.BasisZ).Normalize(), Math.Abs(eje.X) >= Math.Abs(eje.Y) ? dy : dx);
        }

        private static bool SeTocan(Element a, Element b, double tolerancia)
        {
            Curve ca = (a.Location as LocationCurve)?.Curve, cb = (b.Location as LocationCurve)?.Curve;
            if (ca == null || cb == null) return false;
            // All four endpoint pairs are compared, so the direction in which either line was
            // drawn does not matter.
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    if (ca.GetEndPoint(i).DistanceTo(cb.GetEndPoint(j)) <= tolerancia) return true;
            return false;
        }

        /// <summary>
        /// 為指定梁元素生成鋼筋。
        /// </summary>
        public void PlaceBeamRebar(Element host, BeamRebarConfig config)
        {
            BoundingBoxXYZ bbox = host.get_BoundingBox(null);
            // A beam with no bounding box, no location line or a line shorter than 0.1 ft is
            // skipped with nothing placed.
            if (bbox == null) return;

            double coverFt = config.Cover * MmToFeet;
            LocationCurve lc = host.Location as LocationCurve;
            if (lc == null) return;
            Curve curve = lc.Curve;
            XYZ pt1 = curve.GetEndPoint(0);
            XYZ pt2 = curve.GetEndPoint(1);

            double totalLength = pt1.DistanceTo(pt2);
            if (totalLength < 0.1) return;

            XYZ longAxis = (pt2 - pt1).Normalize();
            XYZ crossAxis = XYZ.BasisZ;
            XYZ lateral = longAxis.CrossProduct(crossAxis);
            // A vertical line gives a zero cross product with Z, so X is used to still get a
            // lateral direction.
            if (lateral.IsZeroLength()) lateral = longAxis.CrossProduct(XYZ.BasisX);
            lateral = lateral.Normalize();

            double bboxMinX = bbox.Min.X, bboxMaxX = bbox.Max.X;
            double bboxMinY = bbox.Min.Y, bboxMaxY = bbox.Max.Y;
            double bboxMinZ = bbox.Min.Z, bboxMaxZ = bbox.Max.Z;
            // width and depth are plain box extents on X and Y, not along and across the beam.
            double width = bboxMaxX - bboxMinX;
            double depth = bboxMaxY - bboxMinY;
            double height = bboxMaxZ - bboxMinZ;

            // The extent across the beam is measured from the element geometry along the lateral
            // direction; the box extent on the axis perpendicular to the dominant plan direction
            // is used when no solid geometry is found.
            double xRangeFt = GetLateralExtent(host, lateral, Math.Abs(longAxis.X) > Math.Abs(longAxis.Y) ? depth : width);
            XYZ midPoint = (pt1 + pt2) / 2;
            // Distance from the axis to the outermost bar line on each side, e.g. 300 mm width and
            // 40 mm cover give 110 mm.
            double lateralHalf = xRangeFt / 2 - coverFt;
            // Layer heights are absolute Z values just inside the top and bottom cover, not
            // offsets from the location line.
            double topYFt = bboxMaxZ - coverFt;
            double botYFt = bboxMinZ + coverFt;

            // === 1. 上排主筋 ===
            RebarBarType topMainType = DialogExtensions.FindRebarBarType(_doc, config.TopMainDiameter);
            // A diameter with no matching bar type, or a zero count, skips the layer without
            // error.
            if (topMainType != null && config.TopMainCount > 0)
            {
                CreateRebarLayer(
                    host, topMainType, pt1, pt2, longAxis, lateral, lateralHalf, topYFt,
                    config.TopMainCount, coverFt, config.TopMainShape);
            }

            // === 2. 上排副筋 ===
            RebarBarType topAddType = DialogExtensions.FindRebarBarType(_doc, config.TopAddDiameter);
            if (topAddType != null && config.TopAddCount > 0)
            {
                // Top additional bars are two pieces over the first and last quarter of the span,
                // lowered by one top-main bar diameter (none if that type is missing); an 8 m beam
                // gets bars on 0–2 m and 6–8 m.
                double addLengthFt = totalLength / 4.0;
                XYZ addPt1 = pt1 + longAxis * addLengthFt;
                CreateRebarLayer(
                    host, topAddType, pt1, addPt1, longAxis, lateral, lateralHalf, topYFt - (topMainType?.BarModelDiameter ?? 0),
                    config.TopAddCount, coverFt, config.TopAddShape);
                XYZ addPt2 = pt2 - longAxis * addLengthFt;
                CreateRebarLayer(
                    host, topAddType, addPt2, pt2, longAxis, lateral, lateralHalf, topYFt - (topMainType?.BarModelDiameter ?? 0),
                    config.TopAddCount, coverFt, config.TopAddShape);
            }

            // === 3. 下排主筋 ===
            RebarBarType botMainType = DialogExtensions.FindRebarBarType(_doc, config.BotMainDiameter);
            if (botMainType != null && config.BotMainCount > 0)
            {
                CreateRebarLayer(
                    host, botMainType, pt1, pt2, longAxis, lateral, lateralHalf, botYFt,
                    config.BotMainCount, coverFt, config.BotMainShape);
            }

            // === 4. 下排副筋 ===
            RebarBarType botAddType = DialogExtensions.FindRebarBarType(_doc, config.BotAddDiameter);
            if (botAddType != null && config.BotAddCount > 0)
            {
                // Bottom additional bars cover the middle half between the quarter points, one
                // bottom-main bar diameter above that layer; for 8 m that is 2–6 m.
                double addLengthFt = totalLength / 4.0;
                XYZ addPt1 = pt1 + longAxis * addLengthFt;
                XYZ addPt2 = pt2 - longAxis * addLengthFt;
                CreateRebarLayer(
                    host, botAddType, addPt1, addPt2, longAxis, lateral, lateralHalf, botYFt + (botMainType?.BarModelDiameter ?? 0),
                    config.BotAddCount, coverFt, config.BotAddShape);
            }

            // === 5. 箍筋 ===
            RebarBarType stirrupType = DialogExtensions.FindRebarBarType(_doc, config.StirrupDiameter);
            if (stirrupType != null)
            {
                // Each returned value is used as a distance in feet along the axis from pt1.
                List<double> stirrupPositions = DialogExtensions.ComputeSpacingPositions(
                    config.StirrupSpacing, config.StirrupBothSides, totalLength, coverFt);

                double stirrupTopY = bboxMaxZ - coverFt;
                double stirrupBotY = bboxMinZ + coverFt;

                foreach (double pos in stirrupPositions)
                {
                    XYZ pos3D = pt1 + longAxis * pos;
                    
                    XYZ lineP1 = pos3D + lateral * lateralHalf + crossAxis * (stirrupBotY - pos3D.Z);
                    XYZ lineP2 = pos3D + lateral * lateralHalf + crossAxis * (stirrupTopY - pos3D.Z);
                    XYZ lineP3 = pos3D - lateral * lateralHalf + crossAxis * (stirrupTopY - pos3D.Z);
                    XYZ lineP4 = pos3D - lateral * lateralHalf + crossAxis * (stirrupBotY - pos3D.Z);

                    lineP1 = new XYZ(lineP1.X, lineP1.Y, stirrupBotY);
                    lineP2 = new XYZ(lineP2.X, lineP2.Y, stirrupTopY);
                    lineP3 = new XYZ(lineP3.X, lineP3.Y, stirrupTopY);
                    lineP4 = new XYZ(lineP4.X, lineP4.Y, stirrupBotY);

                    // Corners sit at ±lateralHalf and at the cover heights, so they coincide with
                    // the centre lines of the outermost top and bottom main bars.
                    XYZ endA = pos3D - lateral * lateralHalf;
                    XYZ endB = pos3D + lateral * lateralHalf;
                    XYZ endAs = new XYZ(endA.X, endA.Y, stirrupBotY);
                    XYZ endBs = new XYZ(endB.X, endB.Y, stirrupBotY);
                    XYZ endAe = new XYZ(endA.X, endA.Y, stirrupTopY);
                    XYZ endBe = new XYZ(endB.X, endB.Y, stirrupTopY);

                    // The four lines close a loop: A bottom, B bottom, B top, A top, back to A, in
                    // the vertical plane across the beam; longAxis is passed as the bar normal.
                    IList<Curve> rectCurves = new List<Curve>
                    {
                        Line.CreateBound(endAs, endBs),
                        Line.CreateBound(endBs, endBe),
                        Line.CreateBound(endBe, endAe),
                        Line.CreateBound(endAe, endAs)
                    };

                    // No hooks are given; Revit may reuse a matching shape or create one, and the
                    // shape named in the config is assigned afterwards.
                    Rebar stirrup = Rebar.CreateFromCurves(
                        _doc, RebarStyle.StirrupTie, stirrupType, null, null,
                        host, longAxis, rectCurves,
                        RebarHookOrientation.Left, RebarHookOrientation.Left,
                        true, true);

                    DialogExtensions.AssignRebarShape(stirrup, _doc, config.StirrupShape);
                }
            }
        }

        /// <summary>
        /// Width of the element's solid geometry measured along the lateral direction.
        /// </summary>
        private static double GetLateralExtent(Element host, XYZ lateral, double fallback)
        {
            // If no solid edge is found, max stays below min and the fallback is returned.
            double min = double.MaxValue, max = double.MinValue;
            CollectLateral(host.get_Geometry(new Options()), lateral, ref min, ref max);
            return max > min ? max - min : fallback;
        }

        private static void CollectLateral(GeometryElement geom, XYZ lateral, ref double min, ref double max)
        {
            if (geom == null) return;
            foreach (GeometryObject obj in geom)
            {
                if (obj is Solid solid)
                {
                    foreach (Edge edge in solid.Edges)
                    {
                        foreach (XYZ p in edge.Tessellate())
                        {
                            // Each tessellated edge point is projected onto the lateral direction;
                            // the spread between the smallest and largest projection is the width
                            // across the beam.
                            double d = p.DotProduct(lateral);
                            if (d < min) min = d;
                            if (d > max) max = d;
                        }
                    }
                }
                else if (obj is GeometryInstance gi)
                {
                    // Family instances hold their solids inside a GeometryInstance, so its
                    // instance geometry is searched as well.
                    CollectLateral(gi.GetInstanceGeometry(), lateral, ref min, ref max);
                }
            }
        }

        private void CreateRebarLayer(
            Element host, RebarBarType barType,
            XYZ pt1, XYZ pt2, XYZ longAxis, XYZ lateral,
            double lateralHalf, double yFt,
            int count, double coverFt, string? shape)
        {
            // A count of zero or less places no bars.
            if (count <= 0) return;

            List<double> positions = new List<double>();
            // One bar sits on the axis; more are spread evenly from −lateralHalf to +lateralHalf
            // inclusive, e.g. 3 bars with lateralHalf 0.36 ft sit at −0.36, 0 and 0.36.
            if (count == 1)
            {
                positions.Add(0);
            }
            else
            {
                for (int i = 0; i < count; i++)
                    positions.Add(-lateralHalf + (2 * lateralHalf * i / (count - 1)));
            }

            foreach (double pos in positions)
            {
                // Both ends take Z = yFt, so each bar is horizontal at layer height even when the
                // beam line slopes.
                XYZ linePt1 = new XYZ(pt1.X + lateral.X * pos, pt1.Y + lateral.Y * pos, yFt);
                XYZ linePt2 = new XYZ(pt2.X + lateral.X * pos, pt2.Y + lateral.Y * pos, yFt);
                // Pieces shorter than 0.01 ft are skipped and never passed to Revit.
                if (linePt1.DistanceTo(linePt2) < 0.01) continue;

                IList<Curve> lineCurve = new List<Curve> { Line.CreateBound(linePt1, linePt2) };

                // Straight bars use Z as their normal and carry no hooks.
                Rebar rebar = Rebar.CreateFromCurves(
                    _doc, RebarStyle.Standard, barType, null, null,
                    host, XYZ.BasisZ, lineCurve,
                    RebarHookOrientation.Left, RebarHookOrientation.Left,
                    true, true);

                DialogExtensions.AssignRebarShape(rebar, _doc, shape);
            }
        }
    }
}

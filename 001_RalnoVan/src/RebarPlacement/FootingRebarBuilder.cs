/*
 * Places reinforcement for a Revit footing element. It takes a plan outline from the footing's
 * geometry and lays two crossing grids of straight or legged bars at the bottom and top cover
 * levels, clipped to that outline by scanline crossings. It can also run perimeter bars along each
 * outline edge at evenly spaced heights, and add vertical bars and rectangular ties to structural
 * columns matched to the footing's bounding box. Config lengths are millimetres and are converted
 * to feet, Revit's internal unit. All created rebar goes into the one document held by the
 * builder, which opens no transaction itself.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RebarPlacement
{
    public class FootingRebarBuilder
    {
        /// <summary>
        /// Feet per millimetre (1 / 304.8); for example, a 50 mm cover becomes about 0.164 ft.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;

        /// <summary>
        /// Set once by the constructor; every bar this builder creates is added to this document.
        /// </summary>
        private Document _document;
        public FootingRebarBuilder(Document document) => _document = document;

        /// <summary>
        /// Each layer is optional and runs in a fixed order: bottom, top, side, columns. The side
        /// bars span the same two cover levels as the bottom and top layers. Column rebar uses the
        /// footing's bounding box rather than its outline, so it runs even if every layer flag is
        /// off, provided the outline and box checks pass.
        /// </summary>
        public void PlaceRebar(Element footing, FootingRebarConfig config)
        {
            List<XYZ> outline = GetFootprint(footing);
            // An empty or two-point outline encloses no area; GetFootprint returns an empty list
            // whenever no usable bottom face is found.
            if (outline.Count < 3) return;
            BoundingBoxXYZ box = footing.get_BoundingBox(null);
            if (box == null) return;
            double zMin = box.Min.Z, zMax = box.Max.Z;
            double sideCover = config.SideCover * MmToFeet, topCover = config.TopCover * MmToFeet, bottomCover = config.BottomCover * MmToFeet;

            if (config.EnableBottomLayer) this.PlaceLayer(footing, outline, config.BottomBarDiameter, config.BottomSpacing, zMin + bottomCover, sideCover, config.BottomCustomLeg, config.BottomCustomLegValue, false, config.BottomShape);
            if (config.EnableTopLayer) this.PlaceLayer(footing, outline, config.TopBarDiameter, config.TopSpacing, zMax - topCover, sideCover, config.TopCustomLeg, config.TopCustomLegValue, true, config.TopShape);
            if (config.EnableSideRebar) this.PlaceSideRebar(footing, outline, config.SideBarDiameter, config.SideNumberOfBars, zMin + bottomCover, zMax - topCover, sideCover, config.SideShape);
            if (config.EnableColumnRebar) this.PlaceColumnRebar(footing, config, box);
        }

        /// <summary>
        /// Tries solids from largest volume down. For each, it takes the lowest planar face facing
        /// downward and returns the start point of each curve in that face's outer loop. Arcs are
        /// therefore reduced to their endpoints, and the outline keeps the face's elevation,
        /// although callers use only X and Y.
        /// </summary>
        private static List<XYZ> GetFootprint(Element element)
        {
            Options options = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
            GeometryElement geometry = element.get_Geometry(options);
            if (geometry == null)
                return new List<XYZ>();
            List<Solid> solids = new List<Solid>();
            CollectSolids(geometry, solids);
            foreach (Solid solid in solids.OrderByDescending(s => s.Volume))
            {
                PlanarFace bottomFace = null;
                double lowestZ = double.MaxValue;
                foreach (Face face in solid.Faces)
                {
                    PlanarFace planar = face as PlanarFace;
                    // A Z component below -0.5 accepts faces whose normal is within 60 degrees of
                    // straight down.
                    if (planar != null && planar.FaceNormal.Z < -0.5)
                    {
                        double z = planar.Origin.Z;
                        if (z < lowestZ)
                        {
                            lowestZ = z;
                            bottomFace = planar;
                        }
                    }
                }
                if (bottomFace == null)
                    continue;
                IList<CurveLoop> loops = bottomFace.GetEdgesAsCurveLoops();
                if (loops.Count == 0)
                    continue;
                // With several loops (an opening in the base), the loop with the largest bounding
                // rectangle is taken as the outer boundary. For example, a 10 x 6 ft edge (60)
                // wins over a 2 x 2 ft opening (4).
                CurveLoop outerLoop = loops[0];
                if (loops.Count > 1)
                {
                    double largestArea = 0.0;
                    foreach (CurveLoop loop in loops)
                    {
                        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
                        foreach (Curve curve in loop)
                        {
                            XYZ point = curve.GetEndPoint(0);
                            if (point.X < minX)
                                minX = point.X;
                            if (point.X > maxX)
                                maxX = point.X;
                            if (point.Y < minY)
                                minY = point.Y;
                            if (point.Y > maxY)
                                maxY = point.Y;
                        }
                        // Bounding-rectangle area, not true polygon area, built from each curve's
                        // start point only.
                        double area = (maxX - minX) * (maxY - minY);
                        if (area > largestArea)
                        {
                            largestArea = area;
                            outerLoop = loop;
                        }
                    }
                }
                List<XYZ> points = new List<XYZ>();
                foreach (Curve curve in outerLoop)
                    points.Add(curve.GetEndPoint(0));
                // A loop with fewer than three curves is rejected and the next smaller solid is
                // tried.
                if (points.Count >= 3)
                    return points;
            }
            return new List<XYZ>();
        }

        /// <summary>
        /// Walks the geometry recursively, descending into family instance geometry. The volume
        /// threshold drops empty solids, which Revit geometry often contains.
        /// </summary>
        private static void CollectSolids(GeometryElement geometry, List<Solid> solids)
        {
            foreach (GeometryObject geometryObject in geometry)
            {
                Solid solid = geometryObject as Solid;
                if (solid != null && solid.Volume > 1E-09)
                    solids.Add(solid);
                else
                {
                    GeometryInstance instance = geometryObject as GeometryInstance;
                    if (instance != null)
                        CollectSolids(instance.GetInstanceGeometry(), solids);
                }
            }
        }

        /// <summary>
        /// Two passes at one elevation: bars running along X at each Y row, then bars along Y at
        /// each X column, both spaced by the same step. Each row can yield several bars when the
        /// outline is concave.
        /// </summary>
        private void PlaceLayer(Element host, List<XYZ> outline, string barDiameter, double spacing, double z, double cover, bool customLeg, double customLegValue, bool isTop, string shape)
        {
            RebarBarType barType = DialogExtensions.FindRebarBarType(_document, barDiameter);
            if (barType == null)
                return;
            double step = spacing * MmToFeet;
            double legLength = customLeg ? customLegValue * MmToFeet : 0.0;
            // Rows start one cover in from the outline's extents. For example, X from 0 to 10 ft
            // with a 0.164 ft cover and a 200 mm (0.656 ft) step gives bars at 0.164, 0.820, and
            // so on, up to at most 9.836 ft.
            double xMin = outline.Min(p => p.X) + cover, xMax = outline.Max(p => p.X) - cover, yMin = outline.Min(p => p.Y) + cover, yMax = outline.Max(p => p.Y) - cover;
            // The tiny tolerance keeps a row whose accumulated Y lands a hair past yMax because of
            // floating-point rounding.
            for (double y = yMin; y <= yMax + 1E-09; y += step)
            {
                // The sorted crossings pair up as entry and exit points of the outline, so each
                // pair bounds one run of the bar across solid footing.
                List<double> crossings = GetIntersections(outline, y, true);
                int index = 0;
                while (index + 1 < crossings.Count)
                {
                    // Cover is trimmed from both crossings. Runs shorter than 30% of the spacing
                    // are dropped; with a 200 mm spacing, anything under 60 mm after trimming is
                    // skipped.
                    double start = crossings[index] + cover, end = crossings[index + 1] - cover;
                    if (end - start < step * 0.3) { index += 2; continue; }
                    // The normal is perpendicular to the bar in plan, so vertical legs from
                    // CreateBar lie in the bar's plane.
                    this.CreateBar(host, barType, new XYZ(start, y, z), new XYZ(end, y, z), XYZ.BasisY, customLeg, legLength, isTop, shape);
                    index += 2;
                }
            }
            for (double x = xMin; x <= xMax + 1E-09; x += step)
            {
                List<double> crossings = GetIntersections(outline, x, false);
                int index = 0;
                while (index + 1 < crossings.Count)
                {
                    double start = crossings[index] + cover, end = crossings[index + 1] - cover;
                    if (end - start < step * 0.3) { index += 2; continue; }
                    this.CreateBar(host, barType, new XYZ(x, start, z), new XYZ(x, end, z), XYZ.BasisX, customLeg, legLength, isTop, shape);
                    index += 2;
                }
            }
        }

        /// <summary>
        /// With horizontal true, intersects the line Y = value with every outline edge and returns
        /// the X of each crossing; with false, it swaps the axes. The half-open test, with one end
        /// strictly below and the other at or above, counts a vertex shared by two edges only once,
        /// so crossings stay paired. For example, the edge (0,0) to (4,2) at value 1 gives t = 0.5
        /// and X = 2.
        /// </summary>
        private static List<double> GetIntersections(List<XYZ> outline, double value, bool horizontal)
        {
            List<double> result = new List<double>();
            int count = outline.Count;
            for (int index = 0; index < count; index++)
            {
                XYZ current = outline[index], next = outline[(index + 1) % count];
                double a1 = horizontal ? current.Y : current.X, a2 = horizontal ? next.Y : next.X;
                double b1 = horizontal ? current.X : current.Y, b2 = horizontal ? next.X : next.Y;
                if ((a1 < value && a2 >= value) || (a2 < value && a1 >= value))
                {
                    double delta = a2 - a1;
                    if (System.Math.Abs(delta) < 1E-12)
                        continue;
                    double t = (value - a1) / delta;
                    result.Add(b1 + t * (b2 - b1));
                }
            }
            result.Sort();
            return result;
        }

        /// <summary>
        /// For each outline edge, builds one straight bar moved inward by cover and shortened by
        /// cover at both ends, then repeats it at barCount heights. The inward direction points
        /// from the edge midpoint toward the average of the outline vertices; for a rectangle this
        /// is perpendicular to the edge.
        /// </summary>
        private void PlaceSideRebar(Element host, List<XYZ> outline, string barDiameter, int barCount, double zBottom, double zTop, double cover, string shape)
        {
            RebarBarType barType = DialogExtensions.FindRebarBarType(_document, barDiameter);
            if (barType == null || barCount < 1) return;
            double height = zTop - zBottom;
            if (height <= 0.0) return;
            double centerX = outline.Average(p => p.X);
            double centerY = outline.Average(p => p.Y);
            int count = outline.Count;
            for (int index = 0; index < count; index++)
            {
                XYZ start = outline[index], end = outline[(index + 1) % count];
                double length = System.Math.Sqrt(System.Math.Pow(end.X - start.X, 2.0) + System.Math.Pow(end.Y - start.Y, 2.0));
                // Edges shorter than three covers are skipped, so after trimming a cover from each
                // end, at least one cover of length remains.
                if (length < cover * 3.0) continue;
                XYZ along = new XYZ(((end.X - start.X) / length), ((end.Y - start.Y) / length), 0.0);
                double midX = ((start.X + end.X) / 2.0), midY = ((start.Y + end.Y) / 2.0);
                double toCenter = System.Math.Sqrt(System.Math.Pow(centerX - midX, 2.0) + System.Math.Pow(centerY - midY, 2.0));
                // An edge whose midpoint coincides with the vertex average has no inward direction
                // and is skipped.
                if (toCenter < 1E-09) continue;
                XYZ inward = new XYZ(((centerX - midX) / toCenter), ((centerY - midY) / toCenter), 0.0);
                XYZ barStart = new XYZ(start.X + (inward.X * cover) + (along.X * cover), start.Y + (inward.Y * cover) + (along.Y * cover), 0.0);
                XYZ barEnd = new XYZ(end.X + (inward.X * cover) - (along.X * cover), end.Y + (inward.Y * cover) - (along.Y * cover), 0.0);
                for (int bar = 0; bar < barCount; bar++)
                {
                    // One bar sits at mid-height; otherwise bars are spread evenly from bottom to
                    // top inclusive. For example, 3 bars between 0.164 and 2.8 ft land at 0.164,
                    // 1.482 and 2.8.
                    double z = (barCount == 1) ? ((zBottom + zTop) / 2.0) : (zBottom + ((height * bar) / (barCount - 1)));
                    XYZ p1 = new XYZ(barStart.X, barStart.Y, z), p2 = new XYZ(barEnd.X, barEnd.Y, z);
                    // Skips bars under 0.05 ft (about 15 mm) that would be degenerate.
                    if (p1.DistanceTo(p2) < 0.05) continue;
                    Rebar rebar = Rebar.CreateFromCurves(_document, RebarStyle.Standard, barType, null, null, host,
                        inward,
                        new List<Curve> { Line.CreateBound(p1, p2) }, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                    DialogExtensions.AssignRebarShape(rebar, _document, shape);
                }
            }
        }

        /// <summary>
        /// Builds a single straight bar, or a U shape when a positive leg length is given.
        /// Bottom-layer legs rise (+Z) and top-layer legs drop (-Z), so both turn into the footing.
        /// The three lines are ordered end to end (leg tip, start, end, leg tip), which keeps the
        /// curve chain continuous for CreateFromCurves.
        /// </summary>
        private void CreateBar(Element host, RebarBarType barType, XYZ start, XYZ end, XYZ normal, bool customLeg, double legLength, bool isTop, string shape)
        {
            IList<Curve> curves;
            if (customLeg && legLength > 0.0)
            {
                double direction = isTop ? -1.0 : 1.0;
                XYZ leg = new XYZ(0.0, 0.0, direction * legLength);
                curves = new List<Curve>
                {
                    Line.CreateBound(start + leg, start),
                    Line.CreateBound(start, end),
                    Line.CreateBound(end, end + leg)
                };
            }
            else
            {
                curves = new List<Curve> { Line.CreateBound(start, end) };
            }
            Rebar rebar = Rebar.CreateFromCurves(_document, RebarStyle.Standard, barType, null, null,
                host,
                normal,
                curves, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
            DialogExtensions.AssignRebarShape(rebar, _document, shape);
        }

        /// <summary>
        /// Columns are hosted individually. Main bars run from the footing's bottom cover level up
        /// to the column's bounding-box top, while ties start at the footing top. Unlike the layer
        /// bars, no shape is assigned here.
        /// </summary>
        private void PlaceColumnRebar(Element footing, FootingRebarConfig config, BoundingBoxXYZ footingBox)
        {
            var columns = new Autodesk.Revit.DB.FilteredElementCollector(_document)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(col => DialogExtensions.IsInsideBox(col, footingBox))
                .ToList();

            RebarBarType mainBarType = DialogExtensions.FindRebarBarType(_document, config.ColumnMainBarDia);
            RebarBarType stirrupBarType = DialogExtensions.FindRebarBarType(_document, config.ColumnStirrupDia);
            // A missing main bar type skips all column work, including ties; a missing stirrup
            // type only skips the ties.
            if (mainBarType == null) return;

            foreach (FamilyInstance col in columns)
            {
                BoundingBoxXYZ cbb = col.get_BoundingBox(null);
                if (cbb == null) continue;

                double cover = config.ColumnCover * 0.0032808398950131233;
                double zStart = footingBox.Min.Z + config.BottomCover * 0.0032808398950131233;
                double zEnd = cbb.Max.Z;

                double xmin = cbb.Min.X + cover;
                double xmax = cbb.Max.X - cover;
                double ymin = cbb.Min.Y + cover;
                double ymax = cbb.Max.Y - cover;

                // Bar positions come from DialogExtensions.GetRectanglePoints over the column box
                // inset by the column cover.
                var bars = DialogExtensions.GetRectanglePoints(xmin, xmax, ymin, ymax, config.ColumnTotalBars);

                // Generate Vertical Bars
                foreach (var pcb in bars)
                {
                    var p1 = new XYZ(pcb.X, pcb.Y, zStart);
                    var p2 = new XYZ(pcb.X, pcb.Y, zEnd);
                    // Hosted on the column rather than the footing, with an X-axis normal
                    // containing the vertical bar.
                    Rebar.CreateFromCurves(
                        _document,
                        RebarStyle.Standard,
                        mainBarType,
                        null,
                        null, 
                        col,
                        XYZ.BasisX,
                        new List<Curve> { Line.CreateBound(p1, p2) },
                        RebarHookOrientation.Left,
                        RebarHookOrientation.Left,
                        true,
                        true);
                }

                // Generate Stirrups if a stirrup bar type is found
                if (stirrupBarType != null)
                {
                    double pitch = config.ColumnStirrupSpacing * 0.0032808398950131233;
                    double zmax = zEnd - footingBox.Max.Z; // distance from footing top to column top
                    // For example, a column top 10 ft above the footing top with a 150 mm (0.492
                    // ft) pitch gives (int)20.33 + 1 = 21 ties. The minimum of one still yields no
                    // tie when the column top lies below the footing top, because the height check
                    // then breaks at once.
                    int numStirrups = System.Math.Max(1, (int)(zmax / pitch) + 1);

                    for (int s = 0; s < numStirrups; s++)
                    {
                        double sz = footingBox.Max.Z + s * pitch;
                        // Stops ties that would land above the column's bounding-box top.
                        if (sz > zEnd) break;

                        // Ties trace the same cover-inset rectangle used for the bar positions and
                        // close back on the first corner.
                        var p1 = new XYZ(xmin, ymin, sz);
                        var p2 = new XYZ(xmax, ymin, sz);
                        var p3 = new XYZ(xmax, ymax, sz);
                        var p4 = new XYZ(xmin, ymax, sz);

                        var curves = new List<Curve>
                        {
                            Line.CreateBound(p1, p2),
                            Line.CreateBound(p2, p3),
                            Line.CreateBound(p3, p4),
                            Line.CreateBound(p4, p1)
                        };

                        // StirrupTie style with a vertical normal, since each tie lies flat in a
                        // horizontal plane.
                        Rebar.CreateFromCurves(
                            _document,
                            RebarStyle.StirrupTie,
                            stirrupBarType,
                            null,
                            null,
                            col,
                            XYZ.BasisZ,
                            curves,
                            RebarHookOrientation.Left,
                            RebarHookOrientation.Left,
                            true,
                            true);
                    }
                }
            }
        }
    }
}

/*
 * Reads a footing's geometry to find the plan outline of its lowest downward-facing face, or falls
 * back to its bounding box. It then fits the smallest-area oriented rectangle around that outline,
 * which sets the frame's center, long and short axes, and length and width. Reinforcing bar lines
 * are placed by projecting the outline onto a run axis and a sweep axis measured from that center.
 * Offsets are spaced evenly between the cover-trimmed extremes, and each offset is cut against the
 * polygon edges to get bar segments. InsetPolygon moves every edge inward by the cover distance
 * and rejoins adjacent edges at their intersections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Immutable result of Extract; every scanning and inset method reads BottomPolygon and Center,
    /// so results are only meaningful on an instance Extract built.
    /// </summary>
    public sealed class FootingFrame
    {
        /// <summary>
        /// Midpoint of the minimum-area rectangle at ZBottom; all local u/v offsets in the scan
        /// methods are measured from this point.
        /// </summary>
        public XYZ    Center        { get; private set; } = XYZ.Zero;
        /// <summary>
        /// Unit axis along the rectangle's longer side; DirShort is this axis turned 90 degrees
        /// counter-clockwise in plan.
        /// </summary>
        public XYZ    DirLong       { get; private set; } = XYZ.BasisX;
        public XYZ    DirShort      { get; private set; } = XYZ.BasisY;
        public double Length        { get; private set; }
        public double Width         { get; private set; }
        /// <summary>
        /// Elevation of the chosen bottom face when one is found, otherwise the bounding box
        /// minimum.
        /// </summary>
        public double ZBottom       { get; private set; }
        public double ZTop          { get; private set; }
        public double Height        => ZTop - ZBottom;
        /// <summary>
        /// True when the outline fills more than 92% of its fitted rectangle.
        /// </summary>
        public bool   IsRectangular { get; private set; }

        /// <summary>
        /// Outline vertices in loop order, all flattened to ZBottom; the closing edge runs from the
        /// last vertex back to the first.
        /// </summary>
        public List<XYZ> BottomPolygon { get; private set; } = new List<XYZ>();

        /// <summary>
        /// Private so that instances only come from Extract.
        /// </summary>
        private FootingFrame() { }

        /// <summary>
        /// Returns null when the element has no model bounding box or no rectangle can be fitted.
        /// </summary>
        public static FootingFrame Extract(Element footing)
        {
            // A null view asks for the model-space box rather than one from a particular view.
            var bb = footing.get_BoundingBox(null);
            if (bb == null) return null;

            double zBot = bb.Min.Z;
            double zTop = bb.Max.Z;

            var tessellated = GetBottomFacePolygon(footing, out double faceZ);
            // Only a usable face polygon overrides the box bottom; faceZ stays double.MaxValue
            // when no face was found.
            if (tessellated.Count >= 3 && faceZ < double.MaxValue)
                zBot = faceZ;

            List<XYZ> points = tessellated;
            // Fallback is the axis-aligned box footprint, which loses any rotation or notches of
            // the real outline.
            if (tessellated.Count < 3)
            {
                points = new List<XYZ>
                {
                    new XYZ(bb.Min.X, bb.Min.Y, zBot),
                    new XYZ(bb.Max.X, bb.Min.Y, zBot),
                    new XYZ(bb.Max.X, bb.Max.Y, zBot),
                    new XYZ(bb.Min.X, bb.Max.Y, zBot),
                };
            }

            var rect = MinAreaRect(points, zBot);
            if (!rect.HasValue) return null;

            double polyArea = Math.Abs(ShoelaceArea(points));
            double rectArea = rect.Value.L * rect.Value.W;
            // Example: a 4 by 4 square with a 2 by 2 corner notch has area 12 inside a 16
            // rectangle, a ratio of 0.75, so it is not treated as rectangular.
            bool   isRect   = rectArea > 1e-9 && (polyArea / rectArea) > 0.92;

            return new FootingFrame
            {
                Center          = rect.Value.Center,
                DirLong         = rect.Value.Dir,
                DirShort        = rect.Value.DirShort,
                Length          = rect.Value.L,
                Width           = rect.Value.W,
                ZBottom         = zBot,
                ZTop            = zTop,
                BottomPolygon   = points,
                IsRectangular   = isRect,
            };
        }

        /// <summary>
        /// Returns offsets along sweepDir, relative to Center, for the bar lines; nBars counts
        /// intervals, so the list holds nBars + 1 values.
        /// </summary>
        public List<double> SweepOffsets(XYZ runDir, XYZ sweepDir, double spacing, double cover)
        {
            var lines = new List<double>();
            // Zero or negative spacing would make the bar count divide by nothing, so no lines are
            // produced.
            if (spacing < 1e-6 || BottomPolygon.Count < 3) return lines;

            double minV = double.MaxValue, maxV = double.MinValue;
            foreach (var pt in BottomPolygon)
            {
                double v = (pt.X - Center.X) * sweepDir.X
                         + (pt.Y - Center.Y) * sweepDir.Y;
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
            }

            double v0 = minV + cover;
            double span = (maxV - cover) - v0;
            // Cover larger than half the extent leaves nothing to place; a span of roughly zero
            // still yields one line at v0.
            if (span < -1e-9) return lines;

            // The small epsilon keeps an exact multiple from rounding up. For example, extents -1
            // to 1, cover 0.1 and spacing 0.3 give v0 = -0.9 and span 1.8, so 6 intervals and 7
            // lines from -0.9 to 0.9. A span of 1.7 also rounds up to 6, so spacing shrinks to
            // about 0.283 and never exceeds the requested value.
            int nBars = span <= 1e-9 ? 0
                : Math.Max(1, (int)Math.Ceiling(span / spacing - 1e-9));

            double step = nBars == 0 ? 0 : span / nBars;
            for (int k = 0; k <= nBars; k++)
                lines.Add(v0 + k * step);

            return lines;
        }

        /// <summary>
        /// Cuts each given sweep offset against the outline and returns bar segments at height z,
        /// trimmed by cover at both ends; pairs with SweepOffsets.
        /// </summary>
        public List<(XYZ, XYZ)> ScanBarsAt(
            XYZ runDir,
            XYZ sweepDir,
            IReadOnlyList<double> sweepOffsets,
            double cover,
            double z)
        {
            var segments = new List<(XYZ, XYZ)>();
            if (BottomPolygon.Count < 3) return segments;

            int n = BottomPolygon.Count;
            // projU holds the run-axis coordinate and projRun the sweep-axis coordinate of each
            // vertex, both relative to Center.
            double[] projU = new double[n];
            double[] projRun = new double[n];

            for (int i = 0; i < n; i++)
            {
                var pt = BottomPolygon[i];
                projU[i]   = (pt.X - Center.X) * runDir.X
                           + (pt.Y - Center.Y) * runDir.Y;
                projRun[i] = (pt.X - Center.X) * sweepDir.X
                           + (pt.Y - Center.Y) * sweepDir.Y;
            }

            foreach (double v in sweepOffsets)
            {
                var ixs = new List<double>();
                for (int i = 0; i < n; i++)
                {
                    double rI = projRun[i];
                    double rJ = projRun[(i + 1) % n];
                    // The half-open test counts a vertex lying exactly on the scan line once. It
                    // also skips edges parallel to the line, so the division below never sees rJ
                    // equal to rI.
                    bool crosses = (rI <= v && rJ > v) || (rJ <= v && rI > v);
                    if (!crosses) continue;

                    double t = (v - rI) / (rJ - rI);
                    ixs.Add(projU[i] + t * (projU[(i + 1) % n] - projU[i]));
                }

                if (ixs.Count < 2) continue;
                // Sorted crossings pair up as entry and exit points under the even-odd rule, so a
                // notched outline gives several separate segments on one line.
                ixs.Sort();

                for (int k = 0; k + 1 < ixs.Count; k += 2)
                {
                    double aU = ixs[k] + cover;
                    double bU = ixs[k + 1] - cover;
                    // Segments left shorter than the cover after trimming are dropped.
                    if (bU - aU < cover) continue;
                    segments.Add((LocalToWorld(aU, v, z, runDir, sweepDir),
                                  LocalToWorld(bU, v, z, runDir, sweepDir)));
                }
            }
            return segments;
        }

        /// <summary>
        /// Does the work of SweepOffsets and ScanBarsAt in one pass. The short-segment threshold
        /// here is 30% of the spacing rather than the cover, so spacing 0.5 drops trimmed pieces
        /// under 0.15.
        /// </summary>
        public List<(XYZ, XYZ)> ScanBars(
            XYZ runDir,
            XYZ sweepDir,
            double spacing,
            double cover,
            double z)
        {
            var segments = new List<(XYZ, XYZ)>();
            if (spacing < 1e-6 || BottomPolygon.Count < 3) return segments;

            int n = BottomPolygon.Count;
            var projU   = new double[n];
            var projRun = new double[n];
            double minV = double.MaxValue;
            double maxV = double.MinValue;

            for (int i = 0; i < n; i++)
            {
                var pt = BottomPolygon[i];
                double u = (pt.X - Center.X) * runDir.X
                         + (pt.Y - Center.Y) * runDir.Y;
                double v = (pt.X - Center.X) * sweepDir.X
                         + (pt.Y - Center.Y) * sweepDir.Y;
                projU[i]   = u;
                projRun[i] = v;
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
            }

            double v0   = minV + cover;
            double span = (maxV - cover) - v0;
            if (span < -1e-9) return segments;

            int nBars = span <= 1e-9 ? 0
                : Math.Max(1, (int)Math.Ceiling(span / spacing - 1e-9));
            double step = nBars == 0 ? 0 : span / nBars;

            for (int k = 0; k <= nBars; k++)
            {
                double sweepVal = v0 + k * step;

                var ixs = new List<double>();
                for (int i = 0; i < n; i++)
                {
                    double rI = projRun[i];
                    double rJ = projRun[(i + 1) % n];
                    bool crosses = (rI <= sweepVal && rJ > sweepVal)
                                || (rJ <= sweepVal && rI > sweepVal);
                    if (!crosses) continue;

                    double t = (sweepVal - rI) / (rJ - rI);
                    ixs.Add(projU[i] + t * (projU[(i + 1) % n] - projU[i]));
                }

                if (ixs.Count < 2) continue;
                ixs.Sort();

                for (int p = 0; p + 1 < ixs.Count; p += 2)
                {
                    double aU = ixs[p]     + cover;
                    double bU = ixs[p + 1] - cover;
                    if (bU - aU < spacing * 0.3) continue;

                    segments.Add((
                        LocalToWorld(aU, sweepVal, z, runDir, sweepDir),
                        LocalToWorld(bU, sweepVal, z, runDir, sweepDir)));
                }
            }

            return segments;
        }

        /// <summary>
        /// Inverts the u/v projection exactly only when runDir and sweepDir are unit length and
        /// perpendicular in plan; the given z replaces the polygon elevation.
        /// </summary>
        private XYZ LocalToWorld(
            double u, double v, double z, XYZ runDir, XYZ sweepDir) =>
            new XYZ(
                Center.X + runDir.X * u + sweepDir.X * v,
                Center.Y + runDir.Y * u + sweepDir.Y * v,
                z);

        /// <summary>
        /// Offsets every edge by cover toward the interior and places each new vertex where the
        /// shifted previous and current edges meet.
        /// </summary>
        public List<XYZ> InsetPolygon(double cover)
        {
            int n = BottomPolygon.Count;
            if (n < 3) return new List<XYZ>();

            double area = ShoelaceArea(BottomPolygon);
            // A positive shoelace area means counter-clockwise order, where the left normal points
            // inward; a negative area flips the normal so it still points inward.
            double winding = area >= 0 ? 1.0 : -1.0;

            var offPt  = new XYZ[n];
            var offDir = new XYZ[n];

            for (int i = 0; i < n; i++)
            {
                var cur  = BottomPolygon[i];
                var next = BottomPolygon[(i + 1) % n];

                double ex = next.X - cur.X;
                double ey = next.Y - cur.Y;
                double el = Math.Sqrt(ex * ex + ey * ey);

                // Zero-length edges keep the original vertex and an arbitrary X direction so that
                // the arrays stay aligned with the vertices.
                if (el < 1e-9)
                {
                    offPt[i]  = cur;
                    offDir[i] = new XYZ(1, 0, 0);
                    continue;
                }

                double dx = ex / el;
                double dy = ey / el;

                double nx = -dy * winding;
                double ny =  dx * winding;

                offDir[i] = new XYZ(dx, dy, 0);
                offPt[i]  = new XYZ(
                    cur.X + nx * cover,
                    cur.Y + ny * cover,
                    cur.Z);
            }

            var result = new List<XYZ>(n);
            for (int i = 0; i < n; i++)
            {
                int prev = (i - 1 + n) % n;
                var ix = LineIntersect(
                    offPt[prev], offDir[prev],
                    offPt[i],    offDir[i]);
                // Parallel neighbouring edges have no intersection, so the shifted start of the
                // current edge is used instead.
                result.Add(ix ?? offPt[i]);
            }

            return result;
        }

        /// <summary>
        /// Solves p1 + t·d1 = p2 + s·d2 in plan by crossing both sides with d2; returns null for
        /// parallel directions and keeps p1's Z.
        /// </summary>
        private static XYZ LineIntersect(
            XYZ p1, XYZ d1,
            XYZ p2, XYZ d2)
        {
            double cross = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(cross) < 1e-12) return null;
            double t = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / cross;
            return new XYZ(p1.X + d1.X * t, p1.Y + d1.Y * t, p1.Z);
        }

        /// <summary>
        /// Scans solids from largest volume down and returns the first usable bottom outline,
        /// flattened to that face's elevation; faceZ is set only on success.
        /// </summary>
        private static List<XYZ> GetBottomFacePolygon(Element footing, out double faceZ)
        {
            faceZ = double.MaxValue;
            // Fine detail makes curved edges tessellate more closely.
            var opts = new Options
            {
                ComputeReferences = true,
                DetailLevel       = ViewDetailLevel.Fine,
            };

            var geom = footing.get_Geometry(opts);
            if (geom == null) return new List<XYZ>();

            var solids = new List<Solid>();
            CollectSolids(geom, solids);

            foreach (var solid in solids.OrderByDescending(s => s.Volume))
            {
                PlanarFace bottomFace = null;
                double     lowestZ    = double.MaxValue;

                foreach (Face f in solid.Faces)
                {
                    if (!(f is PlanarFace pf)) continue;
                    // A face counts as downward-facing when its normal's Z is below -0.3, which
                    // also admits steep sloped undersides; among those, the lowest Origin.Z wins.
                    if (pf.FaceNormal.Z >= -0.3) continue;
                    double fz = pf.Origin.Z;
                    if (fz < lowestZ) { lowestZ = fz; bottomFace = pf; }
                }

                if (bottomFace == null) continue;

                var loops = bottomFace.GetEdgesAsCurveLoops();
                if (loops.Count == 0) continue;

                CurveLoop outerLoop = loops[0];
                // With holes present, the outer boundary is taken to be the loop whose start
                // points span the largest axis-aligned box.
                if (loops.Count > 1)
                {
                    double maxArea = -1;
                    foreach (var loop in loops)
                    {
                        double minX = double.MaxValue, maxXv = double.MinValue;
                        double minY = double.MaxValue, maxYv = double.MinValue;
                        foreach (var c in loop)
                        {
                            var p = c.GetEndPoint(0);
                            if (p.X < minX)  minX  = p.X;
                            if (p.X > maxXv) maxXv = p.X;
                            if (p.Y < minY)  minY  = p.Y;
                            if (p.Y > maxYv) maxYv = p.Y;
                        }
                        double area = (maxXv - minX) * (maxYv - minY);
                        if (area > maxArea) { maxArea = area; outerLoop = loop; }
                    }
                }

                var pts = new List<XYZ>();
                foreach (Curve crv in outerLoop)
                {
                    // Only start points are kept, because each curve's end is the next curve's
                    // start.
                    if (crv is Line line)
                    {
                        pts.Add(line.GetEndPoint(0));
                    }
                    else
                    {
                        // The final tessellation point is dropped for the same reason, to avoid
                        // duplicate vertices.
                        var tess = crv.Tessellate();
                        for (int i = 0; i < tess.Count - 1; i++) pts.Add(tess[i]);
                    }
                }

                if (pts.Count < 3) continue;

                faceZ = lowestZ;
                return pts.Select(p => new XYZ(p.X, p.Y, lowestZ)).ToList();
            }

            return new List<XYZ>();
        }

        /// <summary>
        /// Recurses into instance geometry in model coordinates and ignores empty or zero-volume
        /// solids.
        /// </summary>
        private static void CollectSolids(GeometryElement geom, List<Solid> solids)
        {
            foreach (GeometryObject obj in geom)
            {
                if (obj is Solid s && s.Volume > 1e-9) solids.Add(s);
                else if (obj is GeometryInstance gi)
                    CollectSolids(gi.GetInstanceGeometry(), solids);
            }
        }

        /// <summary>
        /// Public entry that fits the same minimum-area rectangle to any profile, placing its
        /// center at the first point's elevation.
        /// </summary>
        public static (XYZ Center, XYZ DirLong, XYZ DirShort,
                        double Length, double Width)?
            OrientedRect(List<XYZ> profile)
        {
            if (profile == null || profile.Count < 3) return null;
            double z = profile[0].Z;
            var r = MinAreaRect(profile, z);
            if (r == null) return null;
            return (r.Value.Center, r.Value.Dir, r.Value.DirShort,
                    r.Value.L, r.Value.W);
        }

        /// <summary>
        /// Tries each hull edge direction as a rectangle side, because the minimum-area enclosing
        /// rectangle has one side along a hull edge. Example: an axis-aligned 4 by 2 rectangle
        /// gives length 4, width 2 and area 8 on its X edge.
        /// </summary>
        private static (XYZ Dir, XYZ DirShort, double L, double W, XYZ Center)?
            MinAreaRect(List<XYZ> poly, double z)
        {
            var hull = ConvexHull(poly);
            // A single distinct point has no direction; two distinct points give a zero-width
            // rectangle.
            if (hull.Count < 2) return null;

            double bestArea = double.MaxValue;
            XYZ    bestLong = XYZ.BasisX;
            double bestL    = 0;
            double bestW    = 0;
            XYZ    bestCtr  = XYZ.Zero;

            int n = hull.Count;
            for (int i = 0; i < n; i++)
            {
                XYZ cur   = hull[i];
                XYZ next  = hull[(i + 1) % n];
                double ex = next.X - cur.X;
                double ey = next.Y - cur.Y;
                double el = Math.Sqrt(ex * ex + ey * ey);
                if (el < 1e-9) continue;

                double dx = ex / el, dy = ey / el;
                double nx = -dy,     ny =  dx;

                double minP = double.MaxValue, maxP = double.MinValue;
                double minQ = double.MaxValue, maxQ = double.MinValue;

                foreach (XYZ pt in hull)
                {
                    double p = pt.X * dx + pt.Y * dy;
                    double q = pt.X * nx + pt.Y * ny;
                    if (p < minP) minP = p; if (p > maxP) maxP = p;
                    if (q < minQ) minQ = q; if (q > maxQ) maxQ = q;
                }

                double len   = maxP - minP;
                double width = maxQ - minQ;
                double area  = len * width;
                if (area < bestArea)
                {
                    bestArea = area;
                    double cp = (minP + maxP) / 2.0;
                    double cq = (minQ + maxQ) / 2.0;
                    // The center is found in the rotated (p, q) frame and mapped back to world XY
                    // using the edge axes.
                    bestCtr = new XYZ(dx * cp + nx * cq, dy * cp + ny * cq, z);
                    // Whichever extent is larger becomes the long axis; ties keep the edge
                    // direction.
                    if (len >= width) { bestLong = new XYZ(dx, dy, 0); bestL = len;  bestW = width; }
                    else              { bestLong = new XYZ(nx, ny, 0); bestL = width; bestW = len;   }
                }
            }

            if (bestArea == double.MaxValue) return null;
            var ld = bestLong.Normalize();
            var sd = new XYZ(-ld.Y, ld.X, 0);
            return (ld, sd, bestL, bestW, bestCtr);
        }

        /// <summary>
        /// Monotone-chain hull on XY rounded to 6 decimals and deduplicated, with Z discarded; it
        /// returns corners in counter-clockwise order.
        /// </summary>
        private static List<XYZ> ConvexHull(List<XYZ> pts)
        {
            var sorted = pts
                .Select(p => new XYZ(Math.Round(p.X, 6), Math.Round(p.Y, 6), 0))
                .GroupBy(p => (p.X, p.Y))
                .Select(g => g.First())
                .OrderBy(p => p.X).ThenBy(p => p.Y)
                .ToList();

            // Fewer than three distinct points are returned as is, without hull processing.
            if (sorted.Count < 3) return sorted;

            var hull = new List<XYZ>();
            foreach (var p in sorted)
            {
                // A cross product of zero or less pops the point, so collinear points are removed
                // and only corners remain.
                while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }

            var upper = new List<XYZ>();
            for (int i = sorted.Count - 1; i >= 0; i--)
            {
                var p = sorted[i];
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }

            // The last point of each chain is the first point of the other, so both are removed
            // before joining.
            hull.RemoveAt(hull.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            hull.AddRange(upper);
            return hull;
        }

        /// <summary>
        /// Signed area: positive for counter-clockwise order, negative for clockwise; the Extract
        /// and InsetPolygon methods rely on this sign or on its absolute value.
        /// </summary>
        private static double ShoelaceArea(List<XYZ> poly)
        {
            double area = 0;
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % n];
                area += a.X * b.Y - b.X * a.Y;
            }
            return area / 2.0;
        }

        /// <summary>
        /// Z component of (a − o) × (b − o); it is positive when o→a→b turns left.
        /// </summary>
        internal static double Cross(XYZ o, XYZ a, XYZ b) =>
            (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }
}

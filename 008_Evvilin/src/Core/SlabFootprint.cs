/*
 * Builds a Revit element's footprint on the XY plane and slices it into strips. FromElement takes
 * the outer loop of a downward planar face from the element's solids, or the bounding-box base if
 * none is found, and flattens it to one Z. It then passes that loop through ComputeConvexHull and
 * ComputeMinRectangle to get the smallest-area enclosing rectangle, and compares polygon area with
 * rectangle area to flag near-rectangular outlines. BuildSlicePairs uses the finished instance,
 * casting evenly spaced lines across BottomPolygon in a caller-given frame centred on Center and
 * returning the inside spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Core
{
    /// <summary>
    /// 构件在 XY 平面上的底面轮廓与最小外接矩形。<br/>
    /// 取构件最低朝下平面的外轮廓（取不到时退回轴对齐包围盒），
    /// 再求面积最小的外接矩形，得到中心、长短边方向与尺寸。
    /// </summary>
    public sealed class SlabFootprint
    {
        /// <summary>外接矩形中心（XY 平面，Z = 底面标高）。</summary>
        public XYZ Center { get; private set; } = XYZ.Zero;

        /// <summary>长边方向（单位向量）。</summary>
        public XYZ DirLong { get; private set; } = XYZ.BasisX;

        /// <summary>短边方向（单位向量，与长边垂直）。</summary>
        public XYZ DirShort { get; private set; } = XYZ.BasisY;

        /// <summary>沿长边方向的长度（Revit 内部单位）。</summary>
        public double Length { get; private set; }

        /// <summary>沿短边方向的宽度（Revit 内部单位）。</summary>
        public double Width { get; private set; }

        /// <summary>构件底面 Z 坐标（取到最低朝下平面时为该面标高，否则为包围盒底）。</summary>
        public double ZBottom { get; private set; }

        /// <summary>构件顶面 Z 坐标（包围盒顶）。</summary>
        public double ZTop { get; private set; }

        /// <summary>高度（ZTop - ZBottom）。</summary>
        public double Height => ZTop - ZBottom;

        /// <summary>底面是否接近标准矩形（轮廓面积与外接矩形面积之比 &gt; 92%）。</summary>
        public bool IsRectangular { get; private set; }

        /// <summary>
        /// 构件底面在 XY 平面的外轮廓顶点（首尾不闭合）；取不到时为包围盒底面四角。
        /// </summary>
        public List<XYZ> BottomPolygon { get; private set; } = new List<XYZ>();

        /// <summary>主轴相对全局 X 轴的旋转角度（弧度，长边与全局 X 轴的夹角）。</summary>
        public double RotationAngle => Math.Atan2(DirLong.Y, DirLong.X);

        /// <summary>
        /// Private so instances only come from FromElement, which fills the private setters through
        /// an object initializer.
        /// </summary>
        private SlabFootprint()
        {
        }

        /// <summary>
        /// 从构件几何提取底面轮廓与外接矩形。<br/>
        /// 取最低的朝下平面的外边界；取不到时使用包围盒底面。<br/>
        /// 返回 null 表示无法提取（无包围盒或无法求外接矩形）。
        /// </summary>
        public static SlabFootprint FromElement(Element element)
        {
            // A null view asks for the model bounding box; without one the element cannot be
            // located, so the method returns null.
            BoundingBoxXYZ aab = element.get_BoundingBox(null);
            if (aab == null) return null;

            double zBottom = aab.Min.Z;
            double zTop = aab.Max.Z;

            // solidLowestZ stays double.MaxValue when no face loop was found, so the bottom level
            // only moves off the box bottom when a loop of at least three points came back.
            List<XYZ> polygon = TryExtractWorstLowestFaceOuterLoop(element, out double solidLowestZ);
            if (polygon.Count >= 3 && solidLowestZ < double.MaxValue) zBottom = solidLowestZ;
            // 取不到底面轮廓时，使用包围盒底面作为外轮廓。
            if (polygon.Count < 3)
            {
                // Fallback corners are listed counter-clockwise at the box bottom, so the
                // footprint becomes axis-aligned, and a box with non-zero XY area is reported as
                // rectangular.
                polygon = new List<XYZ>
                {
                    new XYZ(aab.Min.X, aab.Min.Y, zBottom),
                    new XYZ(aab.Max.X, aab.Min.Y, zBottom),
                    new XYZ(aab.Max.X, aab.Max.Y, zBottom),
                    new XYZ(aab.Min.X, aab.Max.Y, zBottom),
                };
            }

            (XYZ dirLong, XYZ dirShort, double length, double width, XYZ center)? minRect = ComputeMinRectangle(polygon, zBottom);
            // Null when the hull has fewer than two distinct XY points or every hull edge is
            // shorter than 1e-9.
            if (minRect == null) return null;

            // The raw polygon is measured rather than the hull, so concave outlines score lower:
            // an L shape of area 6 inside a 4 by 2 rectangle gives 0.75 and is not rectangular.
            // Abs removes the sign that comes from the loop's winding.
            double polyArea = Math.Abs(ComputeSignedArea(polygon));
            double rectArea = minRect.Value.length * minRect.Value.width;
            // The 1e-9 guard stops a zero-width rectangle (all points collinear) from dividing by
            // zero and reports it as not rectangular.
            bool rect = rectArea > 1e-9 && polyArea / rectArea > RectangularAreaRatio;

            return new SlabFootprint
            {
                Center = minRect.Value.center,
                DirLong = minRect.Value.dirLong,
                DirShort = minRect.Value.dirShort,
                Length = minRect.Value.length,
                Width = minRect.Value.width,
                ZBottom = zBottom,
                ZTop = zTop,
                BottomPolygon = polygon,
                IsRectangular = rect,
            };
        }

        /// <summary>
        /// 沿 <paramref name="dirV"/> 方向以不超过 <paramref name="gap"/> 的等间距布置切线（两端各内缩 <paramref name="margin"/>），
        /// 每条切线与底面多边形求交，交点按奇偶规则两两配对，区段两端再内缩 <paramref name="margin"/>；
        /// 长度不小于 0.3×gap 的区段以 (起点, 终点) 返回，Z 取 <paramref name="z"/>。
        /// </summary>
        public List<(XYZ, XYZ)> BuildSlicePairs(XYZ dirU, XYZ dirV, double gap, double margin, double z)
        {
            var segments = new List<(XYZ, XYZ)>();
            // A gap near zero would make the line count explode, and fewer than three vertices
            // enclose nothing, so both return an empty list.
            if (gap < 1e-6 || BottomPolygon.Count < 3) return segments;

            int polyCount = BottomPolygon.Count;
            double[] polyUs = new double[polyCount];
            double[] polyVs = new double[polyCount];
            double vMin = double.MaxValue;
            double vMax = double.MinValue;
            for (int i = 0; i < polyCount; i++)
            {
                XYZ v = BottomPolygon[i];
                // Vertices are projected into local (u, v) about Center using only X and Y;
                // OffsetPoint maps back with the same vectors, so dirU and dirV must be unit and
                // perpendicular for distances and positions to hold.
                polyUs[i] = (v.X - Center.X) * dirU.X + (v.Y - Center.Y) * dirU.Y;
                polyVs[i] = (v.X - Center.X) * dirV.X + (v.Y - Center.Y) * dirV.Y;
                if (polyVs[i] < vMin) vMin = polyVs[i];
                if (polyVs[i] > vMax) vMax = polyVs[i];
            }

            // 切线范围：两端各内缩 margin
            double uStart = vMin + margin;
            // Lines run at constant v across the v-extent shrunk by margin at both ends; if the
            // margins overlap by more than 1e-9, no line fits.
            double uEnd = vMax - margin;
            double length = uEnd - uStart;
            if (length < -1e-9) return segments;

            // Picks the fewest intervals whose spacing does not exceed gap, then spreads them
            // evenly: a range of 10 with gap 3 gives ceil(3.33) = 4 intervals, step 2.5, and five
            // lines including both ends. The -1e-9 keeps an exact ratio such as 10/2.5 from
            // rounding up to 5. A range within 1e-9 of zero gives a single line at uStart.
            int lineCount = length <= 1e-9
                                ? 0
                                : Math.Max(1, (int)Math.Ceiling(length / gap - 1e-9));
            double step = lineCount == 0 ? 0 : length / lineCount;

            for (int lineIndex = 0; lineIndex <= lineCount; lineIndex++)
            {
                double vLine = uStart + lineIndex * step;

                var hits = new List<double>();
                for (int i = 0; i < polyCount; i++)
                {
                    double vA = polyVs[i];
                    double vB = polyVs[(i + 1) % polyCount];
                    // The half-open test (one end <= vLine, the other above it) counts a line
                    // through a vertex once and skips edges lying along the line, which also keeps
                    // vB - vA non-zero below.
                    if (!((vA <= vLine && vB > vLine) || (vB <= vLine && vA > vLine))) continue;
                    double t = (vLine - vA) / (vB - vA);
                    hits.Add(polyUs[i] + t * (polyUs[(i + 1) % polyCount] - polyUs[i]));
                }
                if (hits.Count < 2) continue;

                // Sorted crossings alternate between entering and leaving the polygon, so pairs
                // (0,1), (2,3) and so on are the inside spans; an unpaired last crossing is
                // dropped.
                hits.Sort();
                for (int k = 0; k + 1 < hits.Count; k += 2)
                {
                    double uLeft = hits[k] + margin;
                    double uRight = hits[k + 1] - margin;
                    // Each span is shortened by margin at both ends and kept only if at least 0.3
                    // × gap remains; for example, gap 2 needs 0.6.
                    if (uRight - uLeft < gap * 0.3) continue;

                    segments.Add((
                        OffsetPoint(uLeft, vLine, z, dirU, dirV),
                        OffsetPoint(uRight, vLine, z, dirU, dirV)
                    ));
                }
            }

            return segments;
        }

        /// <summary>局部 UV → 世界 XYZ（以 Center 为原点，沿 dirU、dirV 平移）。</summary>
        private XYZ OffsetPoint(double u, double v, double z, XYZ dirU, XYZ dirV)
        {
            // Inverse of the projection in BuildSlicePairs: Center plus u along dirU plus v along
            // dirV, with Z taken from the caller rather than from Center.
            return new XYZ(
                Center.X + dirU.X * u + dirV.X * v,
                Center.Y + dirU.Y * u + dirV.Y * v,
                z);
        }

        // ─────────── 内部工具 ───────────

        /// <summary>轮廓面积与最小外接矩形面积之比的阈值；大于它才视为标准矩形。</summary>
        private const double RectangularAreaRatio = 0.92;

        private static List<XYZ> TryExtractWorstLowestFaceOuterLoop(Element element, out double outLowestZ)
        {
            // Stays double.MaxValue when no loop is found, which FromElement treats as the
            // not-found signal.
            outLowestZ = double.MaxValue;

            var options = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine,
            };
            GeometryElement geo = element.get_Geometry(options);
            if (geo == null) return new List<XYZ>();

            var solids = new List<Solid>();
            CollectSolids(geo, solids);

            // Largest solids are tried first and the first one yielding a usable loop wins, so the
            // result is the lowest downward face of that solid, not of the whole element.
            foreach (Solid solid in solids.OrderByDescending(s => s.Volume))
            {
                PlanarFace lowestDownwardFace = null;
                double lowestZ = double.MaxValue;
                foreach (Face face in solid.Faces)
                {
                    if (!(face is PlanarFace pf)) continue;
                    // Keeps faces whose normal Z is below -0.3, which admits sloped as well as
                    // horizontal undersides; each face's height is read from its origin.
                    if (pf.FaceNormal.Z >= -0.3) continue;
                    double minZ = pf.Origin.Z;
                    if (minZ < lowestZ)
                    {
                        lowestZ = minZ;
                        lowestDownwardFace = pf;
                    }
                }

                if (lowestDownwardFace == null) continue;

                IList<CurveLoop> loops = lowestDownwardFace.GetEdgesAsCurveLoops();
                if (loops.Count == 0) continue;

                // 有多个环时，取 XY 包围范围面积最大的环作为外轮廓。
                CurveLoop loop = loops[0];
                // The outer boundary is taken as the loop with the largest XY box built from curve
                // start points; openings sit inside it and so have smaller boxes.
                if (loops.Count > 1)
                {
                    double bestArea = -1;
                    foreach (CurveLoop candidate in loops)
                    {
                        double minU2 = double.MaxValue, maxU2 = double.MinValue;
                        double minV2 = double.MaxValue, maxV2 = double.MinValue;
                        foreach (Curve c in candidate)
                        {
                            XYZ ep = c.GetEndPoint(0);
                            minU2 = Math.Min(minU2, ep.X); maxU2 = Math.Max(maxU2, ep.X);
                            minV2 = Math.Min(minV2, ep.Y); maxV2 = Math.Max(maxV2, ep.Y);
                        }
                        double area = (maxU2 - minU2) * (maxV2 - minV2);
                        if (area > bestArea) { bestArea = area; loop = candidate; }
                    }
                }

                // 收集外轮廓环所有边端点（曲线按细分折线）
                var raw = new List<XYZ>();
                foreach (Curve c in loop)
                {
                    if (c is Line l)
                    {
                        // Only start points are added because in a closed loop each curve ends
                        // where the next begins; tessellated curves likewise drop their last
                        // point.
                        raw.Add(l.GetEndPoint(0));
                        continue;
                    }

                    IList<XYZ> ptsOfCurve = c.Tessellate();
                    for (int i = 0; i < ptsOfCurve.Count - 1; i++)
                        raw.Add(ptsOfCurve[i]);
                }
                // Fewer than three points enclose no area, so the next solid is tried.
                if (raw.Count < 3) continue;

                outLowestZ = lowestZ;
                // Every point is set to the face's height so the polygon lies in one horizontal
                // plane.
                return raw.Select(p => new XYZ(p.X, p.Y, lowestZ)).ToList();
            }

            return new List<XYZ>();
        }

        private static void CollectSolids(GeometryElement geo, List<Solid> output)
        {
            foreach (GeometryObject obj in geo)
            {
                switch (obj)
                {
                    // Near-zero-volume solids are skipped, and nested GeometryInstance content is
                    // walked recursively through its instance geometry.
                    case Solid s when s.Volume > 1e-9:
                        output.Add(s);
                        break;

                    case GeometryInstance inst:
                        CollectSolids(inst.GetInstanceGeometry(), output);
                        break;
                }
            }
        }

        /// <summary>
        /// 给定 XY 平面点集，先求凸包，再以凸包每条边作为候选方向找面积最小的外接矩形。
        /// 返回单位向量 dirLong / dirShort / 长 / 宽 / 形心（XY 全局，Z = bottomZ）。
        /// </summary>
        private static (XYZ dirLong, XYZ dirShort, double length, double width, XYZ center)? ComputeMinRectangle(
            List<XYZ> hull, double bottomZ)
        {
            // Only hull corners can touch the enclosing rectangle, so the search runs on the hull
            // instead of every outline point.
            List<XYZ> distinct = ComputeConvexHull(hull);
            if (distinct.Count < 2) return null;

            double minArea = double.MaxValue;
            XYZ bestDirLong = XYZ.BasisX;
            double bestLength = 0, bestWidth = 0;
            XYZ bestCenter = XYZ.Zero;

            int n = distinct.Count;
            // Each hull edge is tried as one side of the rectangle. Example: hull
            // (0,0),(4,0),(4,2),(0,2) with edge (0,0)→(4,0) gives u=(1,0), v=(0,1), extents 4 by
            // 2, area 8 and centre (2,1).
            for (int i = 0; i < n; i++)
            {
                XYZ a = distinct[i];
                XYZ b = distinct[(i + 1) % n];
                double edgeX = b.X - a.X;
                double edgeY = b.Y - a.Y;
                double edgeLen = Math.Sqrt(edgeX * edgeX + edgeY * edgeY);
                if (edgeLen < 1e-9) continue;

                double uX = edgeX / edgeLen;
                double uY = edgeY / edgeLen;
                // v is u turned 90° counter-clockwise, giving an orthonormal frame for the
                // projections below.
                double vX = -uY;
                double vY = uX;

                double minU = double.MaxValue, maxU = double.MinValue;
                double minV = double.MaxValue, maxV = double.MinValue;
                foreach (XYZ p in distinct)
                {
                    double pu = p.X * uX + p.Y * uY;
                    double pv = p.X * vX + p.Y * vY;
                    if (pu < minU) minU = pu;
                    if (pu > maxU) maxU = pu;
                    if (pv < minV) minV = pv;
                    if (pv > maxV) maxV = pv;
                }

                double lx = maxU - minU;
                double ly = maxV - minV;
                double area = lx * ly;
                // The strict comparison keeps the first edge among equal areas.
                if (area >= minArea) continue;

                minArea = area;
                double cu = (minU + maxU) / 2.0;
                double cv = (minV + maxV) / 2.0;
                // The centre found in (u, v) is turned back into world XY through the orthonormal
                // frame.
                bestCenter = new XYZ(uX * cu + vX * cv, uY * cu + vY * cv, bottomZ);

                // The longer extent decides which axis is reported as long, so Length is always at
                // least Width.
                if (lx >= ly)
                {
                    bestDirLong = new XYZ(uX, uY, 0);
                    bestLength = lx;
                    bestWidth = ly;
                }
                else
                {
                    bestDirLong = new XYZ(vX, vY, 0);
                    bestLength = ly;
                    bestWidth = lx;
                }
            }

            if (minArea == double.MaxValue) return null;

            XYZ dirLong = bestDirLong.Normalize();
            // dirShort is dirLong turned 90° counter-clockwise, so the pair forms a right-handed
            // XY frame.
            XYZ dirShort = new XYZ(-dirLong.Y, dirLong.X, 0);
            return (dirLong, dirShort, bestLength, bestWidth, bestCenter);
        }

        /// <summary>XY 去重（坐标保留 6 位小数，Z 置 0），并按 X、Y 升序排序。</summary>
        private static List<XYZ> DeduplicateXY(List<XYZ> pts)
        {
            // Rounding before grouping merges points that differ below 1e-6; the X-then-Y order is
            // what the monotone chain in ComputeConvexHull requires.
            return pts
                .Select(p => new XYZ(Math.Round(p.X, 6), Math.Round(p.Y, 6), 0))
                .GroupBy(p => (p.X, p.Y))
                .Select(g => g.First())
                .OrderBy(p => p.X)
                .ThenBy(p => p.Y)
                .ToList();
        }

        /// <summary>Andrew 凸包（2D 叉积走向）；返回逆时针顶点，首尾不闭合。</summary>
        private static List<XYZ> ComputeConvexHull(List<XYZ> input)
        {
            // With fewer than three distinct points the sorted points are returned as they are.
            List<XYZ> sorted = DeduplicateXY(input);
            if (sorted.Count < 3) return sorted;

            var hull = new List<XYZ>();
            // Lower chain: points are popped while the turn to p is not strictly left, so
            // collinear points are dropped and only corners remain.
            foreach (XYZ p in sorted)
            {
                while (hull.Count >= 2 && Cross2D(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }

            // The upper chain is built the same way, walking back from the largest X.
            var upper = new List<XYZ>();
            for (int i = sorted.Count - 1; i >= 0; i--)
            {
                XYZ p = sorted[i];
                while (upper.Count >= 2 && Cross2D(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 0) upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }

            // The last point of each chain is the first point of the other, so one copy of each is
            // removed before joining.
            hull.RemoveAt(hull.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            hull.AddRange(upper);
            return hull;
        }

        /// <summary>多边形带符号面积（鞋带公式）。</summary>
        private static double ComputeSignedArea(List<XYZ> poly)
        {
            double sum = 0;
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                XYZ a = poly[i];
                XYZ b = poly[(i + 1) % n];
                // Shoelace term; the modulo closes the open list back to its first vertex, and the
                // sum is positive for counter-clockwise order.
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum / 2.0;
        }

        internal static double Cross2D(XYZ o, XYZ a, XYZ b)
        {
            // Z component of (a−o)×(b−o): positive when o→a→b turns left, zero when the three
            // points are collinear.
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
    }
}

/*
 * Geometry for ceiling layouts on floor outlines given as PuntoXY lists. Outlines are first put in
 * counterclockwise order and simplified, then offset inward by a margin, tested and clipped. The
 * offset outline feeds the largest axis-aligned rectangle search, which keeps whichever of two
 * strategies finds the larger area. Other helpers build strip quads, circles and evenly spaced
 * perimeter points, total material quantities for a CieloResultado, and mirror rooms and results
 * across the line y = x.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.CieloPlafon;

namespace Finishes
{
    public static class PolygonGeometry
    {
        /// <summary>
        /// Shared tolerance for zero lengths, parallel lines and zero areas; callers' coordinates
        /// are assumed to be of a scale where 1e-9 is negligible.
        /// </summary>
        const double Eps = 1e-9;

        public static List<PuntoXY> EnsureCounterClockwise(IReadOnlyList<PuntoXY> points)
        {
            var result = new List<PuntoXY>(points);
            // Reverses when Lazo.AreaConSigno is negative, so every later step can rely on the
            // interior lying to the left of each edge.
            if (Lazo.AreaConSigno(result) < 0) result.Reverse();
            return result;
        }

        /// <summary>
        /// Shifts every edge by distance along its left normal, which is inward for
        /// counterclockwise order, and rejoins neighbouring shifted edges at their intersections.
        /// Returns null whenever the result would be degenerate, self-crossing or, for positive
        /// distance, poke outside the original.
        /// </summary>
        public static List<PuntoXY> OffsetPolygon(IReadOnlyList<PuntoXY> points, double distance)
        {
            var poly = SimplifyPolygon(EnsureCounterClockwise(points), 0.0001);
            int n = poly.Count;
            if (n < 3) return null;
            // A zero offset returns the simplified, reoriented copy rather than running the
            // intersection step.
            if (Math.Abs(distance) < Eps) return poly;

            var starts = new PuntoXY[n];
            var directions = new PuntoXY[n];
            for (int i = 0; i < n; i++)
            {
                var p0 = poly[i]; var p1 = poly[(i + 1) % n];
                double dx = p1.X - p0.X, dy = p1.Y - p0.Y, l = Math.Sqrt(dx * dx + dy * dy);
                if (l < Eps) return null;
                dx /= l; dy /= l;
                directions[i] = new PuntoXY(dx, dy);
                // (-dy, dx) is the unit left normal, so each start point is the edge's first
                // vertex pushed distance units to the left.
                starts[i] = new PuntoXY(p0.X - dy * distance, p0.Y + dx * distance);
            }

            var result = new List<PuntoXY>(n);
            for (int i = 0; i < n; i++)
            {
                int prev = (i + n - 1) % n, cur = i;
                // Parallel neighbours have no intersection; the current shifted start point is
                // used as the corner instead.
                if (!LineIntersection(starts[prev], directions[prev], starts[cur], directions[cur], out PuntoXY v)) v = starts[cur];
                result.Add(v);
            }
            // Each new edge must still run forward along its original direction; a reversed or
            // vanished edge means the offset was larger than that part of the outline could
            // absorb, for example a 1 m wide corridor offset by 0.6 m.
            for (int i = 0; i < n; i++)
            {
                var p0 = result[i]; var p1 = result[(i + 1) % n];
                double li = (p1.X - p0.X) * directions[i].X + (p1.Y - p0.Y) * directions[i].Y;
                if (li <= 1e-6) return null;
            }
            if (Lazo.AreaConSigno(result) <= Eps) return null;
            if (!IsSimplePolygon(result)) return null;
            if (distance > 0)
            {
                foreach (var v in result)
                    if (!ContainsPoint(poly, v)) return null;
            }
            return result;
        }

        /// <summary>
        /// Solves p + u·t = q + v·s with 2D cross products and returns the point on the first line.
        /// Example: p=(0,0), u=(1,0), q=(2,-1), v=(0,1) gives det=1, t=2, r=(2,0).
        /// </summary>
        static bool LineIntersection(PuntoXY p, PuntoXY u, PuntoXY q, PuntoXY v, out PuntoXY r)
        {
            double det = u.X * v.Y - u.Y * v.X;
            r = default;
            if (Math.Abs(det) < Eps) return false;
            double t = ((q.X - p.X) * v.Y - (q.Y - p.Y) * v.X) / det;
            r = new PuntoXY(p.X + u.X * t, p.Y + u.Y * t);
            return true;
        }

        /// <summary>
        /// Drops consecutive points closer than tolerance, trailing points that repeat the first,
        /// and vertices that lie straight between their neighbours. Never reduces below three
        /// points.
        /// </summary>
        public static List<PuntoXY> SimplifyPolygon(IReadOnlyList<PuntoXY> points, double tolerance)
        {
            var result = new List<PuntoXY>(points.Count);
            foreach (var p in points)
            {
                if (result.Count > 0 && Distance(result[result.Count - 1], p) < tolerance) continue;
                result.Add(p);
            }
            while (result.Count > 2 && Distance(result[0], result[result.Count - 1]) < tolerance) result.RemoveAt(result.Count - 1);

            int i = 0;
            while (result.Count > 3 && i < result.Count)
            {
                var p = result[(i + result.Count - 1) % result.Count];
                var q = result[i];
                var r = result[(i + 1) % result.Count];
                double cross = (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
                double den = Distance(p, q) * Distance(q, r);
                // The cross product divided by both edge lengths is the sine of the turn angle;
                // the dot product test keeps back-tracking spikes, which are also collinear but
                // reverse direction.
                if (den > 0 && Math.Abs(cross) / den < 1e-7 &&
                    (q.X - p.X) * (r.X - q.X) + (q.Y - p.Y) * (r.Y - q.Y) > 0)
                    result.RemoveAt(i);
                else i++;
            }
            return result;
        }

        public static double Distance(PuntoXY first, PuntoXY second) =>
            Math.Sqrt((first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y));

        /// <summary>
        /// Even-odd ray cast towards +X; works for either winding. Points exactly on an edge may
        /// report either result.
        /// </summary>
        public static bool ContainsPoint(IReadOnlyList<PuntoXY> polygon, PuntoXY p)
        {
            bool hit = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var pi = polygon[i]; var pj = polygon[j];
                // The straddle test runs first, so horizontal edges never reach the division.
                if (((pi.Y > p.Y) != (pj.Y > p.Y)) &&
                    p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X) hit = !hit;
            }
            return hit;
        }

        /// <summary>
        /// Minimum distance to any edge, projecting p onto each segment with t clamped to [0,1]; a
        /// zero-length edge uses its first vertex. An empty polygon returns double.MaxValue.
        /// </summary>
        public static double DistanceToBoundary(IReadOnlyList<PuntoXY> polygon, PuntoXY p)
        {
            double d = double.MaxValue;
            for (int i = 0; i < polygon.Count; i++)
            {
                var p0 = polygon[i]; var p1 = polygon[(i + 1) % polygon.Count];
                double dx = p1.X - p0.X, dy = p1.Y - p0.Y, l = dx * dx + dy * dy;
                double t = l < Eps ? 0 : Math.Max(0, Math.Min(1,((p.X - p0.X) * dx + (p.Y - p0.Y) * dy) / l));
                double dd = Distance(p, new PuntoXY(p0.X + dx * t, p0.Y + dy * t));
                if (dd < d) d = dd;
            }
            return d;
        }

        /// <summary>
        /// Compares every pair of non-adjacent edges; the first and last edges share vertex 0 and
        /// are skipped. Only proper crossings count, so touching or collinear contact still passes.
        /// </summary>
        public static bool IsSimplePolygon(IReadOnlyList<PuntoXY> polygon)
        {
            int n = polygon.Count;
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                {
                    if (i == 0 && j == n - 1) continue;
                    if (SegmentsIntersect(polygon[i], polygon[(i + 1) % n], polygon[j], polygon[(j + 1) % n])) return false;
                }
            return true;
        }

        static bool SegmentsIntersect(PuntoXY p0, PuntoXY p1, PuntoXY p2, PuntoXY p3)
        {
            double d1 = Orientation(p2, p3, p0), d2 = Orientation(p2, p3, p1);
            double d3 = Orientation(p0, p1, p2), d4 = Orientation(p0, p1, p3);
            // Both segments must strictly straddle each other's line; an orientation within 1e-12
            // of zero counts as touching, not crossing.
            return ((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12)) &&
                   ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12));
        }
        static double Orientation(PuntoXY origin, PuntoXY b, PuntoXY c) =>
            (b.X - origin.X) * (c.Y - origin.Y) - (b.Y - origin.Y) * (c.X - origin.X);

        /// <summary>
        /// Offsets the outline by margin, then tries a centred rectangle scaled down from the
        /// bounding box and a grid search over vertex coordinates. Returns null if the offset fails
        /// or neither search finds a fitting rectangle.
        /// </summary>
        public static Rect2D? FindLargestRectangle(IReadOnlyList<PuntoXY> points, double margin)
        {
            var poly = margin > Eps ? OffsetPolygon(points, margin) : EnsureCounterClockwise(points);
            if (poly == null) return null;

            double minX = poly.Min(p => p.X), maxX = poly.Max(p => p.X);
            double minY = poly.Min(p => p.Y), maxY = poly.Max(p => p.Y);
            
            var ct = new PuntoXY((minX + maxX) / 2, (minY + maxY) / 2);
            // A bounding-box centre outside the outline (an L-shape, say) is replaced by the area
            // centroid; if that is outside too, the shrinking loop never runs.
            if (!ContainsPoint(poly, ct)) ct = Centroid(poly);

            // Half-extents reach the farthest box side from the centre. Box 0..10 by 0..6 with
            // centre (5,3) gives fx=5, fy=3, and k=0 tries the whole box after clamping.
            double fx = Math.Max(ct.X - minX, maxX - ct.X);
            double fy = Math.Max(ct.Y - minY, maxY - ct.Y);

            Rect2D? best = null;
            for (int k = 0; k <= 80 && ContainsPoint(poly, ct); k++)
            {
                // Each step shrinks by 1.25%; the first rectangle that fits is the largest of this
                // family, and f=0.025 is the smallest tried.
                double f = 1.0 - k * 0.0125;
                if (f <= 0.02) break;
                var r = ClampRect(new Rect2D(ct.X - fx * f, ct.Y - fy * f, ct.X + fx * f, ct.Y + fy * f), minX, minY, maxX, maxY);
                if (RectangleFitsInPolygon(r, poly)) { best = r; break; }
            }

            var rc = LargestRectangleFromVertices(poly);
            // The grid result must beat the centred one by more than 2% to replace it.
            if (rc != null && (best == null || RectArea(rc.Value) > RectArea(best.Value) * 1.02)) best = rc;
            return best;
        }

        static double RectArea(Rect2D r) => r.Ancho * r.Largo;

        /// <summary>
        /// Tests axis-aligned rectangles whose sides lie on candidate vertex coordinates, widest
        /// first. Since widths only shrink as jx falls, once even the full y span cannot beat
        /// bestArea no narrower pair can, so the inner loop breaks.
        /// </summary>
        static Rect2D? LargestRectangleFromVertices(IReadOnlyList<PuntoXY> polygon)
        {
            var xs = CandidateCoordinates(polygon.Select(p => p.X));
            var ys = CandidateCoordinates(polygon.Select(p => p.Y));
            Rect2D? best = null;
            double bestArea = 0;
            for (int ix = 0; ix < xs.Count; ix++)
                for (int jx = xs.Count - 1; jx > ix; jx--)
                {
                    double w = xs[jx] - xs[ix];
                    if (w * (ys[ys.Count - 1] - ys[0]) <= bestArea) break;
                    for (int iy = 0; iy < ys.Count; iy++)
                        for (int jy = ys.Count - 1; jy > iy; jy--)
                        {
                            double ar = w * (ys[jy] - ys[iy]);
                            // Heights also shrink as jy falls, so the first fit for a given iy is
                            // its best and later ones are skipped.
                            if (ar <= bestArea) break;
                            var r = new Rect2D(xs[ix], ys[iy], xs[jx], ys[jy]);
                            if (!RectangleFitsInPolygon(r, polygon)) continue;
                            best = r; bestArea = ar; break;
                        }
                }
            return best;
        }

        /// <summary>
        /// Sorted values merged within 1e-6; more than 24 are thinned to 24 evenly spread ones that
        /// keep the first and last. With 47 values, indices 0, 2, 4 … 46 are chosen, bounding the
        /// search at 24⁴ rectangle tests.
        /// </summary>
        static List<double> CandidateCoordinates(IEnumerable<double> values)
        {
            var s = values.OrderBy(x => x).ToList();
            var unique = new List<double>();
            foreach (var v in s)
                if (unique.Count == 0 || v - unique[unique.Count - 1] > 1e-6) unique.Add(v);
            if (unique.Count <= 24) return unique;
            var r = new List<double>(24);
            for (int i = 0; i < 24; i++) r.Add(unique[(int)Math.Round((double)i * (unique.Count - 1) / 23)]);
            return r.Distinct().ToList();
        }

        static Rect2D ClampRect(Rect2D r, double minX, double minY, double maxX, double maxY) =>
            new Rect2D(Math.Max(r.X0, minX), Math.Max(r.Y0, minY), Math.Min(r.X1, maxX), Math.Min(r.Y1, maxY));

        /// <summary>
        /// The rectangle is shrunk by 1e-6 so sides lying on polygon edges are not counted as
        /// outside or crossing. It fits when all corners are inside, no polygon vertex lies
        /// strictly inside it and no edge properly crosses a side.
        /// </summary>
        public static bool RectangleFitsInPolygon(Rect2D rect, IReadOnlyList<PuntoXY> polygon)
        {
            var r = new Rect2D(rect.X0 + 1e-6, rect.Y0 + 1e-6, rect.X1 - 1e-6, rect.Y1 - 1e-6);
            foreach (var corner in r.ToCorners())
                if (!ContainsPoint(polygon, corner)) return false;
            foreach (var v in polygon)
                if (v.X > r.X0 && v.X < r.X1 && v.Y > r.Y0 && v.Y < r.Y1) return false;
            var rc = r.ToCorners();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < polygon.Count; j++)
                    if (SegmentsIntersect(rc[i], rc[(i + 1) % 4], polygon[j], polygon[(j + 1) % polygon.Count])) return false;
            return true;
        }

        /// <summary>
        /// Shoelace centroid. Square (0,0),(2,0),(2,2),(0,2) gives sa=8, cx=24, then sa=4 and
        /// x=24/24=1, so (1,1). A zero-area outline falls back to the vertex average.
        /// </summary>
        public static PuntoXY Centroid(IReadOnlyList<PuntoXY> polygon)
        {
            double sa = 0, cx = 0, cy = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                var p = polygon[i]; var q = polygon[(i + 1) % polygon.Count];
                double cross = p.X * q.Y - q.X * p.Y;
                sa += cross;
                cx += (p.X + q.X) * cross;
                cy += (p.Y + q.Y) * cross;
            }
            if (Math.Abs(sa) < Eps) return new PuntoXY(polygon.Average(p => p.X), polygon.Average(p => p.Y));
            sa *= 0.5;
            return new PuntoXY(cx / (6 * sa), cy / (6 * sa));
        }

        public static List<PuntoXY> ClipPolygonByLine(IReadOnlyList<PuntoXY> polygon, PuntoXY punto, PuntoXY direccion)
        {
            // Conserva la parte del polígono a la izquierda de la recta
            double nx = -direccion.Y, ny = direccion.X;
            // One Sutherland–Hodgman pass: direccion need not be unit length, since only the signs
            // and the ratio of dp and dq are used. Points on the line are kept, and an outline
            // wholly to the right yields an empty list.
            var r = new List<PuntoXY>(polygon.Count + 2);
            for (int i = 0; i < polygon.Count; i++)
            {
                var p = polygon[i]; var q = polygon[(i + 1) % polygon.Count];
                double dp = (p.X - punto.X) * nx + (p.Y - punto.Y) * ny;
                double dq = (q.X - punto.X) * nx + (q.Y - punto.Y) * ny;
                if (dp >= 0) r.Add(p);
                if ((dp >= 0) != (dq >= 0))
                {
                    // dp and dq have opposite signs here, so t lies in (0,1] and the crossing
                    // point is on edge p→q.
                    double t = dp / (dp - dq);
                    r.Add(new PuntoXY(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t));
                }
            }
            // Simplifying removes the duplicate produced when a vertex lies exactly on the line.
            return SimplifyPolygon(r, 1e-4);
        }

        /// <summary>
        /// Liang–Barsky clip; p and q hold the left, right, bottom and top tests. Example:
        /// rectangle 0..10 by 0..10 and segment (-5,5)→(5,5) give t0=0.5, t1=1, so start becomes
        /// (0,5). When it returns false early, start and end are left unchanged.
        /// </summary>
        public static bool ClipSegmentToRectangle(Rect2D r, ref PuntoXY start, ref PuntoXY end)
        {
            double t0 = 0, t1 = 1;
            double dx = end.X - start.X, dy = end.Y - start.Y;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { start.X - r.X0, r.X1 - start.X, start.Y - r.Y0, r.Y1 - start.Y };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to a side is rejected only if it lies outside that side.
                if (Math.Abs(p[i]) < Eps) { if (q[i] < 0) return false; continue; }
                double t = q[i] / p[i];
                if (p[i] < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
                else { if (t < t0) return false; if (t < t1) t1 = t; }
            }
            var na = new PuntoXY(start.X + dx * t0, start.Y + dy * t0);
            var nb = new PuntoXY(start.X + dx * t1, start.Y + dy * t1);
            start = na; end = nb;
            return t1 - t0 > Eps;
        }

        /// <summary>
        /// Rectangle of the given width centred on the segment, listed right side start to end,
        /// then left side back, which is counterclockwise. Zero length gives an empty list.
        /// </summary>
        public static List<PuntoXY> ThickSegmentQuad(PuntoXY start, PuntoXY end, double width)
        {
            double dx = end.X - start.X, dy = end.Y - start.Y, l = Math.Sqrt(dx * dx + dy * dy);
            if (l < Eps) return new List<PuntoXY>();
            double nx = -dy / l * width / 2, ny = dx / l * width / 2;
            return new List<PuntoXY>
            {
                new PuntoXY(start.X - nx, start.Y - ny),
                new PuntoXY(end.X - nx, end.Y - ny),
                new PuntoXY(end.X + nx, end.Y + ny),
                new PuntoXY(start.X + nx, start.Y + ny)
            };
        }

        /// <summary>
        /// Rotates by angle in radians about center, counterclockwise for positive angles.
        /// </summary>
        public static List<PuntoXY> RotatePoints(IReadOnlyList<PuntoXY> points, PuntoXY center, double angle)
        {
            double cs = Math.Cos(angle), sn = Math.Sin(angle);
            return points.Select(p => new PuntoXY(
                center.X + (p.X - center.X) * cs - (p.Y - center.Y) * sn,
                center.Y + (p.X - center.X) * sn + (p.Y - center.Y) * cs)).ToList();
        }

        /// <summary>
        /// Places round(perimeter / spacing) points at equal arc-length steps around the closed
        /// outline, the first half a step from vertex 0. Unit square with spacing 0.7: perimeter 4,
        /// n=6, step 0.667, first point at 0.333 along the first edge. Spacing below 0.05 or zero
        /// perimeter gives no points.
        /// </summary>
        public static List<PuntoXY> ResamplePolygon(IReadOnlyList<PuntoXY> polygon, double spacing)
        {
            var r = new List<PuntoXY>();
            double total = 0;
            for (int i = 0; i < polygon.Count; i++) total += Distance(polygon[i], polygon[(i + 1) % polygon.Count]);
            if (total < Eps || spacing < 0.05) return r;

            int n = Math.Max(1, (int)Math.Round(total / spacing));
            double step = total / n, next = step / 2, acc = 0;
            for (int i = 0; i < polygon.Count && r.Count < n; i++)
            {
                var p0 = polygon[i]; var p1 = polygon[(i + 1) % polygon.Count];
                double l = Distance(p0, p1);
                // The Eps slack keeps rounding drift from losing the last point on an edge; the
                // count cap stops extra points.
                while (next <= acc + l + Eps && r.Count < n)
                {
                    double t = l < Eps ? 0 : (next - acc) / l;
                    r.Add(new PuntoXY(p0.X + (p1.X - p0.X) * t, p0.Y + (p1.Y - p0.Y) * t));
                    next += step;
                }
                acc += l;
            }
            return r;
        }

        /// <summary>
        /// Points start at angle 0 and go counterclockwise, without repeating the first one at the
        /// end.
        /// </summary>
        public static List<PuntoXY> CirclePoints(PuntoXY center, double radius, int segments = 64)
        {
            var r = new List<PuntoXY>(segments);
            for (int i = 0; i < segments; i++)
            {
                double ang = 2 * Math.PI * i / segments;
                r.Add(new PuntoXY(center.X + radius * Math.Cos(ang), center.Y + radius * Math.Sin(ang)));
            }
            return r;
        }

        /// <summary>
        /// Plancha and Acento count the underside plus the side band (perimeter × AltoM): underside
        /// 2 m², perimeter 6 m, height 0.1 m gives 2.6 m². Calado counts only the underside, Led
        /// and Madera add lengths, and other roles are not totalled.
        /// </summary>
        public static MetradoCielo ComputeMeasurements(CieloResultado r)
        {
            var mt = new MetradoCielo { Spots = r.Spots.Count, Piezas = r.Piezas.Count };
            foreach (var p in r.Piezas)
            {
                double area = p.AreaInferior + p.PerimetroTotal * p.AltoM;
                switch (p.Rol)
                {
                    case RolPieza.Plancha: mt.DrywallM2 += area; break;
                    case RolPieza.Acento: mt.AcentoM2 += area; break;
                    case RolPieza.Calado: mt.CaladoM2 += p.AreaInferior; break;
                    case RolPieza.Led: mt.LedM += p.LongitudM; break;
                    case RolPieza.Madera: mt.MaderaM += p.LongitudM; break;
                }
            }
            return mt;
        }

        /// <summary>
        /// Swapping X and Y reflects across y = x, which flips winding, so the point order is
        /// reversed to restore the original orientation for the contour and every hole.
        /// </summary>
        public static Recinto ReverseRoomContour(Recinto room) =>
            new Recinto(room.Contorno
                    .Select(p => new PuntoXY(p.Y, p.X))
                    .Reverse()
                    .ToList(),
                room.Huecos.Select(h => (IReadOnlyList<PuntoXY>)h
                    .Select(p => new PuntoXY(p.Y, p.X))
                    .Reverse()
                    .ToList()).ToList());
        
        /// <summary>
        /// Mirrors every piece, circle and spot across y = x like ReverseRoomContour; circles only
        /// need their centre swapped, and polygons are reversed to keep their winding.
        /// </summary>
        public static CieloResultado MirrorCeilingResult(CieloResultado source)
        {
            var r = new CieloResultado { ProfundidadMaxM = source.ProfundidadMaxM };
            foreach (var p in source.Piezas)
            {
                var ls = p.Lazos.Select(l => l.EsCirculo
                    ? Lazo.Circulo(new PuntoXY(l.Centro.Y, l.Centro.X), l.Radio)
                    : Lazo.Poligono(l.Puntos
                        .Select(q => new PuntoXY(q.Y, q.X))
                        .Reverse()
                        .ToList())).ToArray();
                r.Piezas.Add(new PiezaCielo(p.Rol, p.ArribaM, p.AbajoM, ls)
                {
                    LongitudM = p.LongitudM,
                    EsHalo = p.EsHalo
                });
            }
            foreach (var s in source.Spots)
                r.Spots.Add(new SpotCielo(new PuntoXY(s.Centro.Y, s.Centro.X), s.DiametroM, s.DescuelgueM));
            return r;
        }
    }
}

/*
 * Shifts a footprint polygon sideways by a fixed distance and turns the result back into a
 * polygon. OffsetPolygon first cleans the vertices with CollectVertices, then moves each edge
 * along its right-hand normal and joins neighbours at a mitre point, with a straight chamfer, or
 * with an arc centred on the original vertex. BuildPolygon accepts only all-straight results, and
 * ComputeArea measures an outline including its arc bulges. An outline that collapses yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Addin.BrickPlacement
{
    // Contornos desplazados (sobreancho) de huellas poligonales en coordenadas del sitio.
    public static class OutlineBuilder
    {
        /// <summary>
        /// Tolerance in metres for merging near-equal vertices, dropping short edges and rejecting
        /// collapsed offset edges.
        /// </summary>
        private const double PuntoMinimo = 0.001;

        public static List<PathSegment> OffsetPolygon(Polygon2D polygon, double distance, bool chamferCorners = false)
        {
            var xs = new List<double>();
            var ys = new List<double>();
            OutlineBuilder.CollectVertices(polygon, xs, ys);
            int count;

            count = xs.Count;
            // Fewer than three distinct vertices cannot be offset.
            if (count < 3)
            {
                return null;
            }

            // A zero or negative distance returns the cleaned polygon as unshifted straight
            // segments.
            if (distance <= 1e-09)
            {
                var plain = new List<PathSegment>();
                for (int index = 0; index < count; index++)
                {
                    int next = (index + 1) % count;
                    plain.Add(new PathSegment(xs[index], ys[index], xs[next], ys[next]));
                }

                return plain;
            }

            // CollectVertices leaves no edge shorter than PuntoMinimo, so each length here is
            // non-zero.
            var dirX = new double[count];
            var dirY = new double[count];
            for (int index = 0; index < count; index++)
            {
                int next = (index + 1) % count;
                double dx = xs[next] - xs[index];
                double dy = ys[next] - ys[index];
                double length = Math.Sqrt((dx * dx) + (dy * dy));
                dirX[index] = dx / length;
                dirY[index] = dy / length;
            }

            var startX = new double[count];
            var startY = new double[count];
            var endX = new double[count];
            double[] endY = new double[count];
            bool[] arcCorner = new bool[count];
            var chamferCorner = new bool[count];
            for (int index = 0; index < count; index++)
            {
                int previous = (index - 1 + count) % count;
                double prevNormalX = dirY[previous];
                double prevNormalY = -dirX[previous];
                double normalX = dirY[index];
                double normalY = -dirX[index];
                // A positive cross product is a left turn, where shifting both edges to the right
                // opens a gap between them.
                double cross = (dirX[previous] * dirY[index]) - (dirY[previous] * dirX[index]);
                // 1 plus the dot product of the normals is 1 plus the cosine of the turn; above
                // 0.3 the turn is under about 134 degrees, so with chamfering on such corners, a
                // 90-degree one included, are mitred.
                bool gentle = chamferCorners && 1.0 + (prevNormalX * normalX) + (prevNormalY * normalY) > 0.3;
                // Open corners get separate end and start points, each at distance along its own
                // edge's normal, bridged later by a chamfer or by an arc about the original
                // vertex.
                if (cross > 1e-09 && !gentle)
                {
                    chamferCorner[index] = chamferCorners;
                    arcCorner[index] = true;
                    endX[previous] = xs[index] + (prevNormalX * distance);
                    endY[previous] = ys[index] + (prevNormalY * distance);
                    startX[index] = xs[index] + (normalX * distance);
                    startY[index] = ys[index] + (normalY * distance);
                }
                else
                {
                    // Mitre point: the normals summed and scaled by distance / (1 + cos). A
                    // 90-degree corner with distance 0.3 moves 0.3 along each normal, about 0.42 m
                    // from the vertex.
                    var denominator = 1.0 + (prevNormalX * normalX) + (prevNormalY * normalY);
                    if (denominator < 1e-09)
                    {
                        return null;
                    }

                    var scale = distance / denominator;
                    var cornerX = xs[index] + ((prevNormalX + normalX) * scale);
                    var cornerY = ys[index] + ((prevNormalY + normalY) * scale);
                    endX[previous] = cornerX;
                    startX[index] = cornerX;
                    endY[previous] = cornerY;
                    startY[index] = cornerY;
                }
            }

            var segments = new List<PathSegment>();
            for (int index = 0; index < count; index++)
            {
                double spanX = endX[index] - startX[index];
                double spanY = endY[index] - startY[index];
                // Each shifted edge must still run forward along its original direction by at
                // least PuntoMinimo; an edge that shrank away or reversed, as at tight right
                // turns, makes the whole offset null.
                if ((spanX * dirX[index]) + (spanY * dirY[index]) < PuntoMinimo)
                {
                    return null;
                }

                segments.Add(new PathSegment(startX[index], startY[index], endX[index], endY[index]));
                int next = (index + 1) % count;
                // The bridge for the next corner follows this edge, so segments stay in outline
                // order; the chamfer is tested first because both flags are set together.
                if (chamferCorner[next])
                {
                    segments.Add(new PathSegment(endX[index], endY[index], startX[next], startY[next]));
                }
                else if (arcCorner[next])
                {
                    segments.Add(new PathSegment(endX[index], endY[index], startX[next], startY[next], xs[next], ys[next]));
                }
            }

            return segments;
        }

        /// <summary>
        /// Keeps each segment's start point, which in a closed chain equals the previous end, so a
        /// chamfer adds its own vertex. Returns null for a null list, fewer than three segments,
        /// any arc, or an invalid Polygon2D.
        /// </summary>
        public static Polygon2D BuildPolygon(IReadOnlyList<PathSegment> segments)
        {
            if (segments == null || segments.Count < 3)
            {
                return null;
            }

            var xs = new List<double>();
            var ys = new List<double>();
            foreach (PathSegment segment in segments)
            {
                if (segment.EsArco)
                {
                    return null; // contorno curvo del proyecto: sin polígono equivalente asociable
                }

                xs.Add(segment.X0);
                ys.Add(segment.Y0);
            }

            var polygon = new Polygon2D(xs, ys);
            return polygon.Valido ? polygon : null;
        }

        // Área orientada del contorno, sumando a cada arista de arco su segmento circular a partir del
        // centro guardado en la arista.
        public static double ComputeArea(IReadOnlyList<PathSegment> segments)
        {
            double area;

            area = 0.0;
            foreach (PathSegment segment in segments)
            {
                // Shoelace term of the chord; its sign follows the winding.
                area += ((segment.X0 * segment.Y1) - (segment.X1 * segment.Y0)) / 2.0;
                if (!segment.EsArco)
                {
                    continue;
                }

                double radius = Math.Sqrt(((segment.X0 - segment.Cx) * (segment.X0 - segment.Cx)) + ((segment.Y0 - segment.Cy) * (segment.Y0 - segment.Cy)));
                // Sweep runs counterclockwise from start to end and is brought into [0, 2π) below.
                double sweep = Math.Atan2(segment.Y1 - segment.Cy, segment.X1 - segment.Cx) - Math.Atan2(segment.Y0 - segment.Cy, segment.X0 - segment.Cx);
                while (sweep < 0.0)
                {
                    sweep += Math.PI * 2.0;
                }

                // Circular segment between chord and arc, r²(θ − sin θ)/2: a quarter arc of radius
                // 0.3 adds 0.09 × 0.571 / 2 ≈ 0.0257 m².
                area += (radius * radius * (sweep - Math.Sin(sweep))) / 2.0;
            }

            return area;
        }

        /// <summary>
        /// Fills xs and ys with a cleaned copy of the vertices: near-duplicate neighbours are
        /// skipped, trailing copies of the first vertex are removed, then vertices are removed one
        /// at a time, rescanning from the start after each removal, until none qualifies or fewer
        /// than three remain.
        /// </summary>
        private static void CollectVertices(Polygon2D polygon, List<double> xs, List<double> ys)
        {
            for (int index = 0; index < polygon.Cantidad; index++)
            {
                if ((xs.Count > 0) && (Math.Abs(polygon.GetVertexX(index) - xs[xs.Count - 1]) < PuntoMinimo) && (Math.Abs(polygon.GetVertexY(index) - ys[ys.Count - 1]) < PuntoMinimo))
                {
                    continue;
                }

                xs.Add(polygon.GetVertexX(index));
                ys.Add(polygon.GetVertexY(index));
            }

            while ((xs.Count > 1) && (Math.Abs(xs[0] - xs[xs.Count - 1]) < PuntoMinimo) && (Math.Abs(ys[0] - ys[ys.Count - 1]) < PuntoMinimo))
            {
                xs.RemoveAt(xs.Count - 1);
                ys.RemoveAt(ys.Count - 1);
            }

            var changed = true;
            while (changed && xs.Count >= 3)
            {
                changed = false;
                for (int index = 0; index < xs.Count && xs.Count >= 3; index++)
                {
                    int previous = (index - 1 + xs.Count) % xs.Count;
                    int next = (index + 1) % xs.Count;
                    var inX = xs[index] - xs[previous];
                    var inY = ys[index] - ys[previous];
                    var outX = xs[next] - xs[index];
                    var outY = ys[next] - ys[index];
                    var inLength = Math.Sqrt((inX * inX) + (inY * inY));
                    var outLength = Math.Sqrt((outX * outX) + (outY * outY));
                    // A vertex stays only when both neighbouring edges reach PuntoMinimo and the
                    // edges are not a straight continuation (sine of the angle under 1e-06 with a
                    // positive dot product); a 180-degree reversal is kept.
                    if (!((inLength < PuntoMinimo) || (outLength < PuntoMinimo)) && !((Math.Abs((inX * outY) - (inY * outX)) / (inLength * outLength) < 1e-06) && (inX * outX) + (inY * outY) > 0.0))
                    {
                        continue;
                    }

                    xs.RemoveAt(index);
                    ys.RemoveAt(index);
                    changed = true;
                    break;
                }
            }
        }
    }
}

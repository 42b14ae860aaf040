/*
 * Computes cut and fill between two triangulated surfaces, where each triangle is a plane z = a·x
 * + b·y + c. For each upper triangle, ComputeVolumes asks the lower mesh for triangles in its
 * bounding box. It clips the upper footprint against each one with three half-plane passes in
 * BarridoConvexo and passes the convex overlap to AcumularPortion. AcumularPortion splits that
 * polygon where the two planes cross and adds area and volume to Encima or Debajo of one
 * LayerSplit. ComputeRefinedVolumes skips clipping, because each refined lower triangle already
 * lies under a single upper triangle named by ParentOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;

namespace Addin.BrickPlacement
{
    public static class TriangleVolumeCalculator
    {
        /// <summary>
        /// soloEstos, when given, limits which lower triangle indices take part. tol snaps small
        /// height differences to zero. refinado also records each piece as a SurfacePiece.
        /// </summary>
        public static LayerSplit ComputeVolumes(TriangleMesh2 superior, TriangleMesh2 inferior, bool refinado = false, Func<int, bool> soloEstos = null, double tol = 1e-6)
        {
            var res = new LayerSplit();
            // These lists are allocated once and reused for every pair. bufX/bufY hold the polygon
            // being clipped, and bufZ/bufZi are only handed to BarridoConvexo as its scratch
            // candidate lists.
            var bufX = new System.Collections.Generic.List<double>(12);
            var bufY = new System.Collections.Generic.List<double>(12);
            var bufZ = new System.Collections.Generic.List<double>(12);
            var bufZi = new System.Collections.Generic.List<double>(12);
            for (int t = 0; t < superior.CantidadTriangulos; t++)
            {
                superior.GetTriangleVertices(t, out int a, out int b, out int c);
                Vertex3D pa = superior.VertexAt(a), pb = superior.VertexAt(b), pc = superior.VertexAt(c);
                // The bounding box is only a coarse filter: a candidate that does not really
                // overlap clips away to fewer than three points and is skipped.
                double bxmin = System.Math.Min(pa.X, System.Math.Min(pb.X, pc.X)), bxmax = System.Math.Max(pa.X, System.Math.Max(pb.X, pc.X));
                double bymin = System.Math.Min(pa.Y, System.Math.Min(pb.Y, pc.Y)), bymax = System.Math.Max(pa.Y, System.Math.Max(pb.Y, pc.Y));
                superior.GetPlane(t, out double a1, out double b1, out double c1);
                foreach (int s in inferior.TrianglesInRect(bxmin, bymin, bxmax, bymax))
                {
                    if (soloEstos != null && !soloEstos(s)) continue;
                    // The polygon is reset to the full upper triangle for every lower triangle,
                    // because BarridoConvexo overwrites bufX/bufY in place.
                    bufX.Clear();
                    bufY.Clear();
                    bufX.Add(pa.X);
                    bufY.Add(pa.Y);
                    bufX.Add(pb.X);
                    bufY.Add(pb.Y);
                    bufX.Add(pc.X);
                    bufY.Add(pc.Y);
                    inferior.GetTriangleVertices(s, out int u, out int v, out int w);
                    Vertex3D ia = inferior.VertexAt(u), ib = inferior.VertexAt(v), ic = inferior.VertexAt(w);
                    // This is twice the signed XY area of the lower triangle. A near-zero value
                    // means it has no footprint to clip against, so it is skipped.
                    double cross = ((ib.X - ia.X) * (ic.Y - ia.Y)) - ((ic.X - ia.X) * (ib.Y - ia.Y));
                    if (System.Math.Abs(cross) < 1e-14)
                        continue;
                    // orient2 makes the inside test independent of winding: multiplying by it
                    // turns the interior side of every edge into the non-negative side.
                    double orient2 = cross > 0 ? 1 : -1;
                    // Each pass keeps the part of the polygon on the inner side of one lower edge;
                    // a false result means the overlap has vanished.
                    if (!BarridoConvexo(bufX, bufY, bufZ, bufZi, ia.X, ia.Y, ib.X, ib.Y, orient2))
                        continue;
                    if (!BarridoConvexo(bufX, bufY, bufZ, bufZi, ib.X, ib.Y, ic.X, ic.Y, orient2))
                        continue;
                    if (!BarridoConvexo(bufX, bufY, bufZ, bufZi, ic.X, ic.Y, ia.X, ia.Y, orient2))
                        continue;
                    if (bufX.Count < 3)
                        continue;
                    // Both planes are evaluated over the same convex overlap, so the volume is
                    // exact for planar facets.
                    inferior.GetPlane(s, out double a2, out double b2, out double c2);
                    AcumularPortion(bufX, bufY, a1, b1, c1, a2, b2, c2, res, refinado, tol);
                }
            }
            return res;
        }

        /// <summary>
        /// Needs inferior.EsRefinado, otherwise it throws ArgumentException; no bounding-box search
        /// or clipping is done.
        /// </summary>
        public static LayerSplit ComputeRefinedVolumes(TriangleMesh2 superior, TriangleMesh2 inferior, bool refinado = false)
        {
            if (!inferior.EsRefinado)
                throw new ArgumentException("El terreno final no está refinado para recorte exacto", StringTable.GetString4932());
            var res = new LayerSplit();
            var bx = new System.Collections.Generic.List<double>(3);
            var by = new System.Collections.Generic.List<double>(3);
            for (int t2 = 0; t2 < inferior.CantidadTriangulos; t2++)
            {
                inferior.GetTriangleVertices(t2, out int i1, out int j1, out int k1);
                Vertex3D p1 = inferior.VertexAt(i1), q1 = inferior.VertexAt(j1), r1 = inferior.VertexAt(k1);
                // ParentOf gives the upper triangle whose plane lies over this refined triangle,
                // so the whole triangle is compared against that one plane.
                superior.GetPlane(inferior.ParentOf(t2), out double a, out double b, out double c);
                double d1 = a * p1.X + b * p1.Y + c - p1.Z;
                double d2 = a * q1.X + b * q1.Y + c - q1.Z;
                double d3 = a * r1.X + b * r1.Y + c - r1.Z;
                // If all three vertices lie within 1e-9 of the upper plane, the surfaces coincide
                // here and nothing is added.
                if (System.Math.Abs(d1) < 1e-9 && System.Math.Abs(d2) < 1e-9 && System.Math.Abs(d3) < 1e-9) continue;
                bx.Clear();
                by.Clear();
                bx.Add(p1.X);
                by.Add(p1.Y);
                bx.Add(q1.X);
                by.Add(q1.Y);
                bx.Add(r1.X);
                by.Add(r1.Y);
                inferior.GetPlane(t2, out double a1, out double b1, out double c1);
                // The tolerance is fixed at 1e-9 here, unlike the tol parameter of ComputeVolumes.
                AcumularPortion(bx, by, a, b, c, a1, b1, c1, res, refinado, 1e-9);
            }
            return res;
        }

        /// <summary>
        /// Clips the polygon in areaX/areaY against the line through (ax,ay)→(bx,by), keeping the
        /// side where o times the cross product is ≥ 0. The result is written back into
        /// areaX/areaY. The true return means at least three distinct points remain.
        /// </summary>
        private static bool BarridoConvexo(System.Collections.Generic.List<double> areaX, System.Collections.Generic.List<double> areaY, System.Collections.Generic.List<double> bufCandX, System.Collections.Generic.List<double> bufCandY, double ax, double ay, double bx, double by, double o)
        {
            bufCandX.Clear();
            bufCandY.Clear();
            int n = areaX.Count;
            double ex = bx - ax, ey = by - ay;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // si is the signed distance times the edge length. For example, with edge
                // (0,0)→(1,0), o = 1 and point (0.5,2): ex = 1, ey = 0, so si = 2 and the point is
                // inside.
                double si = o * ((ex * (areaY[i] - ay)) - (ey * (areaX[i] - ax)));
                double sj = o * ((ex * (areaY[j] - ay)) - (ey * (areaX[j] - ax)));
                // Points exactly on the line count as inside. When si is 0 and sj is negative, the
                // intersection equals vertex i, and the dedup pass below drops it.
                bool insI = si >= 0, insJ = sj >= 0;
                if (insI) { bufCandX.Add(areaX[i]); bufCandY.Add(areaY[i]); }
                if (insI != insJ)
                {
                    InterseccionSegmentoLinea(areaX[i], areaY[i], si, areaX[j], areaY[j], sj, out double ix, out double iy);
                    bufCandX.Add(ix); bufCandY.Add(iy);
                }
            }
            areaX.Clear();
            areaY.Clear();
            // Dedup consecutivo de puntos coincidentes (bordes degenerados de área inferior).
            for (int c = 0; c < bufCandX.Count; c++)
            {
                int outN = areaX.Count;
                if (outN > 0 && System.Math.Abs(areaX[outN - 1] - bufCandX[c]) < 1e-12 && System.Math.Abs(areaY[outN - 1] - bufCandY[c]) < 1e-12) continue;
                areaX.Add(bufCandX[c]); areaY.Add(bufCandY[c]);
            }
            // The polygon is cyclic, so trailing points equal to the first one are removed as
            // well.
            while (areaX.Count > 1 && System.Math.Abs(areaX[0] - areaX[areaX.Count - 1]) < 1e-12 && System.Math.Abs(areaY[0] - areaY[areaY.Count - 1]) < 1e-12)
            {
                areaX.RemoveAt(areaX.Count - 1);
                areaY.RemoveAt(areaY.Count - 1);
            }
            return areaX.Count >= 3;
        }

        /// <summary>
        /// Returns the point on the segment where the linearly interpolated s reaches zero; s1 and
        /// s2 must have opposite signs, or one of them must be zero.
        /// </summary>
        private static void InterseccionSegmentoLinea(double x1, double y1, double s1, double x2, double y2, double s2, out double ix, out double iy)
        {
            // The endpoints are put in a fixed order, so an edge crossed in either direction
            // yields the identical point.
            if (x1 > x2 || (x1 == x2 && y1 > y2))
            {
                double tx = x1; x1 = x2; x2 = tx;
                double ty = y1; y1 = y2; y2 = ty;
                double ts = s1; s1 = s2; s2 = ts;
            }
            // t lies in [0,1]. For example, s1 = 2 and s2 = −1 give t = 2/3, two thirds of the way
            // to the second endpoint.
            double t = s1 / (s1 - s2);
            ix = x1 + t * (x2 - x1);
            iy = y1 + t * (y2 - y1);
        }

        private static void AcumularPortion(List<double> ax, List<double> ay, double a1, double b1, double c1, double a2, double b2, double c2, LayerSplit res, bool refinado, double tol)
        {
            int nv = ax.Count;
            var z = new double[nv];
            bool haySuperior = false, hayInferior = false;
            for (int i = 0; i < nv; i++)
            {
                // w_p is the height of plane 1 minus plane 2 at the vertex. It is positive where
                // the first surface is above the second.
                double w_p = (a1 - a2) * ax[i] + (b1 - b2) * ay[i] + (c1 - c2);
                // Differences below tol are snapped to zero, so nearly coincident surfaces add no
                // volume and create no sliver crossings.
                z[i] = System.Math.Abs(w_p) < tol ? 0 : w_p;
                // A polygon that straddles the crossing line sets both flags and is processed once
                // for each side.
                if (z[i] > 0) haySuperior = true; if (z[i] < 0) hayInferior = true;
            }
            if (!haySuperior && !hayInferior)
                return;
            if (haySuperior) AcumularPortionUna(ax, ay, z, 1, a1, b1, c1, a2, b2, c2, res, refinado);
            if (hayInferior) AcumularPortionUna(ax, ay, z, -1, a1, b1, c1, a2, b2, c2, res, refinado);
        }

        /// <summary>
        /// Clips the polygon to the side where d·z ≥ 0, with d = +1 for plane 1 above and −1 for
        /// below. It keeps |difference| as the thickness at each output vertex.
        /// </summary>
        private static void AcumularPortionUna(List<double> ax, List<double> ay, double[] z, double d, double a1, double b1, double c1, double a2, double b2, double c2, LayerSplit res, bool segementsCapa)
        {
            var outX = new List<double>(ax.Count + 2);
            var outY = new List<double>(ax.Count + 2);
            var outZ = new List<double>(ax.Count + 2);
            int nv = ax.Count;
            for (int i = 0; i < nv; i++)
            {
                int j = (i + 1) % nv;
                double vi = d * z[i], vj = d * z[j];
                bool insI = vi >= 0;
                if (insI)
                {
                    outX.Add(ax[i]); outY.Add(ay[i]); outZ.Add(vi);
                }
                // Strict signs here mean a vertex lying exactly on the crossing line adds no
                // duplicate intersection point.
                if ((vi > 0 && vj < 0) || (vi < 0 && vj > 0))
                {
                    InterseccionSegmentoLinea(ax[i], ay[i], vi, ax[j], ay[j], vj, out double ix, out double iy);
                    // Crossing points lie on the line where the planes meet, so their thickness is
                    // zero.
                    outX.Add(ix); outY.Add(iy); outZ.Add(0);
                }
            }
            if (outX.Count < 3) return;
            double sumAreas = 0, volSum = 0;
            // A fan from vertex 0 is valid because the clipped polygon stays convex. A triangle
            // cut by half-planes is always convex.
            for (int i = 1; i + 1 < outX.Count; i++)
            {
                double thirdTris = System.Math.Abs((outX[i] - outX[0]) * (outY[i + 1] - outY[0]) - (outX[i + 1] - outX[0]) * (outY[i] - outY[0])) / 2;
                sumAreas += thirdTris;
                // A prism whose thickness varies linearly has volume equal to area × the mean of
                // its three corner thicknesses. For example, area 2 and thicknesses 0, 0, 3 give 2
                // × 1 = 2.
                volSum += thirdTris * (outZ[0] + outZ[i] + outZ[i + 1]) / 3;
            }
            // Pieces that only touch the crossing line have zero volume and are not counted.
            if (volSum <= 0) return;
            if (d > 0)
            { res.Encima += volSum; res.AreaEncima += sumAreas; }
            else
            { res.Debajo += volSum; res.AreaDebajo += sumAreas; }
            if (!segementsCapa) return;
            int m = outX.Count;
            var xa = outX.ToArray();
            var ya = outY.ToArray();
            var z2a = new double[m];
            var z2b = new double[m];
            for (int h = 0; h < m; h++)
            {
                // x3 and x4 are the heights of plane 1 and plane 2 at this vertex.
                double x3 = a1 * xa[h] + b1 * ya[h] + c1;
                double x4 = a2 * xa[h] + b2 * ya[h] + c2;
                // At crossing points both heights are set to their mean, so the top and bottom of
                // the piece meet exactly.
                if (outZ[h] == 0) { double mo = (x3 + x4) / 2; x3 = mo; x4 = mo; }
                // z2a always holds the higher surface and z2b the lower one: plane 1 when d > 0,
                // plane 2 otherwise.
                z2a[h] = d > 0 ? x3 : x4;
                z2b[h] = d > 0 ? x4 : x3;
            }
            if (d > 0)
                res.PiezasEncima.Add(new SurfacePiece(xa, ya, z2a, z2b));
            else
                res.PiezasDebajo.Add(new SurfacePiece(xa, ya, z2a, z2b));
        }
    }
}

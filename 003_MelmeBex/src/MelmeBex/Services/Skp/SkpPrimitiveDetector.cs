/*
 * Decides whether a mesh is a sphere, cylinder or cone by fitting each shape to its vertex
 * positions alone, without using triangle connectivity. Detect converts the vertices once and
 * tries the sphere fit first, returning it at once if it passes. Otherwise it tries a cylinder and
 * a cone along each axis from SkpMeshOps.PrincipalAxes and keeps the passing candidate with the
 * lowest RMS error. Every fit divides its errors by a size (radius or largest radial distance), so
 * the thresholds do not depend on scale. A fit is accepted only when at least 85% of points are
 * within tolerance and the RMS relative error is at most 0.02; null means nothing fitted.
 */
using System;
using System.Collections.Generic;
using MelmeBex.Models.Ladrillo;
using MelmeBex.Models.Skp;

namespace MelmeBex.Services.Skp
{
    /// <summary>
    /// Detecta si el cuerpo es un cilindro, una esfera o un cono
    /// </summary>
    internal static class SkpPrimitiveDetector
    {
        public static SkpPrimitive Detect(SkpMesh mesh)
        {
            int nV = mesh.Vertices.Count;
            // Triangles holds three vertex indices per triangle, so 36 entries means 12 triangles.
            int nTri = mesh.Triangles.Count / 3;

            // Exige un mínimo de vértices y triángulos para evaluar el cuerpo.
            if (nV < 24 || nTri < 12) return null;

            var p = new Vec3[nV];
            for (int i = 0; i < nV; i++)
                p[i] = Vec3.From(mesh.Vertices[i]);

            // The centroid is the origin for the axial projections in the cylinder and cone fits;
            // the sphere fit finds its own centre.
            var center = SkpMeshOps.Centroid(p);

            // A passing sphere is returned without comparing scores, so a body that passes both
            // the sphere test and an axial test is always reported as a sphere.
            var sp = TrySphere(p);
            if (sp != null)
                return sp;

            var axes = SkpMeshOps.PrincipalAxes(p, center);

            SkpPrimitive best = null;
            // Scores are RMS errors from each passing fit; MaxValue means no candidate yet, and on
            // a tie the earlier one stays because the comparison is strict.
            double bestScore = double.MaxValue;

            foreach (var raw in axes)
            {
                // Ignorar vectores degenerados.
                if (raw.Length < 0.5) continue;

                var cy = TryCylinder(p, center, raw, out var cyScore);
                if (cy != null && cyScore < bestScore) { best = cy; bestScore = cyScore; }

                var cn = TryCone(p, center, raw, out var cnScore);
                if (cn != null && cnScore < bestScore) { best = cn; bestScore = cnScore; }
            }

            return best;
        }

        /// <summary>
        /// Accepts the sphere only if relative radial errors are small (RMS at most 0.02, at least
        /// 85% within 5%) and the bounding box is about one diameter wide on all three axes, which
        /// rejects partial shells that still lie on a sphere surface.
        /// </summary>
        private static SkpPrimitive TrySphere(Vec3[] p)
        {
            if (!SkpMeshOps.FitSphere(p, out var c, out double r))
                return null;
            if (r <= 1e-9) return null;

            int ok = 0;
            double sse = 0;
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            for (int i = 0; i < p.Length; i++)
            {
                var d = p[i] - c;
                double len = d.Length;
                // The error is relative to the radius: with r = 2, a point 2.08 from the centre
                // gives 0.04, which counts toward ok.
                double err = (len - r) / r;
                sse += err * err;
                if (Math.Abs(err) <= 0.05) ok++;

                if (p[i].X < minX) minX = p[i].X;
                if (p[i].X > maxX) maxX = p[i].X;
                if (p[i].Y < minY) minY = p[i].Y;
                if (p[i].Y > maxY) maxY = p[i].Y;
                if (p[i].Z < minZ) minZ = p[i].Z;
                if (p[i].Z > maxZ) maxZ = p[i].Z;
            }

            double rmse = Math.Sqrt(sse / p.Length);
            double ratio = (double)ok / p.Length;
            if (rmse > 0.02 || ratio < 0.85) return null;

            // Verificar extensión en cada eje
            if (!ExtentOk(maxX - minX, r) || !ExtentOk(maxY - minY, r) || !ExtentOk(maxZ - minZ, r))
                return null;

            return new SkpPrimitive
            {
                Kind = SkpPrimitiveKind.Sphere,
                Center = c.ToXYZ(),
                Radius = r,
            };
        }

        /// <summary>
        /// With r = 1 the extent must lie in [1.5, 2.5], around the ideal diameter of 2; a half
        /// sphere cut across an axis has extent 1 there and fails.
        /// </summary>
        private static bool ExtentOk(double extent, double r)
            => extent >= 1.5 * r && extent <= 2.5 * r;

        /// <summary>
        /// Projects every point onto the axis through the centroid: t is the position along the
        /// axis and the radial remainder is the distance to it. The radius is SkpMeshOps.Median of
        /// those distances and the height is the t range.
        /// </summary>
        private static SkpPrimitive TryCylinder(Vec3[] p, Vec3 c, Vec3 axisRaw, out double score)
        {
            score = double.MaxValue;
            var ax = axisRaw.Unitario();

            var distAxis = new List<double>(p.Length);
            double tMin = double.MaxValue, tMax = double.MinValue;
            
            for (int i = 0; i < p.Length; i++)
            {
                var v = p[i] - c;
                double t = v.Dot(ax);
                var radial = v - ax * t;
                distAxis.Add(radial.Length);
                if (t < tMin) tMin = t;
                if (t > tMax) tMax = t;
            }

            double radius = SkpMeshOps.Median(distAxis);
            if (radius <= 1e-9) return null;
            double height = tMax - tMin;
            // Bodies shorter than half their radius are rejected, so flat discs are not reported
            // as cylinders.
            if (height < 0.5 * radius) return null; 

            int ok = 0;
            double sse = 0;
            int effective = 0;

            for (int i = 0; i < distAxis.Count; i++)
            {
                double err = (distAxis[i] - radius) / radius;
                // solo evalúa puntos alejados del eje.
                if (distAxis[i] > 0.3 * radius)
                {
                    effective++;
                    sse += err * err;
                    if (Math.Abs(err) <= 0.02) ok++;
                }
            }

            // At least half of all points must lie away from the axis, otherwise too few points
            // would decide the fit.
            if (effective < p.Length * 0.5) return null;

            double ratio = (double)ok / effective;
            double rmse = Math.Sqrt(sse / effective);
            if (ratio < 0.85 || rmse > 0.02) return null;

            score = rmse;
            // AxisStart is the end of the body at the lowest t, so AxisStart plus Axis times
            // Height reaches the other end.
            return new SkpPrimitive
            {
                Kind = SkpPrimitiveKind.Cylinder,
                AxisStart = (c + ax * tMin).ToXYZ(),
                Axis = ax.ToXYZ(),
                Radius = radius,
                Height = height,
            };
        }

        /// <summary>
        /// Fits the radial distance d as a straight line in the axial position t, d ≈ slope·t +
        /// intercept, which a cone satisfies; errors are divided by the largest distance dMax.
        /// </summary>
        private static SkpPrimitive TryCone(Vec3[] p, Vec3 c, Vec3 axisRaw, out double score)
        {
            score = double.MaxValue;
            var ax = axisRaw.Unitario();

            var tArr = new double[p.Length];
            var dArr = new double[p.Length];
            double tMin = double.MaxValue, tMax = double.MinValue, dMax = 0;
           
            for (int i = 0; i < p.Length; i++)
            {
                var v = p[i] - c;
                double t = v.Dot(ax);
                var radial = v - ax * t;
                double d = radial.Length;
                tArr[i] = t;
                dArr[i] = d;
                if (t < tMin) tMin = t;
                if (t > tMax) tMax = t;
                if (d > dMax) dMax = d;
            }

            if (dMax <= 1e-9) return null;
            double height = tMax - tMin;
            if (height < 0.5 * dMax) return null; // exige relación clara entre la altura y el radio.

            if (!FitLine(tArr, dArr, out double slope, out double intercept))
                return null;
            // A slope near zero means the radius barely changes along the axis; that is the
            // cylinder case, so it is left to TryCylinder.
            if (Math.Abs(slope) < 0.05) return null;

            int ok = 0;
            double sse = 0;
            for (int i = 0; i < p.Length; i++)
            {
                double expected = slope * tArr[i] + intercept;
                double err = (dArr[i] - expected) / dMax;
                sse += err * err;
                if (Math.Abs(err) <= 0.02) ok++;
            }

            double ratio = (double)ok / p.Length;
            double rmse = Math.Sqrt(sse / p.Length);
            if (ratio < 0.85 || rmse > 0.02) return null;

            // End radii come from the fitted line at both ends; a negative value past an apex is
            // clamped to 0, giving a pointed end. Example: slope −0.5, intercept 1 and t from −1
            // to 1 give rBot 1.5 and rTop 0.5.
            double rBot = slope * tMin + intercept;
            double rTop = slope * tMax + intercept;
            if (rBot < 0) rBot = 0;
            if (rTop < 0) rTop = 0;
            if (rBot <= 1e-9 && rTop <= 1e-9) return null;

            score = rmse;
            return new SkpPrimitive
            {
                Kind = SkpPrimitiveKind.Cone,
                AxisStart = (c + ax * tMin).ToXYZ(),
                Axis = ax.ToXYZ(),
                Radius = rBot,
                TopRadius = rTop,
                Height = height,
            };
        }

        /// <summary>
        /// Ordinary least-squares line y = m·x + b. Example: x = {0,1,2}, y = {1,3,5} gives sx 3,
        /// sy 9, sxx 5, sxy 13, det 6, m 2, b 1. Returns false with fewer than two points or when
        /// all x are nearly equal, because det is then about zero.
        /// </summary>
        private static bool FitLine(double[] x, double[] y, out double m, out double b)
        {
            m = 0; b = 0;
            int n = x.Length;
            if (n < 2) return false;
            double sx = 0, sy = 0, sxx = 0, sxy = 0;
            for (int i = 0; i < n; i++)
            {
                sx += x[i]; sy += y[i];
                sxx += x[i] * x[i]; sxy += x[i] * y[i];
            }
            double det = n * sxx - sx * sx;
            if (Math.Abs(det) < 1e-15) return false;
            m = (n * sxy - sx * sy) / det;
            b = (sy - m * sx) / n;
            return true;
        }
    }
}

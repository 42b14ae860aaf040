/*
 * Low-level geometry helpers for imported meshes, all working only on the mesh or point arrays
 * passed in. WeldInPlace rewrites a mesh's vertex and triangle lists so that points sharing a
 * tolerance-sized grid cell become one vertex. SplitConnected then sorts triangles into pieces
 * that share no vertex index, using a union-find over vertex indices. The statistics group turns
 * point sets into a centroid, covariance eigenvectors (through JacobiEigen3) and a least-squares
 * sphere (through SolveLinear), and Median supports threshold decisions. Pieces are joined only
 * through shared indices, so parts that touch only at duplicated, unwelded points come out
 * separate unless the mesh was welded first.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelmeBex.Models.Ladrillo;
using MelmeBex.Models.Skp;
namespace MelmeBex.Services.Skp
{
    /// <summary>
    /// Geometry operations on SkpMesh -- shared by the primitive detector and the mesh subdivider.
    ///   remove-doubles (spatial hash), quantized for determinism,
    ///   Euclidean component split, principal axes (Jacobi) and least-squares sphere fit.
    /// </summary>
    internal static class SkpMeshOps
    {
        // ---------------------------------------------------------------- weld

        /// Remove-doubles: collapse near-coincident vertices. Quantized spatial hash -> deterministic.
        public static void WeldInPlace(SkpMesh mesh, double tol)
        {
            if (mesh == null || mesh.Vertices.Count == 0) return;

            int n = mesh.Vertices.Count;
            // The cell size is tol. A tol at or below zero is floored to 1e-12 so that inv stays
            // finite, and then only near-identical points are welded.
            double inv = 1.0 / Math.Max(tol, 1e-12);
            var gridMap = new Dictionary<Cell, int>(n);
            var newVerts = new List<XYZ>(n);
            int[] remap = new int[n];

            for (int i = 0; i < n; i++)
            {
                XYZ v = mesh.Vertices[i];
                // Each coordinate is rounded to the nearest multiple of tol, and vertices merge
                // only when all three round to the same cell. With tol 0.01, x = 0.004 gives cell
                // 0 and x = 0.006 gives cell 1, so those two stay apart. Meanwhile 0.006 and 0.014
                // both give cell 1 and merge.
                var key = new Cell((long)Math.Round(v.X * inv),
                                   (long)Math.Round(v.Y * inv),
                                   (long)Math.Round(v.Z * inv));
                int idx;
                // The first vertex seen in a cell becomes its representative at its exact
                // position. New indices follow input order, so the same input always gives the
                // same output.
                if (!gridMap.TryGetValue(key, out idx))
                {
                    idx = newVerts.Count;
                    gridMap[key] = idx;
                    newVerts.Add(v);
                }
                remap[i] = idx;
            }

            var newTris = new List<int>(mesh.Triangles.Count);
            for (int t = 0; t + 2 < mesh.Triangles.Count; t += 3)
            {
                int ai = mesh.Triangles[t], bi = mesh.Triangles[t + 1], ci = mesh.Triangles[t + 2];
                // Triangles that point outside the original vertex range are skipped instead of
                // throwing.
                if (ai < 0 || bi < 0 || ci < 0 || ai >= n || bi >= n || ci >= n) continue;
                int a = remap[ai], b = remap[bi], c = remap[ci];
                if (a == b || b == c || c == a) continue; // degenerate -- dropped
                newTris.Add(a); newTris.Add(b); newTris.Add(c);
            }

            // The lists are replaced in place, so every holder of this SkpMesh sees the welded
            // data, and old indices into it no longer match.
            mesh.Vertices.Clear();
            mesh.Vertices.AddRange(newVerts);
            mesh.Triangles.Clear();
            mesh.Triangles.AddRange(newTris);
        }

        /// <summary>
        /// Integer grid cell used as the weld dictionary key, with value equality on all three
        /// coordinates.
        /// </summary>
        private readonly struct Cell : IEquatable<Cell>
        {
            public readonly long X, Y, Z;
            public Cell(long x, long y, long z) { X = x; Y = y; Z = z; }
            public bool Equals(Cell o) => X == o.X && Y == o.Y && Z == o.Z;

            public override bool Equals(object o) => o is Cell && Equals((Cell)o);

            public override int GetHashCode()
            {
                unchecked
                {
                    // Multiplies each coordinate by a large odd constant and XORs the results,
                    // letting the products wrap. It then folds the upper 32 bits into the lower so
                    // the int hash still depends on all 64 bits.
                    long h = X * 73856093L ^ Y * 19349663L ^ Z * 83492791L;
                    return (int)(h ^ (h >> 32));
                }
            }
        }

        // ---------------------------------------------------------------- components

        private static int Find(int[] p, int i)
        {
            // Root lookup with path halving: each visited node is re-pointed to its grandparent,
            // which shortens later searches.
            while (p[i] != i) { p[i] = p[p[i]]; i = p[i]; }
            return i;
        }

        private static void Union(int[] p, int a, int b)
        {
            int ra = Find(p, a), rb = Find(p, b);
            // Links the first root under the second with no rank, so the roots depend only on
            // triangle order.
            if (ra != rb) p[ra] = rb;
        }

        /// <summary>
        /// Split into mutually-unconnected geometries. Deterministic.
        /// </summary>
        public static List<SkpMesh> SplitConnected(SkpMesh mesh)
        {
            var result = new List<SkpMesh>();
            int verts = mesh.Vertices.Count;
            // With no vertices or no full triangle, the same instance is returned inside a
            // one-element list, not a copy.
            if (verts == 0 || mesh.Triangles.Count < 3) { result.Add(mesh); return result; }

            var parent = new int[verts];
            for (int i = 0; i < verts; i++) parent[i] = i;

            // Two unions per triangle join all three corners. Vertices used by no triangle stay as
            // singleton sets and belong to no part once the mesh is split.
            for (int t = 0; t + 2 < mesh.Triangles.Count; t += 3)
            {
                int a = mesh.Triangles[t], b = mesh.Triangles[t + 1], c = mesh.Triangles[t + 2];
                Union(parent, a, b);
                Union(parent, b, c);
            }

            var groups = new Dictionary<int, List<int>>();
            for (int t = 0; t + 2 < mesh.Triangles.Count; t += 3)
            {
                // Any corner identifies the triangle's component, because all three corners
                // already share a root.
                int root = Find(parent, mesh.Triangles[t]);
                List<int> list;
                if (!groups.TryGetValue(root, out list))
                {
                    list = new List<int>();
                    groups[root] = list;
                }
                list.Add(t);
            }

            // A single component returns the original instance unchanged, including any unused
            // vertices.
            if (groups.Count <= 1) { result.Add(mesh); return result; }

            foreach (KeyValuePair<int, List<int>> g in groups)
            {
                var part = new SkpMesh { Material = mesh.Material };
                // The per-part remap gives each piece compact indices that start at 0 in first-use
                // order. Triangle winding is kept as in the source.
                var remap = new Dictionary<int, int>();
                foreach (int t in g.Value)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        int src = mesh.Triangles[t + k];
                        int idx;
                        if (!remap.TryGetValue(src, out idx))
                        {
                            idx = part.Vertices.Count;
                            remap[src] = idx;
                            part.Vertices.Add(mesh.Vertices[src]);
                        }
                        part.Triangles.Add(idx);
                    }
                }
                result.Add(part);
            }
            return result;
        }

        // ---------------------------------------------------------------- statistics

        public static Vec3 Centroid(Vec3[] p)
        {
            double sx = 0, sy = 0, sz = 0;
            for (int i = 0; i < p.Length; i++) { sx += p[i].X; sy += p[i].Y; sz += p[i].Z; }
            // An empty array yields the origin instead of dividing by zero.
            double inv = p.Length > 0 ? 1.0 / p.Length : 0.0;
            return new Vec3(sx * inv, sy * inv, sz * inv);
        }

        /// Principal axes of the point cloud (eigenvectors of the covariance matrix), Jacobi iteration.
        public static Vec3[] PrincipalAxes(Vec3[] p, Vec3 c)
        {
            // Sums of outer products about c, not divided by the point count. Scaling changes only
            // the eigenvalues, so the axes are the same.
            var cov = new double[3, 3];
            for (int i = 0; i < p.Length; i++)
            {
                double dx = p[i].X - c.X, dy = p[i].Y - c.Y, dz = p[i].Z - c.Z;
                cov[0, 0] += dx * dx; cov[0, 1] += dx * dy; cov[0, 2] += dx * dz;
                cov[1, 1] += dy * dy; cov[1, 2] += dy * dz; cov[2, 2] += dz * dz;
            }
            // Only the upper triangle was accumulated; mirroring it makes the matrix symmetric, as
            // JacobiEigen3 requires.
            cov[1, 0] = cov[0, 1]; cov[2, 0] = cov[0, 2]; cov[2, 1] = cov[1, 2];

            Vec3[] vectors;
            double[] values;
            JacobiEigen3(cov, out vectors, out values);
            // The eigenvalues are discarded, and the axes follow the final diagonal order rather
            // than being sorted by spread.
            return vectors;
        }

        /// Jacobi eigen decomposition of a symmetric 3x3 matrix. vectors = eigenvectors, values = matching eigenvalues.
        public static void JacobiEigen3(double[,] a, out Vec3[] vectors, out double[] values)
        {
            var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            var m = (double[,])a.Clone();

            // Each sweep rotates the pairs (0,1), (0,2) and (1,2) in turn. The angle
            // 0.5·atan2(2·apq, aqq − app) zeroes that off-diagonal entry. Later rotations can
            // bring back small values, so sweeps repeat until the off-diagonal sum drops below
            // 1e-20 or 50 sweeps have run.
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(m[0, 1]) + Math.Abs(m[0, 2]) + Math.Abs(m[1, 2]);
                if (off < 1e-20) break;
                for (int pair = 0; pair < 3; pair++)
                {
                    int p = pair == 2 ? 1 : 0;
                    int q = pair == 0 ? 1 : 2;
                    double apq = m[p, q];
                    if (Math.Abs(apq) < 1e-300) continue;

                    double app = m[p, p], aqq = m[q, q];
                    double theta = 0.5 * Math.Atan2(2.0 * apq, aqq - app);
                    double cs = Math.Cos(theta), sn = Math.Sin(theta);

                    for (int i = 0; i < 3; i++)
                    {
                        double mip = m[i, p], miq = m[i, q];
                        m[i, p] = cs * mip - sn * miq;
                        m[i, q] = sn * mip + cs * miq;
                    }
                    for (int j = 0; j < 3; j++)
                    {
                        double mpj = m[p, j], mqj = m[q, j];
                        m[p, j] = cs * mpj - sn * mqj;
                        m[q, j] = sn * mpj + cs * mqj;
                    }
                    // The same rotations are accumulated into v, so its columns end as the
                    // eigenvectors and m's diagonal holds their eigenvalues.
                    for (int i = 0; i < 3; i++)
                    {
                        double vip = v[i, p], viq = v[i, q];
                        v[i, p] = cs * vip - sn * viq;
                        v[i, q] = sn * vip + cs * viq;
                    }
                }
            }

            // Column k of v pairs with values[k].
            vectors = new[]
            {
                new Vec3(v[0, 0], v[1, 0], v[2, 0]).Unitario(),
                new Vec3(v[0, 1], v[1, 1], v[2, 1]).Unitario(),
                new Vec3(v[0, 2], v[1, 2], v[2, 2]).Unitario()
            };
            values = new[] { m[0, 0], m[1, 1], m[2, 2] };
        }

        /// Least-squares sphere: |p|^2 + D*x + E*y + F*z + G = 0. works despite a partial patch.
        public static bool FitSphere(Vec3[] p, out Vec3 center, out double radius)
        {
            center = new Vec3(0, 0, 0);
            radius = 0;
            int n = p.Length;
            // Four unknowns need at least four points.
            if (n < 4) return false;

            // Builds the normal equations of the linear model 2cx·x + 2cy·y + 2cz·z + g = x² + y²
            // + z², where g = r² − |c|². A sums row·rowᵀ and b sums row·|p|².
            var A = new double[4, 4];
            var b = new double[4];
            for (int i = 0; i < n; i++)
            {
                double x = p[i].X, y = p[i].Y, z = p[i].Z;
                double[] row = { 2 * x, 2 * y, 2 * z, 1 };
                double rhs = x * x + y * y + z * z;
                for (int r = 0; r < 4; r++)
                {
                    b[r] += row[r] * rhs;
                    for (int cc = 0; cc < 4; cc++) A[r, cc] += row[r] * row[cc];
                }
            }

            double[] sol;
            if (!SolveLinear(A, b, 4, out sol)) return false;

            double cx = sol[0], cy = sol[1], cz = sol[2], gg = sol[3];
            // Example: points on the unit sphere about (1,0,0) satisfy |p|² = 2x, so the solution
            // is (1,0,0,0) and r2 = 0 + 1 = 1. A non-positive r2 means no real sphere fits.
            double r2 = gg + cx * cx + cy * cy + cz * cz;
            if (r2 <= 0) return false;
            center = new Vec3(cx, cy, cz);
            radius = Math.Sqrt(r2);
            return true;
        }

        /// Gaussian elimination with partial pivoting.
        public static bool SolveLinear(double[,] aIn, double[] bIn, int n, out double[] x)
        {
            // Works on copies, so the caller's A and b are untouched.
            var a = (double[,])aIn.Clone();
            var b = (double[])bIn.Clone();
            x = new double[n];

            for (int k = 0; k < n; k++)
            {
                int pivot = k;
                double best = Math.Abs(a[k, k]);
                for (int r = k + 1; r < n; r++)
                {
                    double v = Math.Abs(a[r, k]);
                    if (v > best) { best = v; pivot = r; }
                }
                // A largest pivot below 1e-15 in absolute value is treated as singular, and the
                // method returns false with x left all zeros.
                if (best < 1e-15) return false;

                if (pivot != k)
                {
                    for (int c = 0; c < n; c++) { double t = a[k, c]; a[k, c] = a[pivot, c]; a[pivot, c] = t; }
                    double tb = b[k]; b[k] = b[pivot]; b[pivot] = tb;
                }

                double diag = a[k, k];
                // Eliminates column k from every other row, above as well as below, so A ends up
                // diagonal and no back substitution is needed.
                for (int r = 0; r < n; r++)
                {
                    if (r == k) continue;
                    double f = a[r, k] / diag;
                    if (f == 0) continue;
                    for (int c = k; c < n; c++) a[r, c] -= f * a[k, c];
                    b[r] -= f * b[k];
                }
            }

            for (int i = 0; i < n; i++) x[i] = b[i] / a[i, i];
            return true;
        }

        public static double Median(List<double> values)
        {
            // Sorts a copy, so the caller's list order is kept. An empty list gives 0, and an even
            // count averages the middle pair: {7,1,5,3} gives 0.5·(3+5) = 4.
            if (values.Count == 0) return 0;
            var arr = values.ToArray();
            Array.Sort(arr);
            int m = arr.Length / 2;
            return arr.Length % 2 == 1 ? arr[m] : 0.5 * (arr[m - 1] + arr[m]);
        }
    }
}

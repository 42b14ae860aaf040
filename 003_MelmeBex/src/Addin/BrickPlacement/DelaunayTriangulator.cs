/*
 * Builds a planar Delaunay triangulation of scattered points by an incremental sweep. A seed
 * triangle is chosen near the centre of the bounding box, and the other points are sorted by
 * distance from its circumcentre and inserted outward one at a time. The convex hull is kept as a
 * circular linked list of vertices, with an angular hash that quickly finds an edge the new point
 * can see. New triangles are attached over the visible edges and then corrected by edge flips in
 * TriLegalize. All state is filled during construction, and callers read only Triangulos.
 */
using System;
using System.Collections.Generic;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Triangulación plana Delaunay. Es una adaptación en C# de Delaunator (Mapbox),
    /// con estructuras planas por índice. No conoce geometría tridimensional,
    /// malla ni Revit: solo devuelve la topología plana a partir de coordenadas dadas.
    /// </summary>
    public sealed class DelaunayTriangulator
    {
        /// <summary>
        /// Tolerance for treating a point as a duplicate of the point visited just before it in
        /// sorted order.
        /// </summary>
        private const double Epsilon = 2.220446049250313e-16;

        /// <summary>
        /// Input coordinates interleaved as x,y pairs, so point i sits at 2*i and 2*i+1.
        /// </summary>
        private readonly double[] _coords;
        /// <summary>
        /// Three vertex indices per triangle; half-edge e runs from _triangulos[e] to the next
        /// vertex of the same triangle.
        /// </summary>
        private readonly int[] _triangulos;
        /// <summary>
        /// Twin of each half-edge in the neighbouring triangle, or -1 when the edge lies on the
        /// hull.
        /// </summary>
        private readonly int[] _semiAristas;
        /// <summary>
        /// Number of angular buckets, ceil(sqrt(n)); for example, 100 points give 10 buckets.
        /// </summary>
        private readonly int _tamanoHash;
        /// <summary>
        /// Hull as a circular doubly linked list indexed by point; a vertex dropped from the hull
        /// is marked by _cascoSiguiente[v] == v.
        /// </summary>
        private readonly int[] _cascoPrevio;
        private readonly int[] _cascoSiguiente;
        /// <summary>
        /// For each hull vertex, the half-edge of the hull triangle edge that starts at it; new
        /// triangles are linked to the hull through it.
        /// </summary>
        private readonly int[] _cascoTriangulo;
        /// <summary>
        /// Per pseudo-angle bucket around the seed circumcentre, some hull vertex, or -1 when
        /// empty.
        /// </summary>
        private readonly int[] _cascoHash;
        /// <summary>
        /// Explicit stack of half-edges still to be checked by TriLegalize, used instead of
        /// recursion.
        /// </summary>
        private readonly int[] _pila = new int[1024];
        /// <summary>
        /// Circumcentre of the seed triangle; the origin for both sorting and hashing.
        /// </summary>
        private double _cx;
        private double _cy;
        /// <summary>
        /// Hull vertex where the last insertion ended; TriLegalize walks the hull from here.
        /// </summary>
        private int _inicioCasco;
        /// <summary>
        /// Used length of _triangulos, always a multiple of 3.
        /// </summary>
        private int _largoTriangulos;

        /// <summary>
        /// Index triples into the input lists, trimmed to the triangles actually built; empty when
        /// there are fewer than three points or no seed circle is finite.
        /// </summary>
        public int[] Triangulos { get; private set; }

        /// <summary>
        /// y must have at least x.Count items; point i is (x[i], y[i]).
        /// </summary>
        public DelaunayTriangulator(IReadOnlyList<double> x, IReadOnlyList<double> y)
        {
            int n = x.Count;
            _coords = new double[n * 2];
            for (int i = 0; i < n; i++)
            {
                _coords[2 * i] = x[i];
                _coords[2 * i + 1] = y[i];
            }

            // Upper bound on the triangle count: n=3 gives 1 triangle and 3 half-edge slots, and n
            // below 3 gives 0.
            int maxTriangulos = Math.Max(2 * n - 5, 0);
            _triangulos = new int[maxTriangulos * 3];
            _semiAristas = new int[maxTriangulos * 3];
            _tamanoHash = (int)Math.Ceiling(Math.Sqrt(n));
            _cascoPrevio = new int[n];
            _cascoSiguiente = new int[n];
            _cascoTriangulo = new int[n];
            // At least one bucket, so the array is never empty even for n=0.
            _cascoHash = new int[Math.Max(_tamanoHash, 1)];

            Triangular(n);
            Triangulos = new int[_largoTriangulos];
            Array.Copy(_triangulos, Triangulos, _largoTriangulos);
        }

        private void Triangular(int n)
        {
            // With fewer than three points _largoTriangulos stays 0.
            if (n < 3) return;

            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            var ids = new int[n];

            for (int i = 0; i < n; i++)
            {
                double x = _coords[2 * i], y = _coords[2 * i + 1];
                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
                ids[i] = i;
            }

            // First seed: the point nearest the bounding box centre. Dist is squared, which keeps
            // the ordering.
            double cxm = (minX + maxX) / 2, cym = (minY + maxY) / 2;
            int i0 = 0, i1 = 0, i2 = 0;
            double minDist = double.PositiveInfinity;

            for (int i = 0; i < n; i++)
            {
                double d = Dist(cxm, cym, _coords[2 * i], _coords[2 * i + 1]);
                if (d < minDist) { i0 = i; minDist = d; }
            }
            double i0x = _coords[2 * i0], i0y = _coords[2 * i0 + 1];

            minDist = double.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                if (i == i0) continue;
                double d = Dist(i0x, i0y, _coords[2 * i], _coords[2 * i + 1]);
                // d > 0 skips points that coincide with the first seed.
                if (d < minDist && d > 0) { i1 = i; minDist = d; }
            }
            double i1x = _coords[2 * i1], i1y = _coords[2 * i1 + 1];

            double minRadius = double.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                if (i == i0 || i == i1) continue;
                // The third seed minimises the circumcircle, which gives a small starting
                // triangle.
                double r = Circumradius(i0x, i0y, i1x, i1y, _coords[2 * i], _coords[2 * i + 1]);
                if (r < minRadius) { i2 = i; minRadius = r; }
            }
            // If no third point gives a finite circumcircle (for example, all points are
            // collinear, so Circumradius yields infinity or NaN), no triangles are built.
            if (double.IsInfinity(minRadius)) return;

            double i2x = _coords[2 * i2], i2y = _coords[2 * i2 + 1];

            // Swaps the last two seeds when Orient is negative, so the seed triangle has the
            // orientation that every later visibility test assumes.
            if (Orient(i0x, i0y, i1x, i1y, i2x, i2y) < 0)
            {
                int tmp = i1; double tx = i1x, ty = i1y;
                i1 = i2; i1x = i2x; i1y = i2y;
                i2 = tmp; i2x = tx; i2y = ty;
            }

            Circumcenter(i0x, i0y, i1x, i1y, i2x, i2y, out _cx, out _cy);

            var dists = new double[n];
            for (int i = 0; i < n; i++) dists[i] = Dist(_coords[2 * i], _coords[2 * i + 1], _cx, _cy);
            // Sorts ids by squared distance from the circumcentre, so points are inserted from the
            // centre outward.
            Array.Sort(dists, ids);

            // The hull starts as i0 -> i1 -> i2 -> i0, and each vertex's hull edge is half-edge 0,
            // 1 or 2 of the first triangle.
            _inicioCasco = i0;
            _cascoSiguiente[i0] = i1; _cascoPrevio[i2] = i1;
            _cascoSiguiente[i1] = i2; _cascoPrevio[i0] = i2;
            _cascoSiguiente[i2] = i0; _cascoPrevio[i1] = i0;
            _cascoTriangulo[i0] = 0; _cascoTriangulo[i1] = 1; _cascoTriangulo[i2] = 2;

            for (int i = 0; i < _cascoHash.Length; i++) _cascoHash[i] = -1;
            _cascoHash[HashKey(i0x, i0y)] = i0;
            _cascoHash[HashKey(i1x, i1y)] = i1;
            _cascoHash[HashKey(i2x, i2y)] = i2;

            _largoTriangulos = 0;
            AddTriangle(i0, i1, i2, -1, -1, -1);

            double xp = 0, yp = 0;
            for (int k = 0; k < ids.Length; k++)
            {
                int i = ids[k];
                double x = _coords[2 * i], y = _coords[2 * i + 1];

                // Punto duplicado
                if (k > 0 && Math.Abs(x - xp) <= Epsilon && Math.Abs(y - yp) <= Epsilon) continue;
                // Only the previously visited point is compared, so just neighbours in sorted
                // order are detected as duplicates.
                xp = x; yp = y;

                // Seeds are already part of the first triangle.
                if (i == i0 || i == i1 || i == i2) continue;

                int start = 0;
                int h;
                // Probes buckets from the point's own angle onward until one holds a vertex still
                // on the hull.
                for (h = 0; h < _tamanoHash; h++)
                {
                    int key = (HashKey(x, y) + h) % _tamanoHash;
                    start = _cascoHash[key];
                    if (start != -1 && start != _cascoSiguiente[start]) break;
                }
                // Steps back one vertex so that the forward walk can begin at an edge that may
                // already be visible.
                start = _cascoPrevio[start];
                int e = start, q;

                // Walks to the first hull edge e->q that the point sees (Orient < 0); a full loop
                // with none skips the point.
                while (true)
                {
                    q = _cascoSiguiente[e];
                    if (Orient(x, y, _coords[2 * e], _coords[2 * e + 1], _coords[2 * q], _coords[2 * q + 1]) < 0) break;
                    e = q;
                    if (e == start) { e = -1; break; }
                }
                if (e == -1) continue;

                // The first new triangle covers the visible edge and links to the hull triangle
                // behind it; the new point's hull edge is what TriLegalize returns.
                int t = AddTriangle(e, i, _cascoSiguiente[e], -1, -1, _cascoTriangulo[e]);
                _cascoTriangulo[i] = TriLegalize(t + 2);
                _cascoTriangulo[e] = t;

                int next = _cascoSiguiente[e];
                // Keeps adding triangles while the following edges stay visible, unlinking each
                // vertex passed from the hull.
                while (true)
                {
                    q = _cascoSiguiente[next];
                    if (Orient(x, y, _coords[2 * next], _coords[2 * next + 1], _coords[2 * q], _coords[2 * q + 1]) >= 0) break;
                    t = AddTriangle(next, i, q, _cascoTriangulo[i], -1, _cascoTriangulo[next]);
                    _cascoTriangulo[i] = TriLegalize(t + 2);
                    _cascoSiguiente[next] = next;
                    next = q;
                }

                // Edges behind e can be visible only when the walk stopped at start, so those are
                // added walking backward.
                if (e == start)
                {
                    while (true)
                    {
                        q = _cascoPrevio[e];
                        if (Orient(x, y, _coords[2 * q], _coords[2 * q + 1], _coords[2 * e], _coords[2 * e + 1]) >= 0) break;
                        t = AddTriangle(q, i, e, -1, _cascoTriangulo[e], _cascoTriangulo[q]);
                        TriLegalize(t + 2);
                        _cascoTriangulo[q] = t;
                        _cascoSiguiente[e] = e;
                        e = q;
                    }
                }

                // Splices the point in between e and next, and re-hashes both so later lookups
                // land on current hull vertices.
                _inicioCasco = e;
                _cascoPrevio[i] = e; _cascoSiguiente[e] = i;
                _cascoPrevio[next] = i; _cascoSiguiente[i] = next;
                _cascoHash[HashKey(x, y)] = i;
                _cascoHash[HashKey(_coords[2 * e], _coords[2 * e + 1])] = e;
            }
        }

        /// <summary>
        /// Pseudo-angle in [0,1) times the bucket count, floored; for example, 10 buckets and 0.37
        /// give bucket 3.
        /// </summary>
        private int HashKey(double x, double y) => (int)Math.Floor(PseudoAngle(x - _cx, y - _cy) * _tamanoHash) % _tamanoHash;

        /// <summary>
        /// If the vertex across a's twin lies inside the circumcircle of a's triangle, flips the
        /// shared edge and queues the far edge, popping until the stack empties. Returns al of the
        /// last edge examined.
        /// </summary>
        private int TriLegalize(int a)
        {
            int i = 0, al, ar, bl;

            while (true)
            {
                int b = _semiAristas[a];
                // a0 is the first half-edge of a's triangle, and al the edge ending at a's start.
                int a0 = a - a % 3;
                al = a0 + (a + 2) % 3;

                // A hull edge has no neighbour to flip with.
                if (b == -1)
                {
                    if (i == 0) break;
                    a = _pila[--i];
                    continue;
                }

                int b0 = b - b % 3;
                ar = a0 + (a + 1) % 3;
                bl = b0 + (b + 2) % 3;

                // p0 is opposite edge a, pr and pl are the ends of a, and p1 is opposite a's twin.
                int p0 = _triangulos[al], pr = _triangulos[a], pl = _triangulos[ar], p1 = _triangulos[bl];
                bool illegal = InCircle(_coords[2 * p0], _coords[2 * p0 + 1],
                                        _coords[2 * pr], _coords[2 * pr + 1],
                                        _coords[2 * pl], _coords[2 * pl + 1],
                                        _coords[2 * p1], _coords[2 * p1 + 1]);

                if (illegal)
                {
                    // After the flip both triangles share the diagonal p0-p1.
                    _triangulos[a] = p1;
                    _triangulos[b] = p0;

                    int hbl = _semiAristas[bl];
                    // If bl was a hull edge, its slot is now a, so the hull vertex pointing at bl
                    // is found by walking the hull backward and repointed.
                    if (hbl == -1)
                    {
                        int e = _inicioCasco;
                        do
                        {
                            if (_cascoTriangulo[e] == bl)
                            {
                                _cascoTriangulo[e] = a;
                                break;
                            }
                            e = _cascoPrevio[e];
                        } while (e != _inicioCasco);
                    }
                    Link(a, hbl);
                    Link(b, _semiAristas[al]);
                    Link(al, bl);

                    // The other outer edge of the flipped pair may now be illegal, so it is
                    // queued.
                    int br2 = b0 + (b + 1) % 3;
                    if (i < _pila.Length) _pila[i++] = br2;
                }
                else
                {
                    if (i == 0) break;
                    a = _pila[--i];
                }
            }
            return al;
        }

        /// <summary>
        /// Pairs two half-edges both ways; b = -1 leaves a marked as a hull edge.
        /// </summary>
        private void Link(int a, int b)
        {
            _semiAristas[a] = b;
            if (b != -1) _semiAristas[b] = a;
        }

        /// <summary>
        /// Returns the triangle's first half-edge, a multiple of 3.
        /// </summary>
        private int AddTriangle(int i0, int i1, int i2, int a, int b, int c)
        {
            int t = _largoTriangulos;
            _triangulos[t] = i0; _triangulos[t + 1] = i1; _triangulos[t + 2] = i2;
            Link(t, a); Link(t + 1, b); Link(t + 2, c);
            _largoTriangulos += 3;
            return t;
        }

        /// <summary>
        /// Increases counterclockwise without trigonometry: (-1,0) gives 0, (0,-1) gives 0.25,
        /// (1,0) gives 0.5 and (0,1) gives 0.75. A zero vector gives 0.
        /// </summary>
        private static double PseudoAngle(double dx, double dy)
        {
            double suma = Math.Abs(dx) + Math.Abs(dy);
            if (suma <= 0) return 0;
            double p = dx / suma;
            return (dy > 0 ? 3 - p : 1 + p) / 4;
        }

        /// <summary>
        /// Squared distance; callers only compare values.
        /// </summary>
        private static double Dist(double ax, double ay, double bx, double by)
        {
            double dx = ax - bx, dy = ay - by;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Cross product of q-r and p-r; it is zero when the points are collinear, and the sign
        /// gives the side.
        /// </summary>
        private static double Orient(double px, double py, double qx, double qy, double rx, double ry)
            => (py - ry) * (qx - rx) - (px - rx) * (qy - ry);

        /// <summary>
        /// Determinant test; true means p lies inside the circumcircle of a, b, c for the
        /// orientation used here.
        /// </summary>
        private static bool InCircle(double ax, double ay, double bx, double by,
                                     double cx, double cy, double px, double py)
        {
            double dx = ax - px, dy = ay - py;
            double ex = bx - px, ey = by - py;
            double fx = cx - px, fy = cy - py;
            double ap = dx * dx + dy * dy, bp = ex * ex + ey * ey, cp = fx * fx + fy * fy;
            return dx * (ey * cp - bp * fy) - dy * (ex * cp - bp * fx) + ap * (ex * fy - ey * fx) < 0.0;
        }

        /// <summary>
        /// Squared radius, taken from the circumcentre offset from a.
        /// </summary>
        private static double Circumradius(double ax, double ay, double bx, double by, double cx, double cy)
        {
            double dx = bx - ax, dy = by - ay;
            double ex = cx - ax, ey = cy - ay;
            double bl = dx * dx + dy * dy;
            double cl = ex * ex + ey * ey;
            double den = 0.5 / (dx * ey - dy * ex);
            double x = (ey * bl - dy * cl) * den;
            double y = (dx * cl - ex * bl) * den;
            return x * x + y * y;
        }

        /// <summary>
        /// Same formula as Circumradius, returning the centre in absolute coordinates.
        /// </summary>
        private static void Circumcenter(double ax, double ay, double bx, double by,
                                         double cx, double cy, out double vx, out double vy)
        {
            double dx = bx - ax, dy = by - ay;
            double ex = cx - ax, ey = cy - ay;
            double bl = dx * dx + dy * dy;
            double cl = ex * ex + ey * ey;
            double den = 0.5 / (dx * ey - dy * ex);
            vx = ax + (ey * bl - dy * cl) * den;
            vy = ay + (dx * cl - ex * bl) * den;
        }
    }
}

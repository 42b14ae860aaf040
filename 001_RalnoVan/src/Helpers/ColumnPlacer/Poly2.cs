/*
 * Plan geometry in feet for the placer: an immutable 2D vector, directed edges with a precomputed
 * inward normal, and a simple polygon. The Poly2 constructor removes repeated vertices, forces
 * counter-clockwise order and builds one Edge2 per vertex pair. Because every polygon is CCW, each
 * edge's left-hand normal points inside, and SignedDistance, Contains and IsConvexVertex all rely
 * on that. Bounds and area are computed once in the constructor and never change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.ColumnPlacer
{
    #region Geometría 2D
    /// <summary>
    /// Vector 2D inmutable. Va en pies (unidad interna de la API).
    /// </summary>
    public readonly struct Pt2 : IEquatable<Pt2>
    {
        public static readonly Pt2 Zero = new Pt2(0, 0);

        public double X { get; }
        public double Y { get; }

        public Pt2(double x, double y) { X = x; Y = y; }

        public static Pt2 operator +(Pt2 a, Pt2 b) => new Pt2(a.X + b.X, a.Y + b.Y);
        public static Pt2 operator -(Pt2 a, Pt2 b) => new Pt2(a.X - b.X, a.Y - b.Y);
        public static Pt2 operator *(Pt2 a, double k) => new Pt2(a.X * k, a.Y * k);
        public static Pt2 operator *(double k, Pt2 a) => new Pt2(a.X * k, a.Y * k);
        public static Pt2 operator -(Pt2 a) => new Pt2(-a.X, -a.Y);

        public double Dot(Pt2 o) => X * o.X + Y * o.Y;
        /// <summary>Componente z del producto vectorial. Positiva si <paramref name="o"/> está a la izquierda.</summary>
        public double Cross(Pt2 o) => X * o.Y - Y * o.X;

        public double Length => Math.Sqrt(X * X + Y * Y);
        public double DistanceTo(Pt2 o) => (this - o).Length;

        public Pt2 Normalized()
        {
            double l = Length;
            // Near-zero vectors fall back to the unit X axis instead of dividing by almost zero,
            // so a degenerate edge still gets a usable direction.
            return l < 1e-7 ? new Pt2(1, 0) : new Pt2(X / l, Y / l);
        }

        /// <summary>Rota 90° en sentido antihorario. Con y hacia arriba, esta es la normal «interna» de un polígono CCW.</summary>
        public Pt2 PerpCcw() => new Pt2(-Y, X);

        /// <summary>
        /// Angle from the +X axis in radians, in the range returned by Math.Atan2, -π to π.
        /// </summary>
        public double Angle => Math.Atan2(Y, X);

        public Pt2 Rotated(double rad)
        {
            double c = Math.Cos(rad), s = Math.Sin(rad);
            // Standard counter-clockwise rotation: (1,0) rotated by π/2 gives (0,1), up to
            // rounding.
            return new Pt2(X * c - Y * s, X * s + Y * c);
        }

        /// <summary>
        /// Equality allows a difference of 1e-7 feet on each axis, so points a rounding error apart
        /// compare equal.
        /// </summary>
        public bool Equals(Pt2 other) => Math.Abs(X - other.X) < 1e-7 && Math.Abs(Y - other.Y) < 1e-7;
        public override bool Equals(object? obj) => obj is Pt2 o && Equals(o);
        // Equality is tolerance-based and not transitive, so every point shares one hash code.
        public override int GetHashCode() => 0;
        public override string ToString() => $"({X:F4}, {Y:F4})";
    }

    /// <summary>
    /// Arista dirigida de un polígono CCW y su normal interna, precalculada.
    /// </summary>
    public readonly struct Edge2
    {
        public Pt2 A { get; }
        public Pt2 B { get; }
        public Pt2 Dir { get; }
        /// <summary>Hacia el interior del polígono. Véase <see cref="SignedDistance"/>.</summary>
        public Pt2 InwardNormal { get; }
        public double Length { get; }

        internal Edge2(Pt2 a, Pt2 b)
        {
            A = a;
            B = b;
            // The direction is computed before the normal because the normal is only the direction
            // turned 90° counter-clockwise.
            Pt2 d = b - a;
            Length = d.Length;
            Dir = d.Normalized();
            InwardNormal = Dir.PerpCcw();   // para CCW, ccw es la normal hacia la izquierda = interior
        }

        /// <summary>Positiva si P está dentro respecto a esta arista.</summary>
        public double SignedDistance(Pt2 p) => (p - A).Dot(InwardNormal);

        public Pt2 ClosestPoint(Pt2 p)
        {
            if (Length < 1e-7) return A;
            // t is the projection of p onto the edge, measured from A; it is clamped to [0,
            // Length] so the result always stays on the segment.
            double t = (p - A).Dot(Dir);
            if (t <= 0) return A;
            if (t >= Length) return B;
            return A + Dir * t;
        }
    }

    /// <summary>
    /// Polígono simple (sin cruces) en planta, normalizado a sentido antihorario.
    /// </summary>
    public sealed class Poly2
    {
        private readonly Pt2[] _vertices;
        private readonly Edge2[] _edges;

        public IReadOnlyList<Pt2> Vertices => _vertices;
        public IReadOnlyList<Edge2> Edges => _edges;

        public double MinX { get; }
        public double MaxX { get; }
        public double MinY { get; }
        public double MaxY { get; }
        public double Area { get; }

        public double BoundsWidth => MaxX - MinX;
        public double BoundsHeight => MaxY - MinY;
        public double MinorExtent => Math.Min(BoundsWidth, BoundsHeight);

        public Poly2(IEnumerable<Pt2> vertices)
        {
            if (vertices == null) throw new ArgumentNullException(nameof(vertices));
            // Dedupe runs before the count check, so a list such as A, A, B counts as two distinct
            // vertices and is rejected.
            List<Pt2> pts = Dedupe(vertices.ToList());
            if (pts.Count < 3) throw new ArgumentException("Un polígono necesita al menos 3 vértices distintos.", nameof(vertices));

            double a = SignedArea(pts);
            // Only the order changes; Area keeps the magnitude, so a clockwise input gives the
            // same area as its CCW form.
            if (a < 0) pts.Reverse();           // forzar CCW: la normal interna de cada arista depende de ello
            Area = Math.Abs(a);

            _vertices = pts.ToArray();
            _edges = new Edge2[_vertices.Length];
            // The modulo closes the ring: the last edge runs from the final vertex back to the
            // first.
            for (int i = 0; i < _vertices.Length; i++)
                _edges[i] = new Edge2(_vertices[i], _vertices[(i + 1) % _vertices.Length]);

            MinX = _vertices.Min(p => p.X);
            MaxX = _vertices.Max(p => p.X);
            MinY = _vertices.Min(p => p.Y);
            MaxY = _vertices.Max(p => p.Y);
        }

        /// <summary>Área orientada: > 0 si el polígono está recorrido en sentido antihorario (y hacia arriba).</summary>
        public static double SignedArea(IReadOnlyList<Pt2> pts)
        {
            double s = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Pt2 a = pts[i], b = pts[(i + 1) % pts.Count];
                // Shoelace terms. For the square (0,0),(1,0),(1,1),(0,1) they are 0, 1, 1 and 0,
                // so the sum is 2 and the area is +1.
                s += a.X * b.Y - b.X * a.Y;
            }
            return s / 2.0;
        }

        /// <summary>Ray casting con prueba previa de frontera.</summary>
        public bool Contains(Pt2 p, double tol = 1e-4)
        {
            // Points within tol of an edge count as inside, because ray casting alone gives an
            // uncertain answer for points on the boundary.
            if (DistanceToBoundary(p) <= tol) return true;
            bool inside = false;
            for (int i = 0, j = _vertices.Length - 1; i < _vertices.Length; j = i++)
            {
                Pt2 vi = _vertices[i], vj = _vertices[j];
                // This counts crossings of a horizontal ray from p towards +X. The first test
                // needs one vertex above p.Y and the other not above it, which also skips
                // horizontal edges, so the division never has a zero denominator.
                if ((vi.Y > p.Y) != (vj.Y > p.Y) && p.X < (vj.X - vi.X) * (p.Y - vi.Y) / (vj.Y - vi.Y) + vi.X)
                    inside = !inside;
            }
            return inside;
        }

        public double DistanceToBoundary(Pt2 p)
        {
            double min = double.MaxValue;
            foreach (Edge2 e in _edges)
            {
                double d = p.DistanceTo(e.ClosestPoint(p));
                if (d < min) min = d;
            }
            return min;
        }

        public int NearestEdgeIndex(Pt2 p)
        {
            int best = 0;
            double min = double.MaxValue;
            for (int i = 0; i < _edges.Length; i++)
            {
                double d = p.DistanceTo(_edges[i].ClosestPoint(p));
                // The strict comparison keeps the first edge found when two edges are equally
                // close.
                if (d < min) { min = d; best = i; }
            }
            return best;
        }

        /// <summary>True si el vértice es convexo (gira a la izquierda en el sentido de recorrido).</summary>
        public bool IsConvexVertex(int index)
        {
            int n = _vertices.Length;
            Pt2 prev = _vertices[(index - 1 + n) % n];
            Pt2 cur = _vertices[index];
            Pt2 next = _vertices[(index + 1) % n];
            // The cross product of the incoming and outgoing directions is positive for a left
            // turn, which is convex in a CCW polygon; straight or reflex vertices return false.
            return (cur - prev).Cross(next - cur) > 1e-7;
        }

        /// <summary>
        /// The index wraps, so the incoming edge of vertex 0 is the last edge.
        /// </summary>
        public Edge2 IncomingEdge(int index) => _edges[(index - 1 + _edges.Length) % _edges.Length];
        public Edge2 OutgoingEdge(int index) => _edges[index];

        /// <summary>
        /// Intersección propia (estricta) de dos segmentos. Dos segmentos que solo comparten un
        /// extremo, que es lo habitual en dos aristas contiguas, no se consideran cruzados.
        /// </summary>
        public static bool SegmentsProperlyCross(Pt2 p1, Pt2 p2, Pt2 q1, Pt2 q2)
        {
            double d1 = (q2 - q1).Cross(p1 - q1);
            double d2 = (q2 - q1).Cross(p2 - q1);
            double d3 = (p2 - p1).Cross(q1 - p1);
            double d4 = (p2 - p1).Cross(q2 - p1);
            // Each segment must have its two endpoints strictly on opposite sides of the other
            // segment's line, with a 1e-12 margin, so touching, shared endpoints and collinear
            // overlap all return false.
            return ((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12))
                && ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12));
        }

        private static List<Pt2> Dedupe(List<Pt2> pts)
        {
            var res = new List<Pt2>(pts.Count);
            foreach (Pt2 p in pts)
            {
                if (res.Count > 0 && res[res.Count - 1].DistanceTo(p) < 1e-6) continue;
                res.Add(p);
            }
            while (res.Count > 1 && res[0].DistanceTo(res[res.Count - 1]) < 1e-6) res.RemoveAt(res.Count - 1);
            return res;
        }
    }
    #endregion
}

/*
 * Models plan geometry: points, axis-aligned boxes, and outlines made of an exterior polygon with
 * holes. Footprint.Create validates the exterior and then caches the bounds and the edge list of
 * the exterior and holes. That cache is built only there, so later edits to Exterior or Huecos do
 * not reach the bounds or DistanceToEdge. Containment uses even-odd ray casting on the exterior
 * and treats any point inside a hole as outside. Room2 repeats the same test directly on its own
 * lists. Placement holds position, state and type data, and Clone copies all of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;

namespace Electrical.Catalog
{
    /// <summary>Punto 2D en planta.</summary>
    public readonly struct Point2D
    {
        public double X { get; }
        public double Y { get; }
        public Point2D(double a, double c) { X = a; Y = c; }
        /// <summary>
        /// Euclidean distance; for example, (0,0) to (3,4) gives 5.
        /// </summary>
        public double DistanceTo(Point2D a) { double c = X - a.X, d = Y - a.Y; return Math.Sqrt(c * c + d * d); }
    }

    /// <summary>Caja delimitadora 2D.</summary>
    public sealed class BoundingBox
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        /// <summary>
        /// Nothing keeps Min below Max: with MinX greater than MaxX, Ancho is negative and Contains
        /// rejects every point.
        /// </summary>
        public double Ancho => MaxX - MinX;
        public double Alto => MaxY - MinY;
        public double Area => Ancho * Alto;
        public Point2D Centro => new Point2D((MinX + MaxX) / 2.0, (MinY + MaxY) / 2.0);
        /// <summary>
        /// The bounds are inclusive, so a point lying exactly on an edge counts as inside.
        /// </summary>
        public bool Contains(Point2D a) => a.X >= MinX && a.X <= MaxX && a.Y >= MinY && a.Y <= MaxY;
        /// <summary>
        /// The margin c widens each side by c; for example, a box from 0 to 10 with c = 0.5 accepts
        /// x = 10.4, and a negative c shrinks the box instead.
        /// </summary>
        public bool ContainsWithMargin(Point2D a, double c) => a.X >= MinX - c && a.X <= MaxX + c && a.Y >= MinY - c && a.Y <= MaxY + c;
    }

    /// <summary>
    /// Contorno en planta: polígono exterior más huecos (columnas, tiros).
    /// </summary>
    public sealed class Footprint
    {
        public List<Point2D> Exterior { get; set; } = new List<Point2D>();
        public List<List<Point2D>> Huecos { get; set; } = new List<List<Point2D>>();
        /// <summary>
        /// The bounds are set only by ComputeExtents, which runs inside Create.
        /// </summary>
        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }
        public double Ancho => MaxX - MinX;
        public double Alto => MaxY - MinY;

        /// <summary>Construye el modelo a partir del exterior y los huecos, o null si resulta degenerado.</summary>
        public static Footprint Create(List<Point2D> exterior, List<List<Point2D>> huecos)
        {
            // An exterior with fewer than three vertices cannot enclose an area, so it returns
            // null.
            if (exterior == null || exterior.Count < 3) return null;
            // A null hole list becomes an empty one, so the loops over Huecos never enumerate
            // null; individual null holes are skipped by AddEdges, SignedArea and PointInPolygon.
            var contorno = new Footprint { Exterior = exterior, Huecos = huecos ?? new List<List<Point2D>>() };
            contorno.ComputeExtents();
            // A flat outline, such as points all on one horizontal line, has a height of 0 and is
            // rejected.
            return contorno.Ancho <= 1e-6 || contorno.Alto <= 1e-6 ? null : contorno;
        }

        private void ComputeExtents()
        {
            // The bounds come from the exterior only, because holes lie inside it.
            MinX = Exterior.Min(p => p.X);
            MaxX = Exterior.Max(p => p.X);
            MinY = Exterior.Min(p => p.Y);
            MaxY = Exterior.Max(p => p.Y);
            var todos = new List<(Point2D, Point2D)>();
            AddEdges(todos, Exterior);
            foreach (List<Point2D> h in Huecos) AddEdges(todos, h);
            _tramos = todos.ToArray();
        }

        private (Point2D, Point2D)[] _tramos;

        private static void AddEdges(List<(Point2D, Point2D)> destino, List<Point2D> a)
        {
            if (a == null || a.Count < 2) return;
            // The modulo closes the ring: four vertices give four edges, the last one being (a[3],
            // a[0]).
            for (int b = 0; b < a.Count; b++) destino.Add((a[b], a[(b + 1) % a.Count]));
        }

        /// <summary>Área total restando los huecos.</summary>
        public double GetArea()
        {
            // Math.Abs makes the result independent of winding direction; holes are subtracted,
            // and the total is clamped at 0 if they exceed the exterior.
            double area = Math.Abs(SignedArea(Exterior));
            foreach (List<Point2D> h in Huecos) area -= Math.Abs(SignedArea(h));
            return Math.Max(0, area);
        }

        private static double SignedArea(List<Point2D> anillo)
        {
            if (anillo == null || anillo.Count < 3) return 0;
            double area = 0;
            for (int i = 0; i < anillo.Count; i++)
            {
                Point2D p = anillo[i], q = anillo[(i + 1) % anillo.Count];
                // Shoelace sum: for the unit square (0,0),(1,0),(1,1),(0,1) the terms add up to 2,
                // giving an area of 1, while clockwise order gives -1.
                area += p.X * q.Y - q.X * p.Y;
            }
            return area / 2.0;
        }

        /// <summary>Dentro del exterior y fuera de todo hueco.</summary>
        public bool ContainsPoint(Point2D punto)
        {
            if (!PointInPolygon(Exterior, punto)) return false;
            foreach (List<Point2D> h in Huecos) if (PointInPolygon(h, punto)) return false;
            return true;
        }

        private static bool PointInPolygon(List<Point2D> a, Point2D c)
        {
            if (a == null || a.Count < 3) return false;
            bool d = false;
            // f trails e by one, starting at the last vertex, so the first edge checked is (a[0],
            // a[n-1]).
            for (int e = 0, f = a.Count - 1; e < a.Count; f = e++)
            {
                Point2D g = a[e], h = a[f];
                // An edge counts only if it straddles the horizontal line through the point, which
                // also keeps h.Y - g.Y nonzero in the division; each crossing to the right of the
                // point flips d, so an odd count means inside.
                if ((g.Y > c.Y) != (h.Y > c.Y) && c.X < (h.X - g.X) * (c.Y - g.Y) / (h.Y - g.Y) + g.X) d = !d;
            }
            return d;
        }

        /// <summary>
        /// Distancia mínima del punto al borde, contando exterior y huecos (un aparato junto a una columna
        /// también debe contar como pegado). Devuelve 0 si no hay aristas.
        /// </summary>
        public double DistanceToEdge(Point2D a)
        {
            (Point2D, Point2D)[] t = _tramos;
            // A Footprint built with new rather than Create has a null edge array, and 0 is
            // returned for it.
            if (t == null || t.Length == 0) return 0;
            double mejor = double.MaxValue;
            for (int b = 0; b < t.Length; b++)
            {
                double d = DistanceToSegment(a, t[b].Item1, t[b].Item2);
                if (d < mejor) mejor = d;
            }
            return mejor;
        }

        private static double DistanceToSegment(Point2D a, Point2D c, Point2D d)
        {
            // g is the squared length of the segment; a near-zero length is treated as a single
            // point.
            double e = d.X - c.X, f = d.Y - c.Y, g = e * e + f * f;
            if (g < 1e-12) return a.DistanceTo(c);
            // h is the projection of the point onto the segment, clamped to [0,1]. For (5,3)
            // against (0,0)-(10,0), h = 0.5 and the distance is 3; for (-2,0), h clamps to 0 and
            // the distance is 2.
            double h = ((a.X - c.X) * e + (a.Y - c.Y) * f) / g;
            if (h < 0) h = 0; else if (h > 1) h = 1;
            return a.DistanceTo(new Point2D(c.X + h * e, c.Y + h * f));
        }
    }

    /// <summary>Zona 2D con caja delimitadora y nombre.</summary>
    public sealed class Zone
    {
        public BoundingBox Caja { get; set; } = new BoundingBox();
        public string Nombre { get; set; } = StringTable.GetString56();
    }

    /// <summary>
    /// Habitación: nombre, clase, altura y contorno en planta (se comprueban huecos).
    /// </summary>
    public sealed class Room2
    {
        public string Nombre { get; set; } = StringTable.GetString56();
        public CeilingKind Clase { get; set; } = CeilingKind.Falso;
        public double AlturaM { get; set; }

        /// <summary>Contorno en planta y lista opcional de huecos (columnas, tiros) del contorno exterior.</summary>
        public List<Point2D> Exterior { get; set; } = new List<Point2D>();
        public List<List<Point2D>> Huecos { get; set; } = new List<List<Point2D>>();

        public bool ContainsPoint(Point2D punto)
        {
            // Unlike Footprint, this reads the live lists, so edits to Exterior or Huecos take
            // effect immediately.
            if (!PointInPolygon(Exterior, punto)) return false;
            foreach (List<Point2D> h in Huecos) if (PointInPolygon(h, punto)) return false;
            return true;
        }

        private static bool PointInPolygon(List<Point2D> a, Point2D c)
        {
            if (a == null || a.Count < 3) return false;
            bool d = false;
            for (int e = 0, f = a.Count - 1; e < a.Count; f = e++)
            {
                Point2D g = a[e], h = a[f];
                if ((g.Y > c.Y) != (h.Y > c.Y) &&
                    c.X < (h.X - g.X) * (c.Y - g.Y) / (h.Y - g.Y) + g.X) d = !d;
            }
            return d;
        }
    }

    /// <summary>Colocación en planta: posición, malla, estado, tipo y marca de colocación manual.</summary>
    public sealed class Placement
    {
        public Point2D Position { get; set; }
        public Point2D Malla { get; set; }
        public PlacementState Estado { get; set; } = PlacementState.Enposicion;
        public long TipoId { get; set; }
        public bool Manual { get; set; }

        /// <summary>
        /// Only Bloqueada and SinAnfitrion count as not placed; every other state is placed.
        /// </summary>
        public bool SeColoca => Estado != PlacementState.Bloqueada && Estado != PlacementState.SinAnfitrion;

        /// <summary>
        /// Point2D is a struct, so the clone shares no state with the original.
        /// </summary>
        public Placement Clone() => new Placement { Position = Position, Malla = Malla, Estado = Estado, TipoId = TipoId, Manual = Manual };
    }
}

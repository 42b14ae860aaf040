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
        public Point2D(double x, double y) { X = x; Y = y; }
        /// <summary>
        /// Euclidean distance; for example, (0,0) to (3,4) gives 5.
        /// </summary>
        public double DistanceTo(Point2D otro) { double dx = X - otro.X, dy = Y - otro.Y; return Math.Sqrt(dx * dx + dy * dy); }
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
        public bool Contains(Point2D punto) => punto.X >= MinX && punto.X <= MaxX && punto.Y >= MinY && punto.Y <= MaxY;
        /// <summary>
        /// The margin widens each side by margen; for example, a box from 0 to 10 with margen = 0.5
        /// accepts x = 10.4, and a negative margen shrinks the box instead.
        /// </summary>
        public bool ContainsWithMargin(Point2D punto, double margen) => punto.X >= MinX - margen && punto.X <= MaxX + margen && punto.Y >= MinY - margen && punto.Y <= MaxY + margen;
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

        private static void AddEdges(List<(Point2D, Point2D)> destino, List<Point2D> anillo)
        {
            if (anillo == null || anillo.Count < 2) return;
            // The modulo closes the ring: four vertices give four edges, the last one being
            // (anillo[3], anillo[0]).
            for (int i = 0; i < anillo.Count; i++) destino.Add((anillo[i], anillo[(i + 1) % anillo.Count]));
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

        private static bool PointInPolygon(List<Point2D> anillo, Point2D punto)
        {
            if (anillo == null || anillo.Count < 3) return false;
            bool dentro = false;
            // j trails i by one, starting at the last vertex, so the first edge checked is
            // (anillo[0], anillo[n-1]).
            for (int i = 0, j = anillo.Count - 1; i < anillo.Count; j = i++)
            {
                Point2D p = anillo[i], q = anillo[j];
                // An edge counts only if it straddles the horizontal line through the point, which
                // also keeps q.Y - p.Y nonzero in the division; each crossing to the right of the
                // point flips dentro, so an odd count means inside.
                if ((p.Y > punto.Y) != (q.Y > punto.Y) && punto.X < (q.X - p.X) * (punto.Y - p.Y) / (q.Y - p.Y) + p.X) dentro = !dentro;
            }
            return dentro;
        }

        /// <summary>
        /// Distancia mínima del punto al borde, contando exterior y huecos (un aparato junto a una columna
        /// también debe contar como pegado). Devuelve 0 si no hay aristas.
        /// </summary>
        public double DistanceToEdge(Point2D punto)
        {
            (Point2D, Point2D)[] tramos = _tramos;
            // A Footprint built with new rather than Create has a null edge array, and 0 is
            // returned for it.
            if (tramos == null || tramos.Length == 0) return 0;
            double mejor = double.MaxValue;
            for (int i = 0; i < tramos.Length; i++)
            {
                double d = DistanceToSegment(punto, tramos[i].Item1, tramos[i].Item2);
                if (d < mejor) mejor = d;
            }
            return mejor;
        }

        private static double DistanceToSegment(Point2D punto, Point2D inicio, Point2D fin)
        {
            // largo2 is the squared length of the segment; a near-zero length is treated as a
            // single point.
            double dx = fin.X - inicio.X, dy = fin.Y - inicio.Y, largo2 = dx * dx + dy * dy;
            if (largo2 < 1e-12) return punto.DistanceTo(inicio);
            // t is the projection of the point onto the segment, clamped to [0,1]. For (5,3)
            // against (0,0)-(10,0), t = 0.5 and the distance is 3; for (-2,0), t clamps to 0 and
            // the distance is 2.
            double t = ((punto.X - inicio.X) * dx + (punto.Y - inicio.Y) * dy) / largo2;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            return punto.DistanceTo(new Point2D(inicio.X + t * dx, inicio.Y + t * dy));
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

        private static bool PointInPolygon(List<Point2D> anillo, Point2D punto)
        {
            if (anillo == null || anillo.Count < 3) return false;
            bool dentro = false;
            for (int i = 0, j = anillo.Count - 1; i < anillo.Count; j = i++)
            {
                Point2D p = anillo[i], q = anillo[j];
                if ((p.Y > punto.Y) != (q.Y > punto.Y) &&
                    punto.X < (q.X - p.X) * (punto.Y - p.Y) / (q.Y - p.Y) + p.X) dentro = !dentro;
            }
            return dentro;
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

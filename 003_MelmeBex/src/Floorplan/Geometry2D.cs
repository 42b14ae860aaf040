/*
 * Provides the plane geometry used for placement: an immutable vector, an oriented rectangle with
 * local/world conversion and separating-axis overlap, and static polygon tests. Polygon routines
 * treat the point list as closed, pairing each vertex with the previous one, starting from the
 * last. They work for either winding except where the sign of the area is the result. ContainsRect
 * and OverlapsRect combine even-odd point containment, rectangle point containment and parametric
 * segment clipping (SegmentCrossesRect through ClipEdge), so a box is judged against a polygon by
 * both corners and edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Syneno.Motor;

namespace Floorplan
{
    /// <summary>
    /// Immutable value type; every operator returns a new vector.
    /// </summary>
    public readonly struct Vector2D
    {
        public readonly double X;
        public readonly double Y;
        public Vector2D(double x, double y) { X = x; Y = y; }
        public static Vector2D operator +(Vector2D a, Vector2D b) => new Vector2D(a.X + b.X, a.Y + b.Y);
        public static Vector2D operator -(Vector2D a, Vector2D b) => new Vector2D(a.X - b.X, a.Y - b.Y);
        public static Vector2D operator -(Vector2D a) => new Vector2D(-a.X, -a.Y);
        public static Vector2D operator *(Vector2D a, double s) => new Vector2D(a.X * s, a.Y * s);
        public static Vector2D operator *(double s, Vector2D a) => new Vector2D(a.X * s, a.Y * s);
        public double Dot(Vector2D b) => X * b.X + Y * b.Y;
        public double Cross(Vector2D b) => X * b.Y - Y * b.X;
        public double Largo => Math.Sqrt(X * X + Y * Y);
        public Vector2D Normalized()
        {
            double l = Largo;
            // Lengths below 1e-12 return unit +X instead of dividing by zero.
            return l < 1e-12 ? new Vector2D(1, 0) : new Vector2D(X / l, Y / l);
        }
        /// <summary>Perpendicular izquierda.</summary>
        public Vector2D Izquierda => new Vector2D(-Y, X);
        /// <summary>
        /// Rotates counterclockwise; (1, 0) by π/2 gives (0, 1).
        /// </summary>
        public Vector2D Rotated(double radianes)
        {
            double c = Math.Cos(radianes), s = Math.Sin(radianes);
            return new Vector2D(X * c - Y * s, X * s + Y * c);
        }
        public static double Distance(Vector2D a, Vector2D b) => (a - b).Largo;
        public override string ToString() => string.Format("({0:0.###}, {1:0.###})", X, Y);
    }

    /// <summary>
    /// Rectángulo orientado: centro, ancho, fondo y ángulo.
    /// </summary>
    public readonly struct OrientedRect
    {
        public readonly Vector2D Centro;
        /// <summary>Medida sobre el eje local X.</summary>
        public readonly double Ancho;
        /// <summary>Medida sobre el eje local Y.</summary>
        public readonly double Fondo;
        /// <summary>Rotación en radianes; 0 alinea el eje local X con +X.</summary>
        public readonly double Angulo;
        public OrientedRect(Vector2D centro, double ancho, double fondo, double radianes)
        {
            Centro = centro; Ancho = ancho; Fondo = fondo; Angulo = radianes;
        }
        /// <summary>
        /// With Angulo 0, EjeX is (1, 0) and EjeY is (0, 1). EjeY is always EjeX turned +90°, so
        /// the local frame is orthonormal and right-handed.
        /// </summary>
        public Vector2D EjeX => new Vector2D(Math.Cos(Angulo), Math.Sin(Angulo));

        public Vector2D EjeY => new Vector2D(-Math.Sin(Angulo), Math.Cos(Angulo));

        /// <summary>El frente del mueble: −EjeY.</summary>
        public Vector2D Frente => -EjeY;

        /// <summary>Radio del círculo exterior: el test barato que descarta parejas lejanas.</summary>
        public double Radio => 0.5 * Math.Sqrt(Ancho * Ancho + Fondo * Fondo);

        public Vector2D LocalToWorld(double x, double y) => Centro + EjeX * x + EjeY * y;

        /// <summary>
        /// Exact inverse of LocalToWorld because the axes are orthonormal.
        /// </summary>
        public Vector2D WorldToLocal(Vector2D mundo)
        {
            Vector2D d = mundo - Centro;
            return new Vector2D(d.Dot(EjeX), d.Dot(EjeY));
        }

        /// <summary>Las cuatro esquinas en sentido antihorario.</summary>
        public Vector2D[] Corners()
        {
            // Corners go (−,−), (+,−), (+,+), (−,+) in the local frame.
            double mx = Ancho * 0.5, my = Fondo * 0.5;
            return new[] { LocalToWorld(-mx, -my), LocalToWorld(mx, -my), LocalToWorld(mx, my), LocalToWorld(-mx, my) };
        }

        public bool Contains(Vector2D punto, double holgura = 0)
        {
            Vector2D e = WorldToLocal(punto);
            // Positive holgura widens the accepted area on every side; negative shrinks it.
            return Math.Abs(e.X) <= Ancho * 0.5 + holgura && Math.Abs(e.Y) <= Fondo * 0.5 + holgura;
        }

        /// <summary>
        /// Negative growth is clamped at zero size; Ancho 0.01 inflated by −0.01 becomes 0.
        /// </summary>
        public OrientedRect Inflated(double crecimiento) => new OrientedRect(Centro, Math.Max(0, Ancho + 2 * crecimiento), Math.Max(0, Fondo + 2 * crecimiento), Angulo);

        /// <summary>Caja a partir de extremos locales (izquierda, derecha, atrás, adelante).</summary>
        public OrientedRect FromExtents(double izquierda, double derecha, double atras, double adelante)
            => new OrientedRect(LocalToWorld(0.5 * (izquierda + derecha), 0.5 * (atras + adelante)),
                       derecha - izquierda, adelante - atras, Angulo);

        /// <summary>Rotación de una dirección en el plano: atan2(X, −Y).</summary>
        public static double Heading(Vector2D direccion) => Math.Atan2(direccion.X, -direccion.Y);

        /// <summary>
        /// SAT 2D: ¿se solapan las dos cajas más que el margen?
        /// </summary>
        public static bool Overlaps(OrientedRect a, OrientedRect b, double margen = 0.005)
        {
            // Circumcircles that do not touch cannot overlap, which skips the corner work.
            if (Vector2D.Distance(a.Centro, b.Centro) > a.Radio + b.Radio) return false;
            Vector2D[] esquinasA = a.Corners();
            Vector2D[] esquinasB = b.Corners();
            // For two rectangles these four unit axes are the only candidate separating axes, so
            // projections are in plan units.
            foreach (Vector2D eje in new[] { a.EjeX, a.EjeY, b.EjeX, b.EjeY })
            {
                Project(esquinasA, eje, out double aMin, out double aMax);
                Project(esquinasB, eje, out double bMin, out double bMax);
                // An axis separates when the overlap along it is at most margen. Boxes that touch
                // or interpenetrate by up to 5 mm by default count as not overlapping.
                if (aMax - bMin <= margen || bMax - aMin <= margen) return false;
            }
            return true;
        }

        private static void Project(Vector2D[] corners, Vector2D axis, out double min, out double max)
        {
            min = double.MaxValue;
            max = double.MinValue;
            foreach (Vector2D corner in corners)
            {
                double proyeccion = corner.Dot(axis);
                if (proyeccion < min) min = proyeccion;
                if (proyeccion > max) max = proyeccion;
            }
        }
    }

    /// <summary>
    /// Utilidades de geometría plana sobre polígonos y cajas orientadas.
    /// </summary>
    public static class Geometry2D
    {
        /// <summary>Área con signo (positiva si el sentido es antihorario).</summary>
        public static double SignedArea(IReadOnlyList<Vector2D> puntos)
        {
            // Shoelace sum. The unit square (0,0), (1,0), (1,1), (0,1) gives 1; an empty list
            // gives 0.
            double suma = 0;
            for (int i = 0, anterior = puntos.Count - 1; i < puntos.Count; anterior = i++)
                suma += puntos[anterior].X * puntos[i].Y - puntos[i].X * puntos[anterior].Y;
            return suma * 0.5;
        }

        public static Vector2D Centroid(IReadOnlyList<Vector2D> puntos)
        {
            double area = SignedArea(puntos);
            // Near-zero area would divide by zero below, so the plain vertex mean is used; an
            // empty list gives the origin.
            if (Math.Abs(area) < 1e-9)
            {
                Vector2D media = new Vector2D(0, 0);
                foreach (Vector2D punto in puntos) media += punto; // degenerado: promedio, no /0
                return puntos.Count == 0 ? new Vector2D(0, 0) : new Vector2D(media.X / puntos.Count, media.Y / puntos.Count);
            }
            double cx = 0, cy = 0;
            for (int i = 0, anterior = puntos.Count - 1; i < puntos.Count; anterior = i++)
            {
                double cruz = puntos[anterior].X * puntos[i].Y - puntos[i].X * puntos[anterior].Y;
                cx += (puntos[anterior].X + puntos[i].X) * cruz;
                cy += (puntos[anterior].Y + puntos[i].Y) * cruz;
            }
            // The area sign cancels the sign of the sums, so either winding yields the same
            // centroid.
            return new Vector2D(cx / (6 * area), cy / (6 * area));
        }

        /// <summary>Regla par-impar (Jordan): número impar de cruces por la derecha.</summary>
        public static bool ContainsPoint(IReadOnlyList<Vector2D> puntos, Vector2D punto)
        {
            bool dentro = false;
            for (int i = 0, anterior = puntos.Count - 1; i < puntos.Count; anterior = i++)
            {
                Vector2D a = puntos[i], b = puntos[anterior];
                // The straddle test guarantees a.Y ≠ b.Y before dividing. Only crossings strictly
                // right of the point toggle. Points exactly on an edge may land either way.
                if (a.Y > punto.Y != b.Y > punto.Y
                    && punto.X < (b.X - a.X) * (punto.Y - a.Y) / (b.Y - a.Y) + a.X) dentro = !dentro;
            }
            return dentro;
        }

        public static double DistanceToSegment(Vector2D p, Vector2D a, Vector2D b)
        {
            Vector2D ab = b - a;
            double l2 = ab.Dot(ab);
            // The projection is clamped to the segment; a zero-length segment measures to a.
            double t = l2 < 1e-12 ? 0 : Clamp((p - a).Dot(ab) / l2, 0.0, 1.0);
            return Vector2D.Distance(p, a + ab * t);
        }

        public static double DistanceToPolygon(IReadOnlyList<Vector2D> puntos, Vector2D punto)
        {
            // An empty polygon returns double.MaxValue.
            double mejor = double.MaxValue;
            for (int i = 0, anterior = puntos.Count - 1; i < puntos.Count; anterior = i++)
                mejor = Math.Min(mejor, DistanceToSegment(punto, puntos[anterior], puntos[i]));
            return mejor;
        }

        /// <summary>
        /// ¿La caja, encogida por la holgura, queda por completo dentro del contorno?
        /// </summary>
        public static bool ContainsRect(IReadOnlyList<Vector2D> contorno, OrientedRect caja, double holgura = 0.010)
        {
            // Shrinking lets the box touch the contour within the tolerance.
            OrientedRect inward = caja.Inflated(-holgura);
            foreach (Vector2D corner in inward.Corners())
                if (!ContainsPoint(contorno, corner)) return false;
            for (int i = 0, anterior = contorno.Count - 1; i < contorno.Count; anterior = i++)
                if (SegmentCrossesRect(contorno[anterior], contorno[i], inward)) return false; // lado atravesado
            return true;
        }

        /// <summary>¿La caja, encogida por la holgura, invade el polígono?</summary>
        public static bool OverlapsRect(IReadOnlyList<Vector2D> puntos, OrientedRect caja, double holgura = 0.005)
        {
            // The three checks cover a box corner inside the polygon, a polygon vertex inside the
            // box, and edges crossing without either, such as a thin cross.
            OrientedRect inward = caja.Inflated(-holgura);
            foreach (Vector2D corner in inward.Corners())
                if (ContainsPoint(puntos, corner)) return true;
            foreach (Vector2D punto in puntos)
                if (inward.Contains(punto)) return true; // vértice del polígono dentro de la caja
            for (int i = 0, anterior = puntos.Count - 1; i < puntos.Count; anterior = i++)
                if (SegmentCrossesRect(puntos[anterior], puntos[i], inward)) return true; // lado atravesado
            return false;
        }

        /// <summary>
        /// Both ends are moved into the box's frame and the segment parameter 0..1 is clipped
        /// against the four slab sides. It reports a crossing only when a stretch longer than 1e-9
        /// in parameter remains inside.
        /// </summary>
        public static bool SegmentCrossesRect(Vector2D a, Vector2D b, OrientedRect caja)
        {
            Vector2D origin = caja.WorldToLocal(a), end = caja.WorldToLocal(b);
            double hx = caja.Ancho * 0.5, hy = caja.Fondo * 0.5;
            double dx = end.X - origin.X, dy = end.Y - origin.Y;
            double t0 = 0, t1 = 1;
            return ClipEdge(-dx, origin.X + hx, ref t0, ref t1)
                && ClipEdge(dx, hx - origin.X, ref t0, ref t1)
                && ClipEdge(-dy, origin.Y + hy, ref t0, ref t1)
                && ClipEdge(dy, hy - origin.Y, ref t0, ref t1)
                && t1 - t0 > 1e-9;
        }

        public static double Clamp(double valor, double minimo, double maximo) => valor < minimo ? minimo : valor > maximo ? maximo : valor;

        /// <summary>
        /// Each side is the half-plane numerador·t ≤ denominador. A negative numerador is an
        /// entering side and raises t0; a positive one is a leaving side and lowers t1. Either
        /// returns false once the interval empties. A parallel edge keeps the segment only if it
        /// already lies on the inner side.
        /// </summary>
        private static bool ClipEdge(double numerador, double denominador, ref double t0, ref double t1)
        {
            if (Math.Abs(numerador) < 1e-12) return denominador >= 0; // paralelo: dentro si el lado lo admite
            double t = denominador / numerador;
            if (numerador < 0)
            {
                if (t > t1) return false;
                if (t > t0) t0 = t;
            }
            else
            {
                if (t < t0) return false;
                if (t < t1) t1 = t;
            }
            return true;
        }
    }
}

/*
 * Supplies the plan-view geometry used to place formwork clamps: a 2D point and vector, a
 * normalised interval, and routines that test a point against polygon rings, build rectangles and
 * find which stretches along a direction are blocked by those rings. Positions are expressed in a
 * local frame given by an origin, a unit direction and a unit normal, the same frame LadoColumna
 * builds for a column side. Bloqueos appends blocked intervals in that frame to a list owned by
 * the caller. MasCercano picks the closest usable coordinate from a list of free intervals.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Punto o vector 2D en planta; coordenadas en metros.
    /// </summary>
    public readonly struct Punto2
    {
        public Punto2(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }

        public static Punto2 operator +(Punto2 a, Punto2 b) => new Punto2(a.X + b.X, a.Y + b.Y);
        public static Punto2 operator -(Punto2 a, Punto2 b) => new Punto2(a.X - b.X, a.Y - b.Y);
        public static Punto2 operator *(Punto2 a, double k) => new Punto2(a.X * k, a.Y * k);
        /// <summary>
        /// Dot product. With a unit vector it gives the signed length of this vector along it,
        /// which is how Bloqueos and LadoColumna obtain local coordinates.
        /// </summary>
        public double Escalar(Punto2 b) => X * b.X + Y * b.Y;
        public double Largo => Math.Sqrt(X * X + Y * Y);
        public double Distancia(Punto2 b) => (this - b).Largo;

        /// <summary>Vector normalizado; cero si no se puede normalizar.</summary>
        public Punto2 Unitario()
        {
            double l = Largo;
            // Vectors shorter than 1e-12 return (0, 0) instead of dividing by a near-zero length,
            // so a degenerate side gets a zero direction rather than infinities or NaN.
            return l > 1e-12 ? new Punto2(X / l, Y / l) : new Punto2(0, 0);
        }

        public override string ToString() => $"({X:0.####}, {Y:0.####})";
    }

    /// <summary>Intervalo [Desde, Hasta] en una coordenada; Desde siempre ≤ Hasta.</summary>
    public readonly struct Tramo
    {
        public Tramo(double desde, double hasta)
        {
            // Endpoints are ordered here, so Tramo(5, 2) becomes [2, 5] and Largo is never
            // negative.
            Desde = Math.Min(desde, hasta);
            Hasta = Math.Max(desde, hasta);
        }
        public double Desde { get; }
        public double Hasta { get; }
        public double Largo => Hasta - Desde;
        public double Centro => (Desde + Hasta) * 0.5;

        /// <summary>
        /// Si el punto está dentro con el margen indicado. El margen se resta de cada extremo.
        /// </summary>
        public bool Contiene(double s, double margen = 0) => s >= Desde + margen && s <= Hasta - margen;

        public override string ToString() => $"[{Desde:0.####}, {Hasta:0.####}]";
    }

    /// <summary>
    /// Geometría en planta usada para ubicar yugos de encofrado.
    /// </summary>
    public static class Plano2D
    {
        /// <summary>
        /// Si el punto está adentro de los anillos, por paridad de cruces: los huecos son anillos
        /// aparte y se resuelven solos.
        /// </summary>
        public static bool Dentro(IReadOnlyList<IReadOnlyList<Punto2>> anillos, Punto2 p)
        {
            // Even-odd ray cast towards +X. Every ring edge that straddles p.Y and meets the ray
            // right of p flips the flag, across all rings together, so a point in a hole crosses
            // both the outer ring and the hole and ends outside. Example: for the unit square and
            // p = (0.5, 0.5), only the edge at x = 1 is crossed, giving one flip, so p is inside.
            bool dentro = false;
            if (anillos == null) return false;
            foreach (var anillo in anillos)
            {
                // A null ring counts as empty and adds no crossings.
                int n = anillo?.Count ?? 0;
                // j trails i by one and starts at the last vertex, so the closing edge from last
                // to first is included without repeating the first vertex.
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    var a = anillo![i]; var b = anillo[j];
                    // The straddle test excludes edges with equal Y, so the division never has a
                    // zero denominator.
                    if ((a.Y > p.Y) != (b.Y > p.Y) &&
                        p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                        dentro = !dentro;
                }
            }
            return dentro;
        }

        /// <summary>Los cuatro vértices del rectángulo [s0..s1]×[y0..y1] colocado en el plano.</summary>
        public static Punto2[] Rectangulo(Punto2 origen, Punto2 dir, Punto2 normal,
            double s0, double s1, double y0, double y1) => new[]
        {
            origen + dir * s0 + normal * y0,
            origen + dir * s1 + normal * y0,
            origen + dir * s1 + normal * y1,
            origen + dir * s0 + normal * y1,
        };

        /// <summary>
        /// Intervalos a lo largo de <paramref name="dir"/> que quedan bloqueados por los anillos
        /// dentro de la franja [y0..y1]: las partes de los bordes que caen en la franja y los
        /// tramos interiores en sus dos bordes.
        /// </summary>
        public static void Bloqueos(
            Punto2 origen, Punto2 dir, Punto2 normal, double y0, double y1,
            IReadOnlyList<IReadOnlyList<Punto2>> anillos, List<(double desde, double hasta)> destino)
        {
            // Nothing is added when there are no rings or the band is empty or inverted. Results
            // are appended to destino, which is never cleared here.
            if (anillos == null || anillos.Count == 0 || y1 <= y0) return;

            // Cruces de los bordes de los anillos con cada borde de la franja; ordenados, se
            // emparejan de dos en dos para dar los tramos interiores.
            var bordes0 = new List<double>(); var bordes1 = new List<double>();
            foreach (var anillo in anillos)
            {
                int n = anillo?.Count ?? 0;
                // Rings with fewer than three points enclose no area and are skipped.
                if (n < 3) continue;
                for (int i = 0; i < n; i++)
                {
                    // Each edge runs from vertex i to the next one, wrapping to vertex 0, with
                    // coordinates taken relative to origen.
                    var a0 = anillo![i] - origen; var b0 = anillo[(i + 1) % n] - origen;
                    // s is the position along dir and y the offset along normal. These are true
                    // frame coordinates when dir and normal are unit and perpendicular, as in
                    // LadoColumna.
                    double sa = a0.Escalar(dir), ya = a0.Escalar(normal);
                    double sb = b0.Escalar(dir), yb = b0.Escalar(normal);

                    // Each edge contributes its own stretch inside the band plus its crossings of
                    // the two band edges.
                    Recortar(sa, ya, sb, yb, y0, y1, destino);
                    Cruce(sa, ya, sb, yb, y0, bordes0);
                    Cruce(sa, ya, sb, yb, y1, bordes1);
                }
            }
            // Crossings along the two band edges are paired separately, giving the interior spans
            // at y0 and at y1. Overlapping intervals in destino are left unmerged.
            Emparejar(bordes0, destino);
            Emparejar(bordes1, destino);
        }

        /// <summary>Parte del segmento que cae dentro de la franja; lo que queda fuera no se marca.</summary>
        private static void Recortar(double sa, double ya, double sb, double yb, double y0, double y1,
            List<(double desde, double hasta)> destino)
        {
            double ta, tb;
            // An edge parallel to the band is kept whole if its y lies within [y0, y1] inclusive,
            // and dropped otherwise.
            if (Math.Abs(yb - ya) < 1e-12)
            {
                if (ya < y0 || ya > y1) return;
                ta = 0; tb = 1;
            }
            else
            {
                // t1 and t2 are the edge parameters where y reaches y0 and y1. Their order depends
                // on which way the edge runs, so min and max are clamped to [0, 1]. Example: sa =
                // 0, ya = -1, sb = 2, yb = 1 with band [0, 0.5] gives t = 0.5 and 0.75, so [1,
                // 1.5] is added.
                double t1 = (y0 - ya) / (yb - ya), t2 = (y1 - ya) / (yb - ya);
                ta = Math.Max(0, Math.Min(t1, t2));
                tb = Math.Min(1, Math.Max(t1, t2));
                // ta above tb means the edge passes entirely above or below the band.
                if (ta > tb) return;
            }
            double e = sa + (sb - sa) * ta, f = sa + (sb - sa) * tb;
            // Stored with the smaller end first, whichever way the edge runs.
            destino.Add((Math.Min(e, f), Math.Max(e, f)));
        }

        private static void Cruce(double sa, double ya, double sb, double yb, double c, List<double> cortes)
        {
            // Half-open test: one end is at or below c and the other above. A vertex exactly on c
            // where the ring passes through is counted once across its two edges, and the test
            // guarantees ya differs from yb for the division.
            if ((ya <= c && yb > c) || (yb <= c && ya > c))
                cortes.Add(sa + (c - ya) * (sb - sa) / (yb - ya));
        }

        private static void Emparejar(List<double> cortes, List<(double desde, double hasta)> destino)
        {
            // Sorted in place, so the caller's list is reordered. Under the even-odd rule,
            // consecutive pairs of crossings bound the spans inside the rings.
            cortes.Sort();
            // An odd count leaves the last crossing unpaired, and it is dropped.
            for (int i = 0; i + 1 < cortes.Count; i += 2) destino.Add((cortes[i], cortes[i + 1]));
        }

        /// <summary>
        /// Punto de los intervalos libres más cercano a <paramref name="s"/>. Es NaN si no hay
        /// intervalos.
        /// </summary>
        public static double MasCercano(IReadOnlyList<(double desde, double hasta)> libres, double s)
        {
            // NaN comes back when libres is empty. MaxValue as the starting distance lets any
            // interval win.
            double mejor = double.NaN, menor = double.MaxValue;
            foreach (var (desde, hasta) in libres)
            {
                // s is clamped into the interval: s itself if inside, else the nearer end.
                // Example: libres [0, 1] and [3, 4] with s = 2.2 give 1 at distance 1.2 and 3 at
                // distance 0.8, so 3 is returned.
                double x = s < desde ? desde : s > hasta ? hasta : s;
                double d = Math.Abs(x - s);
                // Strict less-than keeps the earlier interval when two are equally close.
                if (d < menor) { menor = d; mejor = x; }
            }
            return mejor;
        }
    }

    /// <summary>
    /// Lado de una columna en planta y la capa a la que pertenece. Coordenadas en metros.
    /// </summary>
    public sealed class LadoColumna
    {
        /// <summary>
        /// These four values start as NaN until assigned.
        /// </summary>
        public double ExtTablonIni { get; set; } = double.NaN;
        public double ExtTablonFin { get; set; } = double.NaN; public double VueloIni { get; set; } = double.NaN; public double VueloFin { get; set; } = double.NaN;
        public LadoColumna(Punto2 inicio, Punto2 fin, Punto2 normal, int capa)
        {
            Inicio = inicio; Fin = fin;
            // A side whose ends coincide gets a zero direction and zero length.
            Direccion = (fin - inicio).Unitario();
            Longitud = inicio.Distancia(fin);
            // La normal es la perpendicular a la dirección, orientada hacia el lado de la
            // normal recibida.
            var n = normal.Unitario();
            // candidata is the direction rotated 90 degrees counter-clockwise. It is flipped when
            // it points away from the given normal, and a zero given normal leaves it unflipped.
            // Example: from (0, 0) to (2, 0) with normal (0, -5), candidata (0, 1) has dot product
            // -1 with (0, -1), so Normal becomes (0, -1).
            var candidata = new Punto2(-Direccion.Y, Direccion.X);
            Normal = candidata.Escalar(n) >= 0 ? candidata : candidata * -1;
            Capa = capa;
        }

        public Punto2 Inicio { get; }
        public Punto2 Fin { get; }
        public Punto2 Direccion { get; }     // normalizada
        public Punto2 Normal { get; }        // normalizada
        public double Longitud { get; }

        /// <summary>Índice de la capa.</summary>
        public int Capa { get; set; }

        /// <summary>
        /// Maps side coordinates back to the plane: s metres along the side from Inicio and y
        /// metres along Normal. For a non-degenerate side, ProyeccionLongitudinal recovers s from
        /// such a point because Direccion and Normal are unit and perpendicular.
        /// </summary>
        public Punto2 En(double s, double y) => Inicio + Direccion * s + Normal * y;
        public double ProyeccionLongitudinal(Punto2 p) => (p - Inicio).Escalar(Direccion);
    }

    /// <summary>
    /// Parámetros geométricos del yugo de encofrado.
    /// </summary>
    public sealed class ParametrosYugo
    {
        /// <summary>Holgura, metros. 2 mm por defecto.</summary>
        public double Holgura { get; set; } = 0.002;
        /// <summary>
        /// Unlike Holgura and ToleranciaEsquina, these lengths start at 0 and SoloForro at false
        /// until set.
        /// </summary>
        public double EspesorTablon { get; set; }
        public double EspesorBarrote { get; set; }
        public double Vuelo { get; set; }
        public double LargoMinimoBarrote { get; set; }
        public bool SoloForro { get; set; }
        /// <summary>
        /// Tolerancia en las esquinas, metros. 2 cm por defecto.
        /// </summary>
        public double ToleranciaEsquina { get; set; } = 0.02;
    }
}

/*
 * Lays a repeating brick pattern over a rectangular wall panel in 2D and sorts the result into
 * kept pieces, joint polygons and, for the lattice pattern, open holes. Colocar asks Red for a
 * rotation angle, two period vectors and the motifs of one cell. It then maps the panel corners
 * into lattice coordinates to find which cells can touch the panel. Each motif rectangle is turned
 * into panel coordinates, clipped by Recortar (four Cortar passes) and measured with Area, and the
 * kept share decides between piece and joint. Mortar strips beside each piece are clipped the same
 * way, and no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.SmartBrick;

/// <summary>
/// Geometría 2D de los patrones de colocación de fábrica. Plano del alzado con u a lo
/// largo del muro y v hacia arriba, u=v=0 en la esquina inferior-izquierda del paño. Cada
/// pieza es un rectángulo de la malla, girado respecto a u según el patrón.
/// </summary>
public static class PatronesLadrillo
{
    /// <summary>
    /// Fracción mínima del área dentro del paño para conservar una pieza. Los recortes
    /// menores se registran como junta.
    /// </summary>
    public const double FraccionMinima = 0.12;

    /// <summary>Hueco entre piezas de la celosía: medio largo de ladrillo.</summary>
    public static double HuecoCelosia(double largo) => largo / 2;

    /// <summary>
    /// Punto de anclaje de la red: centrado en el ancho del paño (en celosía, centrando una
    /// pieza) y a la altura de la junta vertical.
    /// </summary>
    public static (double ancla, double juntaV) Ancla(PatronColocacion patron, double largo,
        double juntaV, double anchoPano) =>
        (patron == PatronColocacion.Celosia ? (anchoPano - largo) / 2 : anchoPano / 2, juntaV);

    /// <summary>Coloca el patrón sobre un paño w×h con el anclaje por defecto.</summary>
    public static AparejoPano Colocar(PatronColocacion patron, double largo, double alto,
        double juntaH, double juntaV, double anchoPano, double altoPano)
    {
        // The default anchor pair goes straight into the second overload, so the lattice origin
        // sits at the vertical joint height; e.g. anchoPano 3 and largo 0.24 give anclaS 1.38 for
        // Celosia and 1.5 for the other patterns.
        var (anclaS, juntaVReal) = Ancla(patron, largo, juntaV, anchoPano);
        return Colocar(patron, largo, alto, juntaH, juntaV, anchoPano, altoPano, anclaS, juntaVReal);
    }

    /// <summary>
    /// Coloca el patrón con un anclaje dado. Devuelve las piezas con fracción suficiente
    /// dentro del paño, las juntas recortadas al paño y, en celosía, los huecos.
    /// </summary>
    public static AparejoPano Colocar(PatronColocacion patron, double largo, double alto,
        double juntaH, double juntaV, double anchoPano, double altoPano,
        double anclaS, double anclaZ)
    {
        var vacio = new AparejoPano();
        // Hiladas has no lattice in Red, which would throw for it, so it returns an empty layout
        // here, as do non-positive brick or panel sizes.
        if (patron == PatronColocacion.Hiladas || largo <= 0 || alto <= 0 || anchoPano <= 0 ||
            altoPano <= 0) return vacio;
        // Negative joints count as zero; a zero joint later yields zero-width strips that the
        // strip loop skips.
        juntaH = Math.Max(0, juntaH);
        juntaV = Math.Max(0, juntaV);
        // p and r are the module pitches, brick plus joint; with the request defaults 0.24+0.015
        // gives 0.255 and 0.09+0.015 gives 0.105.
        double p = largo + juntaH;
        double r = alto + juntaV;
        var (phi, ax, ay, bx, by, motivos) = Red(patron, p, r, largo);
        double CosAngle = Math.Cos(phi), SinAngle = Math.Sin(phi);
        // Determinant of the period vectors, used to solve lattice coordinates by Cramer's rule;
        // with positive p and r every pattern in Red gives a non-zero value, e.g. p·r for
        // Diagonal45 and −2·p·r for Espiga90 and Espiga45.
        double det = ax * by - ay * bx;
        (double, double) ToPlane(double u, double v) =>
            (anclaS + u * CosAngle - v * SinAngle, anclaZ + u * SinAngle + v * CosAngle);
        // p0s/p0m and p0n/p0o collect the smallest and largest lattice indices along the first and
        // second period vectors over the four panel corners.
        double p0s = double.MaxValue, p0m = double.MinValue,
               p0n = double.MaxValue, p0o = double.MinValue;
        foreach (var (s, z) in new[] { (0.0, 0.0), (anchoPano, 0.0), (0.0, altoPano), (anchoPano, altoPano) })
        {
            double sx = s - anclaS, sz = z - anclaZ;
            // Undoes the pattern rotation so the corner is expressed in the pattern frame.
            double lx = sx * CosAngle + sz * SinAngle, ly = -sx * SinAngle + sz * CosAngle;
            // Solves corner = vi·a + vj·b for the fractional cell indices.
            double vi = (lx * by - ly * bx) / det, vj = (ax * ly - ay * lx) / det;
            p0s = Math.Min(p0s, vi); p0m = Math.Max(p0m, vi);
            p0n = Math.Min(p0n, vj); p0o = Math.Max(p0o, vj);
        }
        var resto = new AparejoPano();
        bool hueco = patron == PatronColocacion.Celosia;
        // Franja inferior bajo el ancla de la celosía: se registra como junta una única vez,
        // aparte del bucle.
        if (hueco && anclaZ > 1e-6)
            resto.Juntas.Add(new JuntaPatron
            {
                Contorno = new List<(double, double)>
                {
                    (0, 0), (anchoPano, 0),
                    (anchoPano, Math.Min(anclaZ, altoPano)), (0, Math.Min(anclaZ, altoPano)),
                },
                Ancho = Math.Min(anclaZ, altoPano),
            });
        // Visits every cell in the corner range widened by two on each side, so motifs that start
        // in a neighbouring cell but reach into the panel, such as offset or turned pieces, are
        // not missed; cells wholly outside clip to nothing.
        for (int i = (int)Math.Floor(p0s) - 2; i <= (int)Math.Ceiling(p0m) + 2; i++)
        for (int j = (int)Math.Floor(p0n) - 2; j <= (int)Math.Ceiling(p0o) + 2; j++)
        {
            foreach (var m in motivos)
            {
                // Motif origin in the pattern frame: the cell's lattice point plus the motif
                // offset.
                double u0 = i * ax + j * bx + m.U, v0 = i * ay + j * by + m.V;
                // anchoPiezaM/altoPiezaM: cara u/v de la huella ya con su junta hasta el
                // siguiente módulo.
                double ancho = m.Girado ? alto : largo, alto2 = m.Girado ? largo : alto;
                // A turned motif swaps the brick faces, so along u it carries the vertical joint
                // and along v the horizontal one.
                double anchoPiezaM = ancho + (m.Girado ? juntaV : juntaH);
                double altoPiezaM = alto2 + (m.Girado ? juntaH : juntaV);
                var celda = new List<(double, double)> { ToPlane(u0, v0), ToPlane(u0 + ancho, v0),
                    ToPlane(u0 + ancho, v0 + alto2), ToPlane(u0, v0 + alto2) };
                // The clipped outline may be empty or degenerate; fewer than three vertices counts
                // as zero area.
                var policonos = Recortar(celda, anchoPano, altoPano);
                double area = policonos.Count >= 3 ? Area(policonos) : 0;
                // Measured against the full brick face: a 0.24×0.09 brick has 0.0216, so a piece
                // keeping less than about 0.00259 inside becomes a joint.
                double fraccion = area / (largo * alto);
                if (fraccion >= FraccionMinima)
                {
                    // Insertion point is the centre of the unclipped brick, so trimmed pieces keep
                    // their full-brick centre and report the kept share in FraccionDentro, capped
                    // at 1.
                    var c = ToPlane(u0 + ancho / 2, v0 + alto2 / 2);
                    resto.Ladrillos.Add(new PiezaPatron
                    {
                        Horizontal = c.Item1, Vertical = c.Item2,
                        Giro = phi + (m.Girado ? Math.PI / 2 : 0),
                        Largo = largo, Alto = alto,
                        FraccionDentro = Math.Min(1.0, fraccion),
                    });
                }
                else if (area > 0)
                {
                    // A sliver too small to keep becomes a joint polygon with the larger of the
                    // two joint widths.
                    resto.Juntas.Add(new JuntaPatron
                    {
                        Contorno = policonos,
                        Ancho = Math.Max(juntaH, juntaV),
                    });
                }

                // En celosía, las piezas que quedan enteras por debajo del paño no aportan
                // juntas ni huecos.
                if (hueco && anclaZ + v0 + alto2 <= 1e-9)
                    continue;
                // Each strip is (u0, v0, u1, v1, width) in the pattern frame: outside the lattice,
                // one strip above the piece across the whole module width, which also fills the
                // corner, and one to its right; in the lattice only the strip above the brick,
                // since the side gap is a hole.
                var franjas = hueco
                    ? new List<(double, double, double, double, double)>
                    {
                        (u0, v0 + alto2, u0 + ancho, v0 + altoPiezaM, altoPiezaM - alto2),
                    }
                    : new List<(double, double, double, double, double)>
                    {
                        (u0, v0 + alto2, u0 + anchoPiezaM, v0 + altoPiezaM, altoPiezaM - alto2),
                        (u0 + ancho, v0, u0 + anchoPiezaM, v0 + alto2, anchoPiezaM - ancho),
                    };

                // The hole runs from the brick's right end to the next lattice point, ax further
                // along u, over the module height; Celosia has phi 0, so pattern and panel axes
                // coincide and the box is clipped directly.
                if (hueco)
                {
                    // Rectángulo del hueco entre la pieza y la siguiente de la fila.
                    double x0 = Math.Max(0, anclaS + u0 + ancho), x1 = Math.Min(anchoPano, anclaS + u0 + ax);
                    double z0 = Math.Max(0, anclaZ + v0), z1 = Math.Min(altoPano, anclaZ + v0 + altoPiezaM);
                    // Holes thinner than 1e-3 in either direction after clipping are dropped.
                    if (x1 - x0 > 1e-3 && z1 - z0 > 1e-3)
                        resto.Huecos.Add((x0, z0, x1, z1));
                }

                foreach (var (aU0, aV0, aU1, aV1, anchoTang) in franjas)
                {
                    if (anchoTang <= 1e-6) continue;
                    var cru = Recortar(
                        Rectangulo(ToPlane, aU0, aV0, aU1, aV1),
                        anchoPano, altoPano);
                    // Strips that fall outside the panel or collapse to a line are dropped.
                    if (cru.Count < 3 || Area(cru) <= 1e-8) continue;
                    resto.Juntas.Add(new JuntaPatron
                    {
                        Contorno = cru,
                        Ancho = anchoTang,
                    });
                }
            }
        }
        return resto;
    }

    /// <summary>
    /// One piece of a cell: its offset from the cell's lattice point in the pattern frame and
    /// whether it is laid turned by 90°.
    /// </summary>
    private readonly struct Motivo
    {
        public Motivo(double u, double v, bool girado) { U = u; V = v; Girado = girado; }
        public double U { get; }
        public double V { get; }
        public bool Girado { get; }
    }

    /// <summary>
    /// Red del patrón: giro φ, vectores de periodo (ax,ay),(bx,by) en el módulo p×r y
    /// motivos de cada celda; en las espigas una de las piezas va girada 90°.
    /// </summary>
    private static (double phi, double ax, double ay, double bx, double by, Motivo[] motivos) Red(
        PatronColocacion patron, double p, double r, double largo) => patron switch
        {
            PatronColocacion.Diagonal45 => (Math.PI / 4, p, 0, p / 2, r, new[] { new Motivo(0, 0, false) }),
            PatronColocacion.Espiga90 => (0, r, r, p, -p, new[] { new Motivo(0, 0, false), new Motivo(p, r - p, true) }),
            PatronColocacion.Espiga45 => (-Math.PI / 4, r, r, p, -p, new[] { new Motivo(0, 0, false), new Motivo(p, r - p, true) }),
            PatronColocacion.EspigaDoble45 => (-Math.PI / 4, 2 * r, 2 * r, p, -p,
                new[] { new Motivo(0, 0, false), new Motivo(0, r, false), new Motivo(p, 2 * r - p, true), new Motivo(p + r, 2 * r - p, true) }),
            PatronColocacion.Celosia => (0, largo + HuecoCelosia(largo), 0,
                (largo + HuecoCelosia(largo)) / 2, r, new[] { new Motivo(0, 0, false) }),
            _ => throw new ArgumentOutOfRangeException(nameof(patron)),
        };

    /// <summary>
    /// Maps the four corners of a pattern-frame rectangle through the given plane function, in the
    /// same order as the brick cells.
    /// </summary>
    private static List<(double u, double v)> Rectangulo(Func<double, double, (double, double)> plano,
        double u0, double v0, double u1, double v1) =>
        new() { plano(u0, v0), plano(u1, v0), plano(u1, v1), plano(u0, v1) };

    /// <summary>Recorte del polígono por los cuatro semiplanos del paño.</summary>
    public static List<(double u, double v)> Recortar(IReadOnlyList<(double u, double v)> poligono,
        double ancho, double alto)
    {
        // Clips in turn against u ≥ 0, u ≤ ancho, v ≥ 0 and v ≤ alto on a copy of the input; a
        // polygon wholly outside ends up empty.
        var p = poligono.ToList();
        p = Cortar(p, q => q.u, 0, mayor: true);
        p = Cortar(p, q => q.u, ancho, mayor: false);
        p = Cortar(p, q => q.v, 0, mayor: true);
        p = Cortar(p, q => q.v, alto, mayor: false);
        return p;
    }

    private static List<(double u, double v)> Cortar(List<(double u, double v)> poligono,
        Func<(double u, double v), double> Axis, double limite, bool mayor)
    {
        // Points exactly on the limit count as inside.
        bool dentro((double u, double v) q) => mayor ? Axis(q) >= limite : Axis(q) <= limite;
        (double, double) inter((double u, double v) p, (double u, double v) q)
        {
            // Only reached for an edge with one end inside and the other strictly outside, so the
            // denominator is never zero.
            double t = (limite - Axis(p)) / (Axis(q) - Axis(p));
            return (p.u + (q.u - p.u) * t, p.v + (q.v - p.v) * t);
        }
        var salida = new List<(double, double)>();
        if (poligono.Count == 0) return salida;
        // Starting from the last vertex makes the closing edge get processed as well.
        var previo = poligono[poligono.Count - 1];
        foreach (var actual in poligono)
        {
            // Per edge: both inside adds the end point; entering adds the crossing and the end
            // point; leaving adds only the crossing; both outside adds nothing.
            bool inA = dentro(actual), inP = dentro(previo);
            if (inA)
            {
                if (!inP) salida.Add(inter(previo, actual));
                salida.Add(actual);
            }
            else if (inP) salida.Add(inter(previo, actual));
            previo = actual;
        }
        return salida;
    }

    /// <summary>Área por shoelace (valor absoluto).</summary>
    public static double Area(IReadOnlyList<(double u, double v)> p)
    {
        double a = 0;
        // Sums cross products of consecutive vertices, wrapping from the last back to the first;
        // the absolute value makes orientation irrelevant, and an empty list gives 0.
        for (int i = 0; i < p.Count; i++)
        {
            var (x0, y0) = p[i];
            var (x1, y1) = p[(i + 1) % p.Count];
            a += x0 * y1 - x1 * y0;
        }
        return Math.Abs(a) / 2;
    }

    /// <summary>Todos los patrones seleccionables, en el orden de la interfaz.</summary>
    public static readonly PatronColocacion[] Todos =
    {
        PatronColocacion.Hiladas, PatronColocacion.Diagonal45, PatronColocacion.Espiga45,
        PatronColocacion.EspigaDoble45, PatronColocacion.Espiga90, PatronColocacion.Celosia,
    };
}

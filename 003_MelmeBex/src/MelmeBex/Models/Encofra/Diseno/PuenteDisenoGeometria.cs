/*
 * Places stud rows, supports and ties as distances along a side, and models each side as a curve
 * parametrised by length s with a perpendicular offset y. SegmentoSeccion holds the raw points of
 * a straight, polyline or arc segment. LadoCurvo builds cumulative lengths and averaged vertex
 * normals from those points, so a point on any parallel layer is Punto(s) + Normal(s)·y.
 * RepartoViga's spacing methods work only with lengths. Its geometric helpers project points onto
 * that parameter and derive widths, length ratios and sagitta for offset layers. PiezaFija and
 * CruceYugo are immutable holders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Reparte las filas de barrote, los apoyos y los tirantes a lo largo de un lado (recto,
    /// arco o formado por varios segmentos) y da, a partir de una curva de entrada, la
    /// geometría de cada capa paralela.
    /// </summary>
    public static class RepartoViga
    {
        // ===== Barrotes =====

        /// <summary>
        /// Posiciones de las filas de barrote a lo largo de un lado de longitud <paramref name="ultimo"/>.
        /// Si el lado no llega al 90 % del largo del barrote, una sola fila al centro. Si no,
        /// los extremos y las piezas fijas parten el lado en módulos (los puntos más cercanos
        /// que un largo se funden, prevaleciendo el fijo) y cada módulo se reparte por la
        /// separación sin dejar tramos más cortos que el largo.
        /// </summary>
        public static List<double> Barrotes(double ultimo, double largo, double separacion, IEnumerable<double> fijas)
        {
            var posiciones = new List<double>();
            // A negative length is treated as 0, so the single row then sits at 0.
            if (ultimo < largo * 0.9)
            {
                posiciones.Add(Math.Max(0.0, ultimo) * 0.5);
                return posiciones;
            }

            // Both ends are always present as non-fixed points. A fixed position is kept only if
            // it lies within half a piece length beyond either end, and it is then clamped into
            // [0, ultimo].
            var puntos = new List<(double Pos, bool Fija)> { (0.0, false), (ultimo, false) };
            if (fijas != null)
                foreach (var f in fijas)
                    if (f > -largo * 0.5 && f < ultimo + largo * 0.5)
                        puntos.Add((Math.Max(0.0, Math.Min(ultimo, f)), true));
            puntos.Sort((x, y) => x.Pos.CompareTo(y.Pos));

            // Each point is compared with the last point kept. If it is closer than largo, it is
            // dropped, unless it is fixed and the kept point is not, in which case it replaces the
            // kept point. A chain of close points therefore collapses to a single row.
            var depurados = new List<(double Pos, bool Fija)>();
            foreach (var p in puntos)
            {
                if (depurados.Count > 0 && p.Pos - depurados[depurados.Count - 1].Pos < largo - 1e-9)
                {
                    if (p.Fija && !depurados[depurados.Count - 1].Fija) depurados[depurados.Count - 1] = p;
                }
                else depurados.Add(p);
            }

            for (int i = 0; i < depurados.Count; i++)
            {
                posiciones.Add(depurados[i].Pos);
                if (i == depurados.Count - 1) break;
                var a = depurados[i].Pos;
                var b = depurados[i + 1].Pos;
                var vano = b - a;
                // Each module gets at least vano/separacion divisions, rounded up, but no more
                // than floor(vano/largo), so no piece is shorter than largo. The count is then
                // held within 1..200. Example: vano 10, separacion 3, largo 2 gives ceil(3.33) = 4
                // and floor(5) = 5, so n = 4 and the interior rows fall at 2.5, 5 and 7.5. The
                // 1e-9 terms keep exact multiples exact: vano 9 with separacion 3 gives 3
                // divisions, not 4.
                int n = separacion > 1e-9 ? (int)Math.Ceiling(vano / separacion - 1e-9) : 1;
                if (largo > 1e-9) n = Math.Min(n, (int)Math.Floor(vano / largo + 1e-9));
                n = Math.Max(1, Math.Min(200, n));
                for (int k = 1; k < n; k++) posiciones.Add(a + vano * k / n);
            }
            return posiciones;
        }

        /// <summary>
        /// Posiciones de los apoyos a lo largo del recorrido, ambos extremos inclusive. Con un
        /// recorrido menor que dos huellas, o sin separación, un solo apoyo al centro.
        /// </summary>
        public static List<double> Apoyos(double recorrido, double separacion, double huella)
        {
            recorrido = Math.Max(0.0, recorrido);
            // Both ends are included, so n spans give n + 1 supports. Example: recorrido 10 and
            // separacion 4 give n = ceil(2.5) = 3, with supports at 0, 3.33, 6.67 and 10. The span
            // count is capped at 200.
            if (recorrido < huella * 2 || separacion <= 1e-9) return [recorrido * 0.5];
            int n = Math.Max(1, Math.Min(200, (int)Math.Ceiling(recorrido / separacion - 1e-9)));
            var posiciones = new List<double>();
            for (int i = 0; i <= n; i++) posiciones.Add(recorrido * i / n);
            return posiciones;
        }

        /// <summary>
        /// Tirantes a lo largo de un arriostre, repartidos de forma uniforme de extremo a
        /// extremo, con al menos dos.
        /// </summary>
        public static List<double> Arriostres(double largo, double separacion)
        {
            largo = Math.Max(0.0, largo);
            // Here n counts ties, not spans. Example: largo 10 and separacion 4 give ceil(2.5) + 1
            // = 4 ties at 0, 3.33, 6.67 and 10. The floor of 2 keeps the division by n − 1 from
            // being zero.
            int n = separacion > 1e-9
                ? (int)Math.Ceiling(largo / separacion - 1e-9) + 1
                : 2;
            n = Math.Max(2, Math.Min(400, n));
            return Enumerable.Range(0, n).Select(i => largo * i / (n - 1)).ToList();
        }

        // ===== Curva de cada capa =====

        public static double Parametro(LadoCurvo c, Punto2 p)
        {
            // For an arc, the angle is measured from the arc's midpoint and wrapped into [−π, π].
            // The result is then centred on Longitud/2 and scaled by the radius, and Sentido makes
            // it grow in the arc's own direction. Points past either end give s outside [0,
            // Longitud].
            if (c.EsArco)
            {
                double a = Math.Atan2(p.Y - c.Centro.Y, p.X - c.Centro.X);
                double d = a - c.Angulo(c.Longitud * 0.5);
                while (d > Math.PI) d -= 2 * Math.PI;
                while (d < -Math.PI) d += 2 * Math.PI;
                return c.Longitud * 0.5 + c.Sentido * d * c.Radio;
            }
            // A non-arc curve is sampled roughly every 0.05 length units, using between 50 and
            // 4000 samples. The nearest sample is returned, so the result is approximate and
            // always lies within [0, Longitud].
            int n = Math.Max(50, Math.Min(4000, (int)Math.Ceiling(c.Longitud / 0.05)));
            double best = 0, bestD = double.MaxValue;
            for (int i = 0; i <= n; i++)
            {
                double s = c.Longitud * i / n, d = c.Punto(s).Distancia(p);
                if (d < bestD) { bestD = d; best = s; }
            }
            return best;
        }

        public static double Ancho(LadoCurvo referencia, SeccionColumna seccion)
        {
            // The result is the largest distance from the reference curve to any concrete vertex
            // that projects onto it. Vertices beyond the ends are skipped, and an empty section
            // returns 0. Because Parametro clamps non-arc curves, the range check can only reject
            // points for arcs.
            double angosto = 0, s0 = referencia.Longitud;
            foreach (var pts in seccion.Concreto)
                foreach (var p in pts)
                {
                    var s = Parametro(referencia, p);
                    if (s < -1e-6 || s > s0 + 1e-6) continue;
                    angosto = Math.Max(angosto, referencia.Punto(Math.Max(0, Math.Min(s0, s))).Distancia(p));
                }
            return angosto;
        }

        public static double FactorLargo(LadoCurvo c, double y)
        {
            // The result is the ratio of the offset layer's radius to the reference radius. With
            // radius 2 and y = 0.5, it is 1.25 for a convex side and 0.75 for a concave one. The
            // floor of 1e-6 keeps it positive. Straight and polyline sides return 1.
            if (!c.EsArco || c.Radio <= 1e-9) return 1;
            double radioC = c.Convexo ? c.Radio + y : c.Radio - y;
            return Math.Max(radioC, 1e-6) / c.Radio;
        }

        public static double Sagita(LadoCurvo c, double s0, double s1, double y)
        {
            // Measures how far the offset layer at the middle of [s0, s1] stands from the chord's
            // midpoint, along the normal there. A negative value is clamped to 0.
            double sm = (s0 + s1) * 0.5;
            var mitadDelArco = (c.En(s0, y) + c.En(s1, y)) * 0.5;
            return Math.Max(0.0, (c.En(sm, y) - mitadDelArco).Escalar(c.Normal(sm)));
        }
    }

    public sealed class SegmentoSeccion
    {
        /// <summary>
        /// The length is the sum of the chord lengths between consecutive points. For arcs,
        /// LadoCurvo recomputes it as radius × sweep.
        /// </summary>
        SegmentoSeccion(bool esArco, Punto2 centro, double radio, IReadOnlyList<Punto2> puntos)
        {
            EsArco = esArco;
            Centro = centro;
            Radio = radio;
            Puntos = puntos;
            double d = 0;
            for (int i = 1; i < puntos.Count; i++) d += puntos[i].Distancia(puntos[i - 1]);
            Longitud = d;
        }

        public bool EsArco
        {
            get;
        }

        public Punto2 Centro
        {
            get;
        }

        public double Radio
        {
            get;
        }

        public IReadOnlyList<Punto2> Puntos
        {
            get;
        }

        public double Longitud
        {
            get;
        }

        /// <summary>
        /// Only a non-arc segment with exactly two points counts as straight. A polyline with
        /// collinear points does not.
        /// </summary>
        public bool EsRecto => !EsArco && Puntos.Count == 2;

        public Punto2 Inicio => Puntos[0];

        public Punto2 Fin => Puntos[Puntos.Count - 1];

        /// <summary>
        /// The tangents need at least two points, which every factory enforces. Recto stores a
        /// default centre and a zero radius.
        /// </summary>
        public Punto2 TangenteInicio => (Puntos[1] - Puntos[0]).Unitario();

        public Punto2 TangenteFin => (Puntos[Puntos.Count - 1] - Puntos[Puntos.Count - 2]).Unitario();

        public static SegmentoSeccion Recto(Punto2 a, Punto2 b) => new SegmentoSeccion(false, default, 0, [a, b]);

        public static SegmentoSeccion Curva(IReadOnlyList<Punto2> puntos)
        {
            if (puntos == null || puntos.Count < 2)
                throw new ArgumentException("La curva necesita al menos dos puntos.");
            // A two-point curve becomes a straight segment. Otherwise the points are copied into a
            // new list.
            return puntos.Count == 2
                ? Recto(puntos[0], puntos[1])
                : new SegmentoSeccion(false, default, 0, puntos.ToList());
        }

        public static SegmentoSeccion Arco(Punto2 centro, double radio, IReadOnlyList<Punto2> puntos)
        {
            if (puntos == null || puntos.Count < 2)
                throw new ArgumentException("El arco necesita al menos dos puntos.");
            return new SegmentoSeccion(true, centro, radio, puntos.ToList());
        }

        /// <summary>
        /// The arc is sampled in steps no larger than pasoMaximo, with the step floored at 0.001
        /// rad, and in at least 2 steps. Example: a 90° sweep with the 3° default gives 30 steps
        /// and 31 points. When angFin &lt; angIni, the samples run clockwise.
        /// </summary>
        public static SegmentoSeccion ArcoPorAngulos(Punto2 centro, double radio, double angIni, double angFin,
                                                     double pasoMaximo = 3 * Math.PI / 180)
        {
            double barrido = angFin - angIni;
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(barrido) / Math.Max(pasoMaximo, 0.001)));
            var pts = new List<Punto2>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double a = angIni + barrido * i / n;
                pts.Add(centro + new Punto2(Math.Cos(a), Math.Sin(a)) * radio);
            }
            return new SegmentoSeccion(true, centro, radio, pts);
        }
    }

    public sealed class PiezaFija
    {
        public PiezaFija(Punto2[] poligono, bool bloqueaTablones, int capaBarrote)
        {
            Poligono = poligono;
            BloqueaTablones = bloqueaTablones;
            CapaBarrote = capaBarrote;
        }

        public Punto2[] Poligono { get; }

        public bool BloqueaTablones { get; }

        /// <summary>
        /// Capa de barrote que bloquea la pieza; -1 bloquea todas.
        /// </summary>
        public int CapaBarrote { get; }

        /// <summary>
        /// A CapaBarrote of −1 matches every layer.
        /// </summary>
        public bool BloqueaBarrote(int capa) => CapaBarrote == -1 || CapaBarrote == capa;
    }

    public sealed class CruceYugo
    {
        public CruceYugo(int ladoA, int ladoB, Punto2 punto, bool convexa = true)
        {
            LadoA = ladoA;
            LadoB = ladoB;
            Punto = punto;
            Convexa = convexa;
        }

        public int LadoA { get; }

        public int LadoB { get; }

        public Punto2 Punto { get; }

        /// <summary>
        /// Los dos lados forman una esquina saliente.
        /// </summary>
        public bool Convexa { get; }
    }

    public sealed class LadoCurvo
    {
        /// <summary>
        /// _acumulado[i] is the length along the points up to point i. _normales holds one unit
        /// normal per point.
        /// </summary>
        readonly List<double> _acumulado = new List<double>();
        readonly List<Punto2> _normales = new List<Punto2>();

        /// <summary>
        /// Sentido is set only for arcs: +1 when the points run counterclockwise about the centre
        /// and −1 when they run clockwise. All other segments keep 1.
        /// </summary>
        public int Sentido { get; } = 1;

        /// <summary>
        /// Tramos de duela, barrote y junta a lo largo del lado.
        /// </summary>
        public List<Tramo> Duelas { get; } = new List<Tramo>();

        public List<Tramo> Barrotes { get; } = new List<Tramo>();

        public List<double> Juntas { get; } = new List<double>();

        /// <summary>
        /// Coordenadas s de los puntales a lo largo del lado.
        /// </summary>
        public List<double> Puntales { get; } = new List<double>();

        internal LadoCurvo(SegmentoSeccion segmento, int signoExterior)
        {
            Segmento = segmento;
            IReadOnlyList<Punto2> pts = segmento.Puntos;
            _acumulado.Add(0);
            for (int i = 1; i < pts.Count; i++) _acumulado.Add(_acumulado[i - 1] + pts[i].Distancia(pts[i - 1]));
            Longitud = _acumulado[_acumulado.Count - 1];

            // The normal at each vertex averages the right-hand perpendiculars of its adjacent
            // segments. Derecha turns (x, y) into (y, −x). The average is flipped by signoExterior
            // and normalised.
            for (int i = 0; i < pts.Count; i++)
            {
                Punto2 suma = new Punto2(0, 0);
                if (i > 0) suma += Derecha((pts[i] - pts[i - 1]).Unitario());
                if (i < pts.Count - 1) suma += Derecha((pts[i + 1] - pts[i]).Unitario());
                _normales.Add((suma * signoExterior).Unitario());
            }

            if (segmento.EsArco)
            {
                // Sentido comes from the sign of the cross product of the first two radius
                // vectors. The sweep adds up the absolute angles between consecutive radii.
                // Longitud is then replaced by Radio × Barrido, the true arc length instead of the
                // chord sum. The arc is convex when the normal at its midpoint points away from
                // the centre.
                Punto2 r0 = segmento.Inicio - segmento.Centro;
                AnguloInicio = Math.Atan2(r0.Y, r0.X);
                Punto2 r1 = pts[1] - segmento.Centro;
                Sentido = r0.X * r1.Y - r0.Y * r1.X >= 0 ? 1 : -1;
                double barrido = 0;
                for (int i = 1; i < pts.Count; i++)
                {
                    Punto2 a = pts[i - 1] - segmento.Centro, b = pts[i] - segmento.Centro;
                    barrido += Math.Abs(Math.Atan2(a.X * b.Y - a.Y * b.X, a.Escalar(b)));
                }
                Barrido = barrido;
                Longitud = segmento.Radio * barrido;
                Convexo = (Punto(Longitud / 2) - segmento.Centro).Escalar(Normal(Longitud / 2)) > 0;
            }
            else
            {
                // For a polyline, the signed turns at each interior vertex are added. Barrido
                // keeps the magnitude, and Convexo is true when the turning sign agrees with
                // signoExterior. A two-point side has zero turn and counts as convex.
                double ang = 0;
                for (int i = 1; i < pts.Count - 1; i++)
                {
                    Punto2 a = (pts[i] - pts[i - 1]).Unitario(), b = (pts[i + 1] - pts[i]).Unitario();
                    ang += Math.Atan2(a.X * b.Y - a.Y * b.X, a.Escalar(b));
                }
                Barrido = Math.Abs(ang);
                Convexo = ang * signoExterior >= 0;
            }
        }

        private static Punto2 Derecha(Punto2 d) => new Punto2(d.Y, -d.X);

        public SegmentoSeccion Segmento
        {
            get;
        }

        public bool EsArco => Segmento.EsArco;

        public Punto2 Centro => Segmento.Centro;

        public double Radio => Segmento.Radio;

        public double AnguloInicio
        {
            get;
        }

        public bool Convexo
        {
            get;
        }

        /// <summary>
        /// Giro total del lado entre sus dos extremos.
        /// </summary>
        public double Barrido
        {
            get;
        }

        public double Longitud
        {
            get;
        }

        public bool CierraCirculo
        {
            get;
            internal set;
        }

        public int Capa
        {
            get;
            internal set;
        }

        public bool ConBarrote
        {
            get;
            internal set;
        }

        /// <summary>
        /// This method is only meaningful for arcs. The radius floor avoids a division by zero.
        /// </summary>
        public double Angulo(double s) => AnguloInicio + Sentido * s / Math.Max(Radio, 1e-9);

        public Punto2 Punto(double s)
        {
            if (EsArco)
            {
                double a = Angulo(s);
                return Centro + new Punto2(Math.Cos(a), Math.Sin(a)) * Radio;
            }
            // The point is interpolated inside the segment that contains s. The factor is clamped,
            // so an s outside [0, Longitud] lands on the nearest end point.
            int i = Indice(s);
            Punto2 a0 = Segmento.Puntos[i], b0 = Segmento.Puntos[i + 1];
            double longSeg = _acumulado[i + 1] - _acumulado[i];
            double f = longSeg > 1e-12 ? (s - _acumulado[i]) / longSeg : 0;
            return a0 + (b0 - a0) * Math.Max(0, Math.Min(1, f));
        }

        public Punto2 Normal(double s)
        {
            // The normal is the radial direction, reversed when the stored normal at the start
            // points toward the centre. Its side therefore follows signoExterior.
            if (EsArco)
            {
                double a = Angulo(s);
                Punto2 radial = new Punto2(Math.Cos(a), Math.Sin(a));
                Punto2 radial0 = _normales[0];
                Punto2 dirIni = new Punto2(Math.Cos(AnguloInicio), Math.Sin(AnguloInicio));
                return (dirIni.Escalar(radial0) >= 0) ? radial : radial * -1;
            }
            int i = Indice(s);
            double longSeg = _acumulado[i + 1] - _acumulado[i];
            double f = longSeg > 1e-12 ? (s - _acumulado[i]) / longSeg : 0;
            f = Math.Max(0, Math.Min(1, f));
            // The two vertex normals are blended linearly and renormalised, so the normal turns
            // smoothly across each vertex.
            return (_normales[i] * (1 - f) + _normales[i + 1] * f).Unitario();
        }

        public Punto2 Tangente(double s)
        {
            // The normal is rotated 90°, and a finite difference of ±1e-4 in s orients the result
            // toward increasing s.
            Punto2 n = Normal(s);
            Punto2 t = new Punto2(-n.Y, n.X);
            Punto2 avance = Punto(Math.Min(Longitud, s + 1e-4)) - Punto(Math.Max(0, s - 1e-4));
            return t.Escalar(avance) >= 0 ? t : t * -1;
        }

        public Punto2 En(double s, double y) => Punto(s) + Normal(s) * y;

        public Punto2[] Contorno(double s0, double s1, double y0, double y1, double pasoMaximo)
        {
            // Steps are no longer than pasoMaximo, and an arc additionally gets no more than 3°
            // per step. The result is the outer edge at y1 running forward, followed by the inner
            // edge at y0 in reverse, so the 2n + 2 points go around the band in order.
            int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(s1 - s0) / Math.Max(pasoMaximo, 1e-6)));
            if (EsArco) n = Math.Max(
                n,
                (int)Math.Ceiling(Math.Abs(s1 - s0) / Math.Max(Radio, 1e-9) / (3 * Math.PI / 180)));
            var externo = new List<Punto2>();
            var interno = new List<Punto2>();
            for (int i = 0; i <= n; i++)
            {
                double s = s0 + (s1 - s0) * i / n;
                externo.Add(En(s, y1));
                interno.Add(En(s, y0));
            }
            interno.Reverse();
            return [.. externo, .. interno];
        }

        /// <summary>
        /// This is a linear scan. It returns at most Count − 2, so i + 1 is always a valid index
        /// when the segment has at least two points.
        /// </summary>
        private int Indice(double s)
        {
            int i = 0;
            while (i < _acumulado.Count - 2 && _acumulado[i + 1] < s) i++;
            return i;
        }
    }
}

/*
 * Fills a slab outline with rectangular filler bricks and the joist lines between their rows.
 * Armar checks the inputs, builds an orthonormal frame in the sloped bottom plane (EjeLargo along
 * the joists, EjeAncho across them) and runs Repartir, which walks rows and columns in that
 * plane's (s, t) coordinates. Each cell is tested by Clasificar, which projects the brick's bottom
 * and top faces onto XY and compares that outline with the slab contours. Edge cells go through
 * CortarEnEscuadra, which shrinks them to an axis-aligned rectangle that still classifies as
 * whole. The static helpers need no instance and can be called before Armar.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Ladrillo
{
    /// <summary>
    /// Instances come only from Armar; every property and the Piezas and Viguetas lists are filled
    /// during that call and no other member shown here changes them.
    /// </summary>
    public sealed class MallaAligerante
    {
        /// <summary>
        /// Origen is the point given as puntoFondo on the bottom plane, where s and t are both
        /// zero.
        /// </summary>
        public Vec3 Origen { get; private set; }
        public Vec3 Normal { get; private set; }
        public Vec3 EjeLargo { get; private set; }
        public Vec3 EjeAncho { get; private set; }
        /// <summary>
        /// Direccion is the unit horizontal joist direction; Perpendicular is its left normal,
        /// flipped by Canonica so x is positive, or y non-negative when x is zero.
        /// </summary>
        public (double x, double y) Direccion { get; private set; }
        public (double x, double y) Perpendicular { get; private set; }

        public double Largo { get; private set; }
        public double Ancho { get; private set; }
        public double Alto { get; private set; }
        public double Vigueta { get; private set; }

        /// <summary>
        /// Contours in XY; Dentro applies the even-odd rule over all of them together, so an inner
        /// contour acts as a hole.
        /// </summary>
        private IReadOnlyList<IReadOnlyList<(double X, double Y)>> _contornos
            = Array.Empty<IReadOnlyList<(double X, double Y)>>();
        private double _tol;
        private double _minLargo;
        private double _minAncho;
        /// <summary>
        /// Grid step used by CortarEnEscuadra to sample an edge cell; Armar defaults it to a
        /// thirtieth of the smaller brick side, e.g. 1 for a 60 by 30 brick.
        /// </summary>
        private double _paso;
        /// <summary>
        /// Distance pulled back from each trimmed side; Armar clamps negative values to zero.
        /// </summary>
        private double _retiro;
        /// <summary>
        /// Target perpendicular coordinate for a joist centre line; null disables phasing, and
        /// _ajusteFase is the minimum retreat below tMin needed before the phase is applied.
        /// </summary>
        private double? _fase;
        private double _ajusteFase;

        private readonly List<PiezaAligerante> _piezas = new List<PiezaAligerante>();

        public List<PiezaAligerante> Piezas
        {
            get { return _piezas; }
        }

        private readonly List<double> _viguetas = new List<double>();

        /// <summary>
        /// Perpendicular coordinates of the joist centre lines, one per row whose joist falls
        /// strictly inside the slab's t range.
        /// </summary>
        public List<double> Viguetas
        {
            get { return _viguetas; }
        }

        public static MallaAligerante Armar(
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> contornos,
            Vec3 puntoFondo,
            Vec3 normal,
            (double x, double y) direccion,
            double largo, double ancho, double alto, double vigueta,
            double tolerancia,
            double minLargo = 0, double minAncho = 0,
            double paso = 0,
            double retiro = 0,
            double? fase = null,
            double ajusteFase = 0)
        {
            if (contornos == null || contornos.Count == 0)
                throw new ArgumentException("La losa no tiene contorno.");
            if (largo <= 0 || ancho <= 0 || alto <= 0 || vigueta < 0)
                throw new ArgumentException("Medidas de ladrillo no válidas.");

            // The normal is turned to point up, and slabs steeper than about 84 degrees (n.Z below
            // 0.1) are rejected because CotaFondo divides by Normal.Z.
            var n = normal.Unitario();
            if (n.Z < 0) n = -n;
            if (n.Z < 0.1)
                throw new ArgumentException("La losa está casi vertical.");

            double dn = Math.Sqrt(direccion.x * direccion.x + direccion.y * direccion.y);
            if (dn < 1e-9) throw new ArgumentException("Dirección de viguetas no válida.");
            var d = (x: direccion.x / dn, y: direccion.y / dn);
            var perp = Canonica((-d.y, d.x));

            // The horizontal direction is lifted onto the plane by choosing z so its dot product
            // with n is zero; for a flat slab ejeL is just (d.x, d.y, 0).
            var ejeL = new Vec3(d.x, d.y, -(n.X * d.x + n.Y * d.y) / n.Z).Unitario();
            // n × ejeL is perpendicular to both, so the two axes form an orthonormal pair in the
            // plane and EnPlano inverts Punto; the flip keeps t increasing toward Perpendicular.
            var ejeA = n.Cross(ejeL).Unitario();
            if (ejeA.X * perp.x + ejeA.Y * perp.y < 0) ejeA = -ejeA;

            var malla = new MallaAligerante
            {
                Origen = puntoFondo,
                Normal = n,
                EjeLargo = ejeL,
                EjeAncho = ejeA,
                Direccion = d,
                Perpendicular = perp,
                Largo = largo,
                Ancho = ancho,
                Alto = alto,
                Vigueta = vigueta,
                _contornos = contornos,
                _tol = tolerancia,
                _minLargo = minLargo,
                _minAncho = minAncho,
                _paso = paso > 0 ? paso : Math.Min(largo, ancho) / 30.0,
                _retiro = Math.Max(0, retiro),
                _fase = fase,
                _ajusteFase = Math.Max(0, ajusteFase)
            };
            // The layout runs once here, so Piezas and Viguetas are complete when the caller gets
            // the instance.
            malla.Repartir();
            return malla;
        }

        /// <summary>
        /// Returns how far one unit of in-plane width moves along the horizontal perpendicular,
        /// using the same frame as Armar: 1 for a flat slab or a slope only along the joists,
        /// smaller when the slab tilts across them, and 1 as a fallback for near-vertical normals
        /// or a zero direction.
        /// </summary>
        public static double FactorAncho(Vec3 normal, (double x, double y) direccion)
        {
            var n = normal.Unitario();
            if (n.Z < 0) n = -n;
            if (n.Z < 0.1) return 1.0;

            double dn = Math.Sqrt(direccion.x * direccion.x + direccion.y * direccion.y);
            if (dn < 1e-9) return 1.0;

            var d = (x: direccion.x / dn, y: direccion.y / dn);
            var perp = Canonica((-d.y, d.x));
            var ejeL = new Vec3(d.x, d.y, -(n.X * d.x + n.Y * d.y) / n.Z).Unitario();
            var ejeA = n.Cross(ejeL).Unitario();
            return Math.Abs(ejeA.X * perp.x + ejeA.Y * perp.y);
        }

        /// <summary>
        /// Example: (-0.6, 0.8) becomes (0.6, -0.8) and (0, -1) becomes (0, 1); the 1e-9 margin
        /// treats a tiny x as zero.
        /// </summary>
        public static (double x, double y) Canonica((double x, double y) v)
        {
            return (v.x < -1e-9 || (Math.Abs(v.x) <= 1e-9 && v.y < 0))
                ? (-v.x, -v.y) : v;
        }

        /// <summary>
        /// Uses the longest edge of the contour with the largest absolute area; an empty list or a
        /// contour with fewer than two points gives (1, 0).
        /// </summary>
        public static (double x, double y) DireccionPrincipal(
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> contornos)
        {
            var mayor = contornos
                .OrderByDescending(c => Math.Abs(Area(c))).FirstOrDefault();
            if (mayor == null || mayor.Count < 2)
                return (1, 0);

            var mejor = ((double x, double y))(1, 0);
            double mejorL = -1;
            for (int i = 0; i < mayor.Count; i++)
            {
                var a = mayor[i];
                var b = mayor[(i + 1) % mayor.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double L = Math.Sqrt(dx * dx + dy * dy);
                if (L > mejorL)
                {
                    mejorL = L;
                    mejor = (dx / L, dy / L);
                }
            }

            // sin 1° is about 0.01745, so an edge within one degree of an axis snaps to (1, 0) or
            // (0, 1).
            double umbral = Math.Sin(1.0 * Math.PI / 180.0);
            if (Math.Abs(mejor.y) < umbral) return (1, 0);
            if (Math.Abs(mejor.x) < umbral) return (0, 1);
            return Canonica(mejor);
        }

        /// <summary>
        /// With no points at all the result stays (MaxValue, MinValue), so min is greater than max.
        /// </summary>
        public static (double min, double max) Extension(
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> contornos,
            (double x, double y) eje)
        {
            double min = double.MaxValue, max = double.MinValue;
            foreach (var c in contornos)
                foreach (var p in c)
                {
                    double v = p.X * eje.x + p.Y * eje.y;
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                }
            return (min, max);
        }

        /// <summary>
        /// Shoelace formula; the sign follows the winding, positive counter-clockwise, which is why
        /// DireccionPrincipal compares absolute values.
        /// </summary>
        private static double Area(IReadOnlyList<(double X, double Y)> c)
        {
            double s = 0;
            for (int i = 0; i < c.Count; i++)
            {
                var b = c[(i + 1) % c.Count];
                s += c[i].X * b.Y - b.X * c[i].Y;
            }
            return s / 2.0;
        }

        /// <summary>
        /// Height of the bottom plane above (x, y), solved from n·(P − Origen) = 0; Armar
        /// guarantees Normal.Z of at least 0.1.
        /// </summary>
        public double CotaFondo(double x, double y)
        {
            return Origen.Z - (Normal.X * (x - Origen.X)
                             + Normal.Y * (y - Origen.Y)) / Normal.Z;
        }

        public Vec3 Punto(double s, double t)
        {
            return Origen + EjeLargo * s + EjeAncho * t;
        }

        /// <summary>
        /// Lifts (x, y) vertically onto the plane before projecting, so the result belongs to the
        /// plane point above that XY position and Punto(s, t) gives it back.
        /// </summary>
        public (double s, double t) EnPlano(double x, double y)
        {
            var d = new Vec3(x, y, CotaFondo(x, y)) - Origen;
            return (d.Dot(EjeLargo), d.Dot(EjeAncho));
        }

        /// <summary>
        /// Corners run s0t0, s1t0, s1t1, s0t1, counter-clockwise in (s, t).
        /// </summary>
        public Vec3[] Esquinas(PiezaAligerante p)
        {
            return new[]
            {
                Punto(p.S0, p.T0), Punto(p.S1, p.T0),
                Punto(p.S1, p.T1), Punto(p.S0, p.T1),
            };
        }

        // Reparto
        private void Repartir()
        {
            // Bounding box of the contour vertices in plane coordinates; a box thinner than the
            // tolerance in either direction leaves no bricks.
            double sMin = double.MaxValue, sMax = double.MinValue;
            double tMin = double.MaxValue, tMax = double.MinValue;
            foreach (var c in _contornos)
                foreach (var p in c)
                {
                    var st = EnPlano(p.X, p.Y);
                    sMin = Math.Min(sMin, st.s); sMax = Math.Max(sMax, st.s);
                    tMin = Math.Min(tMin, st.t); tMax = Math.Max(tMax, st.t);
                }

            if (sMax - sMin <= _tol || tMax - tMin <= _tol) return;

            // Row pitch: one brick width plus one joist.
            double paso = Ancho + Vigueta;

            // Fase: escoge el origen del reparto (eje perpendicular) de
            // modo que una línea de viguetas quede sobre la línea de fase
            // más cercana. Solo se aplica si el retroceso respecto al borde
            // de la losa alcanza el ajuste mínimo.
            double recorteT0 = tMin;
            if (_fase.HasValue && Vigueta > 0)
            {
                // comp is how far the perpendicular coordinate moves per unit of t; EjeLargo has
                // no component along Perpendicular, so Punto(0, t) sits at porFase + t·comp.
                double comp = EjeAncho.X * Perpendicular.x
                            + EjeAncho.Y * Perpendicular.y;
                if (comp > 1e-6)
                {
                    double porFase = Origen.X * Perpendicular.x
                                   + Origen.Y * Perpendicular.y;
                    // Solves for the t of the joist centre at _fase, then backs off a brick width
                    // and half a joist to reach the start of the row below that joist.
                    double objetivo = (_fase.Value - porFase) / comp
                                    - Ancho - Vigueta / 2.0;
                    // Steps down by whole pitches to at or just below tMin; e.g. tMin 0, objetivo
                    // 2.5, paso 1 gives ceil(2.5) = 3 and objetivo −0.5, while an objetivo equal
                    // to tMin stays put because of the 1e-9.
                    objetivo -= paso * Math.Ceiling(
                        (objetivo - tMin) / paso - 1e-9);
                    // Otherwise rows start at tMin and the phase is ignored.
                    if (tMin - objetivo >= _ajusteFase)
                        recorteT0 = objetivo;
                }
            }

            int fila = 0;
            // fila and col count every cell visited, skipped ones included, so they are grid
            // indices rather than piece counts.
            for (double t0 = recorteT0; t0 < tMax - _tol;
                 t0 += paso, fila++)
            {
                double t1 = t0 + Ancho;
                double tv = t1 + Vigueta / 2.0;
                // A joist centre on or outside the t range, within tolerance, is not recorded.
                if (Vigueta > 0 && tv > tMin + _tol && tv < tMax - _tol)
                {
                    var pv = Punto(0, tv);
                    Viguetas.Add(pv.X * Perpendicular.x + pv.Y * Perpendicular.y);
                }

                int col = 0;
                // Columns always start at sMin with no phase; the last one may overrun sMax and is
                // then classified as edge or outside.
                for (double s0 = sMin; s0 < sMax - _tol; s0 += Largo, col++)
                {
                    var pieza = new PiezaAligerante
                    {
                        Fila = fila,
                        Columna = col,
                        S0 = s0, S1 = s0 + Largo,
                        T0 = t0, T1 = t1,
                        CeldaT0 = t0, CeldaT1 = t1
                    };

                    // Classified with a _tol shrink, so overlaps with the outline within tolerance
                    // still count as whole.
                    var estado = Clasificar(pieza.S0, pieza.S1,
                                            pieza.T0, pieza.T1, _tol);
                    // null means the cell is wholly outside the slab.
                    if (estado == null)
                        continue;

                    // Edge cells with no valid trimmed rectangle are dropped; CortarEnEscuadra
                    // rewrites S and T but leaves CeldaT0 and CeldaT1 at the full cell.
                    if (estado == EstadoPieza.Borde && !CortarEnEscuadra(pieza))
                        continue;

                    pieza.Estado = estado.Value;
                    Piezas.Add(pieza);
                }
            }
        }

        private bool CortarEnEscuadra(PiezaAligerante p)
        {
            // La celda se recorta en escuadra, sin diagonales. Se elige el
            // rectángulo válido de mayor área en la rejilla, y luego cada
            // arista se ciñe por bisección al borde.
            int nx = Math.Max(1, (int)Math.Ceiling((p.S1 - p.S0) / _paso - 1e-9));
            int ny = Math.Max(1, (int)Math.Ceiling((p.T1 - p.T0) / _paso - 1e-9));

            // exacto is a near-zero shrink for strict checks, well below both the tolerance and
            // the step.
            double exacto = Math.Min(_tol * 0.05, _paso * 0.001);
            double Pt(int i) { return Math.Min(p.S0 + i * _paso, p.S1); }
            double Pq(int j) { return Math.Min(p.T0 + j * _paso, p.T1); }
            bool Pasa(double a0, double a1, double b0, double b1)
            {
                return Clasificar(a0, a1, b0, b1, exacto) == EstadoPieza.Entera;
            }

            // Celdas de la rejilla que quedan enteras dentro de la losa
            var validas = new bool[nx, ny];
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                {
                    double ra = Pt(i), rb = Pt(i + 1);
                    double qa = Pq(j), qb = Pq(j + 1);
                    // The shrink is capped at 45% of the sub-cell's shorter side so a thin clipped
                    // sub-cell is not shrunk past its own size.
                    double ee = Math.Min(exacto, 0.45 * Math.Min(rb - ra, qb - qa));
                    validas[i, j] = Clasificar(ra, rb, qa, qb, ee) == EstadoPieza.Entera;
                }

            // Largest rectangle of valid sub-cells: for each first column A0, inter keeps the rows
            // valid in every column from A0 to A1, and each run of consecutive true rows is a
            // candidate scored by its real clipped area; the strict comparison keeps the first of
            // equal areas.
            double mejorArea = 0;
            int M0 = -1, M1 = -1, o0 = -1, o1 = -1;
            for (int A0 = 0; A0 < nx; A0++)
            {
                var inter = new bool[ny];
                for (int j = 0; j < ny; j++) inter[j] = true;

                for (int A1 = A0; A1 < nx; A1++)
                {
                    for (int j = 0; j < ny; j++) inter[j] &= validas[A1, j];
                    int j2 = 0;
                    while (j2 < ny)
                    {
                        if (!inter[j2]) { j2++; continue; }
                        int j3 = j2;
                        while (j3 + 1 < ny && inter[j3 + 1]) j3++;
                        double area = (Pt(A1 + 1) - Pt(A0)) * (Pq(j3 + 1) - Pq(j2));
                        if (area > mejorArea)
                        {
                            mejorArea = area;
                            M0 = A0; M1 = A1; o0 = j2; o1 = j3;
                        }
                        j2 = j3 + 1;
                    }
                }
            }

            // No valid sub-cell means the cell has no whole part.
            if (M0 < 0) return false;

            double r0 = Pt(M0);
            double r1 = Pt(M1 + 1);
            double q0 = Pq(o0);
            double q1 = Pq(o1 + 1);

            // Cada arista se extiende como mucho un paso, sin salir de la
            // celda; las siguientes parten de las ya ajustadas.
            r1 = Ajustar(r1, Math.Min(r1 + _paso, p.S1),
                         v => Pasa(r0, v, q0, q1));
            r0 = Ajustar(r0, Math.Max(r0 - _paso, p.S0),
                         v => Pasa(v, r1, q0, q1));
            q1 = Ajustar(q1, Math.Min(q1 + _paso, p.T1),
                         v => Pasa(r0, r1, q0, v));
            q0 = Ajustar(q0, Math.Max(q0 - _paso, p.T0),
                         v => Pasa(r0, r1, v, q1));

            // Los lados recortados se retiran del borde; los que coinciden
            // con la celda se dejan como están.
            if (r1 < p.S1 - 1e-9) r1 -= _retiro;
            if (r0 > p.S0 + 1e-9) r0 += _retiro;
            if (q1 < p.T1 - 1e-9) q1 -= _retiro;
            if (q0 > p.T0 + 1e-9) q0 += _retiro;

            // Minimum sizes are checked after the retreat, so a large retiro can reject a piece
            // that fitted before.
            if (r1 - r0 < _minLargo - 1e-9 || q1 - q0 < _minAncho - 1e-9)
                return false;

            // La confirmación final es sobre el rectángulo retirado.
            if (!Pasa(r0, r1, q0, q1))
                return false;

            // The piece changes only here; on any false return it keeps its cell bounds.
            p.S0 = r0; p.S1 = r1;
            p.T0 = q0; p.T1 = q1;
            return true;
        }

        // Busca por bisección, entre la posición inicial (que pasa) y el
        // límite, la más alejada que aún pasa la prueba. Si el límite ya
        // pasa, se devuelve tal cual.
        private static double Ajustar(double cabe, double limite, Func<double, bool> prueba)
        {
            // A start and limit closer than 1e-12 return the start without calling prueba.
            if (Math.Abs(limite - cabe) >= 1e-12)
            {
                if (prueba(limite)) return limite;

                double aCabe = cabe, aFalla = limite;
                // 14 halvings shrink the bracket 16384 times, so with a step of 1 the edge ends
                // within about 0.00006 of the boundary; the value returned is cabe or a midpoint
                // that passed.
                for (int k = 0; k < 14; k++)
                {
                    double c = (aCabe + aFalla) / 2.0;
                    if (prueba(c)) aCabe = c;
                    else aFalla = c;
                }
                return aCabe;
            }
            return cabe;
        }

        /// <summary>
        /// Entera needs every footprint vertex inside, no contour edge crossing the footprint and
        /// no contour vertex strictly inside it; null needs no vertex inside, no crossing and
        /// nothing enclosed; anything else is Borde. A hole lying wholly under the brick is caught
        /// by envuelveVertice.
        /// </summary>
        private EstadoPieza? Clasificar(double s0, double s1,
                                        double t0, double t1, double encoge)
        {
            var huella = Huella(s0, s1, t0, t1, encoge);

            bool todasDentro = true, algunaDentro = false;
            foreach (var p in huella)
            {
                bool d = Dentro(_contornos, p.X, p.Y);
                todasDentro &= d;
                algunaDentro |= d;
            }

            bool cortaArista = false, envuelveVertice = false;
            foreach (var contorno in _contornos)
            {
                // Scanning stops at the first crossing, since one rules out both Entera and null.
                for (int i = 0; i < contorno.Count && !cortaArista; i++)
                {
                    var a = contorno[i];
                    var b = contorno[(i + 1) % contorno.Count];

                    if (!envuelveVertice && DentroConvexo(huella, a.X, a.Y))
                        envuelveVertice = true;

                    for (int j = 0; j < huella.Count && !cortaArista; j++)
                        cortaArista = SeCortan(a, b, huella[j],
                                               huella[(j + 1) % huella.Count]);
                }
                if (cortaArista) break;
            }

            if (todasDentro && !cortaArista && !envuelveVertice)
                return EstadoPieza.Entera;

            if (!algunaDentro && !cortaArista && !envuelveVertice)
                return null;

            return EstadoPieza.Borde;
        }

        /// <summary>
        /// Footprint of the brick as a solid: the four bottom corners plus the same corners raised
        /// by Alto along the normal, reduced to their convex hull and shrunk toward the vertex
        /// average by encoge.
        /// </summary>
        private List<(double X, double Y)> Huella(
            double s0, double s1, double t0, double t1, double encoge)
        {
            var salto = Normal * Alto;
            var pts = new List<(double X, double Y)>(8);
            foreach (var v in new[]
            {
                Punto(s0, t0), Punto(s1, t0), Punto(s1, t1), Punto(s0, t1)
            })
            {
                pts.Add((v.X, v.Y));
                var q = v + salto;
                pts.Add((q.X, q.Y));
            }
            var casco = Casco(pts);

            double cx = casco.Average(q => q.X), cy = casco.Average(q => q.Y);
            for (int i = 0; i < casco.Count; i++)
            {
                double dx = casco[i].X - cx, dy = casco[i].Y - cy;
                double L = Math.Sqrt(dx * dx + dy * dy);
                // Vertices within 2·encoge of the centre are not moved, so the shrink cannot push
                // a vertex past the centre.
                if (L > encoge * 2)
                    casco[i] = (casco[i].X - dx / L * encoge,
                                casco[i].Y - dy / L * encoge);
            }
            return casco;
        }

        /// <summary>
        /// Even-odd ray casting toward +x over all contours; a point in a hole toggles twice and
        /// reads as outside, and points exactly on an edge may land either way.
        /// </summary>
        public static bool Dentro(
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> contornos,
            double px, double py)
        {
            bool d = false;
            foreach (var c in contornos)
            {
                int n = c.Count;
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    double xi = c[i].X, yi = c[i].Y;
                    double xj = c[j].X, yj = c[j].Y;
                    // The first test excludes horizontal edges, so the division never divides by
                    // zero.
                    if ((yi > py) != (yj > py) &&
                        px < (xj - xi) * (py - yi) / (yj - yi) + xi)
                        d = !d;
                }
            }
            return d;
        }

        /// <summary>
        /// Expects a counter-clockwise hull, as Casco returns; points on the boundary count as
        /// outside because of the &lt;= 0.
        /// </summary>
        private static bool DentroConvexo(
            List<(double X, double Y)> casco, double px, double py)
        {
            for (int i = 0; i < casco.Count; i++)
            {
                var a = casco[i];
                var b = casco[(i + 1) % casco.Count];
                if ((b.X - a.X) * (py - a.Y) - (b.Y - a.Y) * (px - a.X) <= 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Twice the signed area of triangle p, q, r: positive when r lies left of p→q.
        /// </summary>
        internal static double Orientation(
            (double x, double y) p, (double x, double y) q, (double x, double y) r)
        {
            return (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);
        }

        /// <summary>
        /// Only proper crossings count: touching at an endpoint or overlapping collinear segments
        /// gives a zero orientation and returns false.
        /// </summary>
        private static bool SeCortan(
            (double X, double Y) a, (double X, double Y) b,
            (double X, double Y) c, (double X, double Y) d)
        {
            double d1 = Orientation(c, d, a), d2 = Orientation(c, d, b);
            double d3 = Orientation(a, b, c), d4 = Orientation(a, b, d);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0))
                && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        /// <summary>
        /// Same cross product as Orientation, with o as the turning point.
        /// </summary>
        internal static double TurnCross(
            (double x, double y) o, (double x, double y) a, (double x, double y) b)
        {
            return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
        }

        /// <summary>
        /// Convex hull built by sorting and then chaining lower and upper halves; duplicate and
        /// collinear points are dropped and the result is counter-clockwise without repeating its
        /// first point. Fewer than three distinct points come back sorted as they are.
        /// </summary>
        private static List<(double X, double Y)> Casco(
            List<(double X, double Y)> puntos)
        {
            var p = puntos.Distinct()
                .OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
            if (p.Count < 3) return p;

            var inf = new List<(double X, double Y)>();
            foreach (var q in p)
            {
                while (inf.Count >= 2 &&
                       TurnCross(inf[inf.Count - 2], inf[inf.Count - 1], q) <= 1e-12)
                    inf.RemoveAt(inf.Count - 1);
                inf.Add(q);
            }

            // mitad keeps the upper chain from popping points of the lower chain.
            int mitad = inf.Count + 1;
            for (int i = p.Count - 2; i >= 0; i--)
            {
                while (inf.Count >= mitad &&
                       TurnCross(inf[inf.Count - 2], inf[inf.Count - 1], p[i]) <= 1e-12)
                    inf.RemoveAt(inf.Count - 1);
                inf.Add(p[i]);
            }

            // The last point added is p[0] again, the start of the lower chain, so it is removed.
            inf.RemoveAt(inf.Count - 1);
            return inf;
        }
    }
}

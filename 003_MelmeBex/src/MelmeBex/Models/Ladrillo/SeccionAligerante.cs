/*
 * Builds a filler piece's cross-section from a catalog type, a height and a width. Armar is the
 * single builder: De asks for full width with detail, and Cortada asks for another width without
 * it. Armar lays the outline as a counter-clockwise polygon and fits a grid of rectangular cells
 * inside the skin. With detail, it also rounds convex corners and cuts grooves through Contornear
 * and Lado, which emit straight and arc pieces. Puntos samples those pieces back into points, and
 * AreaPoligono turns them into areas. CeldasDe, AnchoMinimo and VentanaDeCorte each rebuild a
 * detailed section to read its counts or vertex positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.SmartBrick;

namespace MelmeBex.Models.Ladrillo
{
    /// <summary>
    /// La sección transversal del aligerante: el contorno exterior, con sus radios y ranuras,
    /// y las celdas interiores. El perfil va centrado en el ancho, con la base en Y=0.
    /// </summary>
    public sealed class SeccionAligerante
    {
        /// <summary>
        /// Upper bound for RetiroDe, which also caps the setback at a sixth of the smaller plan
        /// side: with LargoM 0.12 and AnchoM 0.18 it gives min(0.035, 0.02) = 0.02.
        /// </summary>
        public const double RetiroRecuperable = 0.035; // 3,5 cm.
        /// <summary>
        /// Smallest cell side in metres. Armar drops cell rows and columns until each one reaches
        /// it, and AnchoMinimo reserves it once per column.
        /// </summary>
        public const double CeldaMinima = 0.010;
        /// <summary>
        /// VentanaDeCorte snaps both cut edges to this grid, measured from the piece's left edge.
        /// </summary>
        public const double PasoCorte = 0.005;   // El corte se redondea de 0,5 en 0,5 cm.
        /// <summary>
        /// Smallest allowed distance between a cut edge and any vertex X of the detailed outline or
        /// its cells.
        /// </summary>
        public const double HolguraCorte = 0.001; // 1 mm de holgura.

        /// <summary>
        /// El retiro, acotado a la sexta parte del lado menor de la pieza.
        /// </summary>
        public static double RetiroDe(TipoLadrillo t) => Math.Min(RetiroRecuperable,
            Math.Min(t.LargoM, t.AnchoM) / 6);
        /// <summary>
        /// Copied from t.FormaReal and never from the requested width, so the same shape rules
        /// apply to De and Cortada.
        /// </summary>
        public FormaAligerante Forma { get; private set; }
        public double Ancho { get; private set; }
        public double Alto { get; private set; }

        /// <summary>
        /// El ala de la bovedilla, acotada al lugar que tiene. Cero si no hay ala.
        /// </summary>
        public double AlaAncho { get; private set; }
        /// <summary>
        /// Zero unless the shape is Bovedilla with a catalog flange width; otherwise it is capped
        /// at 35% of the height by AlaAltoDe.
        /// </summary>
        public double AlaAlto { get; private set; }

        /// <summary>
        /// Outer wall thickness from PielDe; Tabique is the catalog partition between neighbouring
        /// cells.
        /// </summary>
        public double Piel { get; private set; }
        public double Tabique { get; private set; }

        /// <summary>Las celdas, ya acotadas al lugar: nunca más largas que el espacio que tienen.</summary>
        public int CeldasAncho { get; private set; }
        /// <summary>
        /// Both counts stay zero when the shape has no cells or when not even one row or column
        /// fits.
        /// </summary>
        public int CeldasAlto { get; private set; }

        /// <summary>
        /// Number of groove positions assigned to all sides; it is set only on the detailed path
        /// with grooves.
        /// </summary>
        public int Rayas { get; private set; }

        /// <summary>
        /// AreaBruta is the plain polygon area. AreaNeta is the sampled, rounded and grooved
        /// outline minus the sampled cell areas, so it is an approximation.
        /// </summary>
        public double AreaBruta { get; private set; }
        public double AreaNeta { get; private set; }

        /// <summary>La sección completa, con el detalle de radios y ranuras.</summary>
        public static SeccionAligerante De(TipoLadrillo t, double alto) => Armar(t, alto, t.AnchoM, true);

        /// <summary>El mismo perfil con el ancho pedido, sin detalle.</summary>
        public static SeccionAligerante Cortada(TipoLadrillo t, double alto, double ancho) => Armar(t, alto, ancho, false);

        /// <summary>
        /// Example: with no catalog skin and TabiqueM 0.004, the value is max(0.0048, 0.006) =
        /// 0.006.
        /// </summary>
        public static double PielDe(TipoLadrillo t)
        {
            // La piel del catálogo; si no la tiene, 1,2 veces el tabique y nunca menos de 6 mm.
            return t.PielM > 0 ? t.PielM : Math.Max(t.TabiqueM * 1.2, 0.006);
        }

        /// <summary>
        /// El ancho del ala, acotado para que el cuerpo conserve al menos 2 cm.
        /// </summary>
        public static double AlaAnchoDe(TipoLadrillo t, double ancho) => 
            t.FormaReal == FormaAligerante.Bovedilla && t.AlaAnchoM > 0 
            ? Math.Min(t.AlaAnchoM, Math.Max(0, (ancho - 0.02) / 2)) : 0;

        /// <summary>
        /// The flange exists only when AlaAnchoM is positive; its height is capped at 35% of the
        /// height, so AlaAltoM 0.05 at alto 0.12 gives 0.042.
        /// </summary>
        public static double AlaAltoDe(TipoLadrillo t, double alto) =>
            t.FormaReal == FormaAligerante.Bovedilla && t.AlaAnchoM > 0 
            ? Math.Min(t.AlaAltoM, alto * 0.35) : 0;

        /// <summary>Las celdas que caben en la sección completa.</summary>
        public static (int Ancho, int Alto) CeldasDe(TipoLadrillo t, double alto)
        {
            // Builds a full detailed section only to read how many cells survived fitting at this
            // height.
            var s = De(t, alto);
            return (s.CeldasAncho, s.CeldasAlto);
        }

        /// <summary>
        /// The smallest width that still holds the cells fitted at full width. It reserves two
        /// skins, the partitions between the columns, and CeldaMinima per column, plus the uncapped
        /// catalog flange on each side. Example: skin 0.008, partition 0.005 and 3 columns give
        /// 0.016 + 0.010 + 0.030 = 0.056. With no columns, the body counts as 0.020, and the result
        /// is never below 0.050.
        /// </summary>
        public static double AnchoMinimo(TipoLadrillo t, double alto)
        {
            double ala = t.FormaReal == FormaAligerante.Bovedilla ? t.AlaAnchoM : 0;
            int celdas = CeldasDe(t, alto).Ancho;
            double acumulado = celdas > 0 ? (2 * PielDe(t)) + ((celdas - 1) * t.TabiqueM) + (celdas * CeldaMinima) : 0.020;
            // Nunca menos de 5 cm.
            return Math.Max(0.050, (2 * ala) + acumulado);
        }

        /// <summary>
        /// Order matters: flange sizes feed the polygon, the polygon feeds AreaBruta and the cell
        /// bounds, and the cell spans are reused as groove spans. Only after that is the outline
        /// built, and AreaNeta needs both the outline and the cells.
        /// </summary>
        private static SeccionAligerante Armar(TipoLadrillo t, double alto, double ancho, bool detalle)
        {
            var s = new SeccionAligerante
            {
                Forma = t.FormaReal,
                Ancho = ancho,
                Alto = alto,
                Piel = PielDe(t),
                Tabique = t.TabiqueM
            };
            // Other shapes keep both flange values at zero, which sends them to the rectangle
            // below.
            if (s.Forma == FormaAligerante.Bovedilla)
            {
                s.AlaAncho = AlaAnchoDe(t, ancho);
                s.AlaAlto = AlaAltoDe(t, alto);
            }

            double mitad = ancho / 2;
            double h = alto;
            double alaAncho = s.AlaAlto > 0 ? s.AlaAncho : 0;
            double alaAlto = s.AlaAlto;

            // El perfil exterior: centrado en el ancho, con la base en Y=0.
            List<(double X, double Y)> @base;
            // A flange with zero width or zero height also falls back to the plain rectangle.
            if (s.Forma != FormaAligerante.Bovedilla || alaAncho <= 0 || alaAlto <= 0)
            {
                // Counter-clockwise from the bottom-left corner. EsConvexo, the inward groove
                // normal in Lado and the arc centres in Contornear all depend on this orientation.
                @base = new List<(double, double)>
                {
                    (-mitad, 0), (mitad, 0), (mitad, h), (-mitad, h)
                };
            }
            else
            {
                // La bovedilla, con el ala abajo, a los dos lados del cuerpo.
                @base = new List<(double, double)>
                {
                    (-mitad, 0), (mitad, 0), (mitad, alaAlto), (mitad - alaAncho, alaAlto),
                    (mitad - alaAncho, h), (-(mitad - alaAncho), h), (-(mitad - alaAncho), alaAlto), (-mitad, alaAlto)
                };
            }

            // Kept as vertices only, before rounding and grooves.
            s.ContornoSimple.AddRange(@base);
            // Abs makes the value independent of the winding direction.
            s.AreaBruta = Math.Abs(AreaPoligono(@base));

            // ── Cavidades ────────────────────────────────────────────────────────────
            // Las celdas del catálogo, quitando filas y columnas hasta que quepan entre la
            // piel y los tabiques.
            var huecosX = new List<(double A, double B)>();
            var huecosY = new List<(double A, double B)>();
            // Shapes Caseton and Recuperable, and types whose EsHueco is false, get no cells.
            if (s.Forma != FormaAligerante.Caseton && s.Forma != FormaAligerante.Recuperable && t.EsHueco)
            {
                // The cell area is the body between the flanges, minus one skin on every side.
                double xa = -(mitad - alaAncho) + s.Piel;
                double xb = (mitad - alaAncho) - s.Piel;
                double y0 = s.Piel, y1 = h - s.Piel;

                // Each loop drops one row or column at a time until the cell side reaches
                // CeldaMinima. Example: a height span of 0.10 with partition 0.008 and 10 rows
                // gives 0.0028. The count falls through 9, 8 and 7 until 6 rows give (0.10 -
                // 0.040) / 6 = 0.010. The assignment inside each test leaves w and cw holding the
                // size for the final count.
                int ca = t.CeldasAncho, cl = t.CeldasAlto;
                double w = 0, cw = 0;
                while (cl > 0 && (cw = (((y1 - y0) - ((cl - 1) * s.Tabique)) / cl)) < CeldaMinima - 1e-9) cl--;
                while (ca > 0 && (w = (((xb - xa) - ((ca - 1) * s.Tabique)) / ca)) < CeldaMinima - 1e-9) ca--;
                // If either count reaches zero, no cells are made and both counts stay zero.
                if (ca > 0 && cl > 0)
                {
                    s.CeldasAncho = ca;
                    s.CeldasAlto = cl;
                    // El radio de las celdas: solo con detalle, y nunca más de la cuarta parte
                    // del lado menor de la celda.
                    double r = detalle ? Math.Min(t.RadioCeldaM, Math.Min(w, cw) / 4) : 0;
                    // huecosX holds one span per column and huecosY one span per row; the groove
                    // step below reuses them as the spans to centre grooves on.
                    for (int i = 0; i < ca; i++) huecosX.Add((xa + (i * (w + s.Tabique)), xa + (i * (w + s.Tabique)) + w));
                    for (int k = 0; k < cl; k++) huecosY.Add((y0 + (k * (cw + s.Tabique)), y0 + (k * (cw + s.Tabique)) + cw));
                    for (int i = 0; i < ca; i++)
                        for (int k = 0; k < cl; k++)
                        {
                            double px = xa + (i * (w + s.Tabique)), py = y0 + (k * (cw + s.Tabique));
                            var lazo = new List<(double, double)>
                            {
                                (px, py), (px + w, py), (px + w, py + cw), (px, py + cw)
                            };
                            // Each cell becomes a closed loop with the same radius on all four
                            // corners and no grooves.
                            s.Celdas.Add(Contornear(lazo, new double[] { r, r, r, r }, new List<double>[4], 0, 0));
                        }
                }
            }

            // ── Radios y ranuras ─────────────────────────────────────────────────────
            var radios = new double[@base.Count];
            // Indexed by side, where side i runs from vertex i to vertex i + 1; a null entry means
            // that side has no grooves.
            var rayas = new List<double>[@base.Count];
            if (detalle)
            {
                // The corner radius is capped at a sixth of the smaller of width and height and,
                // when there is a flange, at a third of its height.
                double arista = Math.Min(t.RadioAristaM, Math.Min(Math.Min(ancho, alto) / 6, alaAlto > 0 ? alaAlto / 3 : double.MaxValue));
                // Only convex corners are rounded; the re-entrant corners where the flange meets
                // the body stay sharp.
                for (int i = 0; i < @base.Count; i++) radios[i] = EsConvexo(@base, i) ? arista : 0;

                if (t.TieneRanuras && s.Forma != FormaAligerante.Caseton)
                {
                    // The groove depth is capped at 40% of the skin.
                    double anch = t.RanuraAnchoM, prof = Math.Min(t.RanuraProfM, s.Piel * 0.4);
                    double xb = mitad - alaAncho;
                    // Sin celdas, el tramo es el que queda entre las pieles.
                    if (huecosX.Count == 0) huecosX.Add((-xb + s.Piel, xb - s.Piel));
                    // Without cells, the span between the skins serves as the single column and
                    // the single row.
                    if (huecosY.Count == 0) huecosY.Add((s.Piel, h - s.Piel));
                    // Positions are measured along each side from its start vertex. The bottom
                    // side starts at -mitad, so mitad is added. The top side runs right to left
                    // from xb, so each span is mirrored as xb - x.
                    var encimaX = EnGrupos(huecosX.Select(c => (c.A + mitad, c.B + mitad)), t.RanurasPorCelda, anch);
                    var debajoX = EnGrupos(huecosX.Select(c => (xb - c.B, xb - c.A)), t.RanurasPorCelda, anch);

                    // For Bloque, the right side runs up from Y=0 and the left side runs down from
                    // h, which is why the row spans are mirrored on side 3.
                    if (s.Forma == FormaAligerante.Bloque)
                    {
                        rayas[0] = encimaX;
                        rayas[1] = EnGrupos(huecosY.Select(f => (f.A, f.B)), t.RanurasLado, anch);
                        rayas[2] = debajoX;
                        rayas[3] = EnGrupos(huecosY.Select(f => (h - f.B, h - f.A)), t.RanurasLado, anch);
                    }
                    else // Las demás formas: solo la cara inferior y la superior
                    {
                        rayas[0] = encimaX;
                        // The top side is side 2 of the rectangle or side 4 of the flanged
                        // polygon.
                        rayas[@base.Count == 8 ? 4 : 2] = debajoX;
                    }
                    // Counts assigned positions, including any that Lado then leaves out because
                    // they touch a side's end.
                    s.Rayas = rayas.Where(x => x != null).Sum(x => x.Count);

                    s.Contorno.AddRange(Contornear(@base, radios, rayas, anch, prof));
                }
                else s.Contorno.AddRange(Contornear(@base, radios, rayas, 0, 0));
            }
            else s.Contorno.AddRange(Contornear(@base, radios, rayas, 0, 0));
            // Both areas are sampled with 16 pieces per arc.
            s.AreaNeta = Area(s.Contorno) - s.Celdas.Sum(Area);
            return s;
        }

        /// <summary>
        /// La ventana del corte redondeada al paso de corte y apartada de los vértices de la
        /// sección por la holgura de corte.
        /// </summary>
        public static (double A, double B) VentanaDeCorte(TipoLadrillo t, double alto, double xa, double xb)
        {
            // Edges are given from the centre line. An edge at the outer face is kept there, and
            // an inner edge is snapped inward: xa rounds up, and xb rounds down. Example: width
            // 0.25 and xa -0.098 give 0.027 / 0.005 = 5.4, which rounds up to 6, so xa becomes
            // 0.030 - 0.125 = -0.095.
            double mitad = t.AnchoM / 2;
            bool haciaA = xa > -mitad + 1e-6, haciaB = xb < mitad - 1e-6;
            xa = haciaA ? (Math.Ceiling(((xa + mitad) / PasoCorte) - 1e-9) * PasoCorte) - mitad : -mitad;
            xb = haciaB ? (Math.Floor(((xb + mitad) / PasoCorte) + 1e-9) * PasoCorte) - mitad : mitad;

            // Vertex X positions come from the detailed full-width section, with arcs sampled at 4
            // pieces each, for the outline and every cell.
            var s = De(t, alto);
            var huecos = Puntos(s.Contorno, 4).Select(p => p.X).Concat(s.Celdas.SelectMany(c => Puntos(c, 4).Select(p => p.X))).Distinct().ToList();
            // Moving an edge can bring it within the clearance of another X, so up to 8 passes
            // repeat the check.
            for (int i = 0; i < 8; i++)
            {
                bool mueve = false;
                foreach (double p in huecos)
                {
                    // xa only moves right and xb only moves left, each to exactly one clearance
                    // past the nearby X.
                    if (haciaA && Math.Abs(xa - p) < HolguraCorte - 1e-12) { xa = p + HolguraCorte; mueve = true; }
                    if (haciaB && Math.Abs(xb - p) < HolguraCorte - 1e-12) { xb = p - HolguraCorte; mueve = true; }
                }
                if (!mueve) break;
            }
            return (xa, xb);
        }

        /// <summary>
        /// Wall volume: a flat base (L - 2r)(A - 2r) plus four sloped walls, each a trapezoid with
        /// sides L and L - 2r (or A and A - 2r). The walls rise over the slant length sqrt(alto² +
        /// r²), and the whole area is multiplied by the partition thickness, which is at least 3
        /// mm. Example: alto 0.2 and r 0.035 give a slant of 0.2030.
        /// </summary>
        public static double VolumenRecuperable(TipoLadrillo t, double alto)
        {
            double r = RetiroDe(t);
            double e = Math.Max(t.TabiqueM, 0.003);
            double L = t.LargoM, A = t.AnchoM;
            double basalPlana = (L - 2 * r) * (A - 2 * r);
            double hypo = Math.Sqrt(alto * alto + r * r);
            double tabesDiag = ((L + L - 2 * r) / 2 * hypo * 2) + ((A + A - 2 * r) / 2 * hypo * 2);
            return (basalPlana + tabesDiag) * e;
        }

        /// <summary>Convexo en CCW es cross(prev,cur)>0; lo reentrante se suaviza a 0.</summary>
        private static bool EsConvexo(List<(double X, double Y)> p, int i)
        {
            // Cross product of the incoming and outgoing edges; a positive value is a left turn,
            // which is convex for a counter-clockwise polygon.
            var a = p[(i - 1 + p.Count) % p.Count]; var b = p[i]; var c = p[(i + 1) % p.Count];
            return ((b.X - a.X) * (c.Y - b.Y)) - ((b.Y - a.Y) * (c.X - b.X)) > 0;
        }

        /// <summary>
        /// Reparte hasta k ranuras por tramo, centradas y a un paso de dos anchos, dejando
        /// holgura a cada lado; si la ranura no cabe en el tramo, el tramo queda sin ranura.
        /// </summary>
        public static List<double> EnGrupos(IEnumerable<(double A, double B)> tramos, int k, double anchoRaya)
        {
            // Returns groove centre positions on the same axis as the spans. Example: a span of
            // 0.05 with anchoRaya 0.005 leaves a clearance of 2 · max(0.002, 0.004) = 0.008 and a
            // usable length of 0.042. Three grooves at a step of 0.01 need 0.025, so they sit at
            // mid - 0.01, mid and mid + 0.01.
            var rayas = new List<double>();
            if (k <= 0 || anchoRaya <= 0) return rayas;
            double paso = 2 * anchoRaya;
            foreach (var (a, b) in tramos)
            {
                double larg = b - a, holgura = 2 * Math.Max(0.002, larg * 0.08);
                double util = larg - holgura;
                if (anchoRaya > util + 1e-12) continue;

                // Drops grooves from the group until the group fits the usable length; a single
                // groove always stays once the span passed the check above.
                int n = k;
                while (n > 1 && ((n - 1) * paso) + anchoRaya > util + 1e-12) n--;
                double centro = ((a + b) / 2) - ((n - 1) * paso / 2);
                for (int i = 0; i < n; i++) rayas.Add(centro + (i * paso));
            }
            return rayas;
        }

        /// <summary>
        /// El polígono como lazo de tramos: cada vértice redondeado con su radio y cada lado
        /// con sus ranuras.
        /// </summary>
        private static List<Tramo2D> Contornear(List<(double X, double Y)> v, double[] radios, List<double>[] rayas, double ancho, double prof)
        {
            // For each side, the straight part is trimmed by the corner radius at each end. Groove
            // positions are shifted by -r0 because Lado measures from the trimmed start. The arc
            // at the side's end vertex follows. A zero-length side would divide by zero here.
            var t = new List<Tramo2D>();
            int n = v.Count;
            for (int i = 0; i < n; i++)
            {
                var A = v[i]; var B = v[(i + 1) % n];
                double dx = B.X - A.X, dy = B.Y - A.Y, l = Math.Sqrt((dx * dx) + (dy * dy));
                double ux = dx / l, uy = dy / l;
                double r0 = radios[i], r1 = radios[(i + 1) % n];

                var r = (rayas[i] ?? new List<double>()).Select(c => c - r0).ToList();
                Lado(t, A.X + (ux * r0), A.Y + (uy * r0), ux, uy, l - r0 - r1, r, ancho, prof);

                // El arco del vértice: tangente a los dos lados por sus puntos de tangencia.
                if (r1 > 0)
                {
                    // Placing the centre one radius along the left normal from the tangent point
                    // is exact because every corner here is a right angle, where the tangent
                    // length equals the radius.
                    var A2 = v[(i + 2) % n];
                    double ex = A2.X - B.X, ey = A2.Y - B.Y, le = Math.Sqrt((ex * ex) + (ey * ey));
                    ex /= le; ey /= le;
                    double p1x = B.X - (ux * r1), p1y = B.Y - (uy * r1);
                    double cx = p1x - (uy * r1), cy = p1y + (ux * r1);
                    // The third point lies on the arc where the line from the centre meets the
                    // corner, which pins down the arc's side for Puntos.
                    double qx = B.X - cx, qy = B.Y - cy, lq = Math.Sqrt((qx * qx) + (qy * qy));
                    t.Add(Tramo2D.Arco(p1x, p1y, B.X + (ex * r1), B.Y + (ey * r1), cx + (qx / lq * r1), cy + (qy / lq * r1)));
                }
            }
            return t;
        }

        private static void Lado(List<Tramo2D> t, double px, double py, double dx, double dy, double largo, List<double> rayas, double ancho, double prof)
        {
            // The left normal points inward for a counter-clockwise loop, so each groove steps
            // into the material by prof. f marks where the last groove ended.
            double nx = -dy, ny = dx, f = 0;
            if (ancho > 0 && prof > 0)
            {
                foreach (double x in rayas.OrderBy(x => x))
                {
                    double a = x - (ancho / 2), b = x + (ancho / 2);
                    // Grooves that overlap the previous one or reach either end of the side are
                    // skipped.
                    if (a <= f + 1e-6 || b >= largo - 1e-6) continue;
                    double ax = px + (dx * a), ay = py + (dy * a);
                    double bx = px + (dx * b), by = py + (dy * b);
                    t.Add(Tramo2D.Recta(px + (dx * f), py + (dy * f), ax, ay));
                    t.Add(Tramo2D.Recta(ax, ay, ax + (nx * prof), ay + (ny * prof)));
                    t.Add(Tramo2D.Recta(ax + (nx * prof), ay + (ny * prof), bx + (nx * prof), by + (ny * prof)));
                    t.Add(Tramo2D.Recta(bx + (nx * prof), by + (ny * prof), bx, by));
                    f = b;
                }
            }
            // Closes the side from the last groove to its end; with no grooves, this is the whole
            // side.
            t.Add(Tramo2D.Recta(px + (dx * f), py + (dy * f), px + (dx * largo), py + (dy * largo)));
        }

        /// <summary>
        /// Straight pieces give only their start point, because the next piece starts at their end.
        /// Arcs give tramosPorArco points and leave out their end point.
        /// </summary>
        public static List<(double X, double Y)> Puntos(IEnumerable<Tramo2D> lazo, int tramosPorArco = 8)
        {
            var p = new List<(double, double)>();
            foreach (var tr in lazo)
            {
                if (!tr.EsArco) { p.Add((tr.X0, tr.Y0)); continue; }

                // Centro único del arco que pasa por X0,Y0, Xm,Ym, X1,Y1.
                var (cx, cy, r) = Circunferencia(tr.X0, tr.Y0, tr.Xm!.Value, tr.Ym!.Value, tr.X1, tr.Y1);
                double ang0 = Math.Atan2(tr.Y0 - cy, tr.X0 - cx), angm = Math.Atan2(tr.Ym!.Value - cy, tr.Xm!.Value - cx), ang1 = Math.Atan2(tr.Y1 - cy, tr.X1 - cx);
                // El barrido es el que pasa por el punto medio.
                double barrido = Normalizar(ang1 - ang0);
                // Of the two ways round the circle, the one whose sweep contains the middle point
                // is kept.
                if (Math.Abs(Normalizar(angm - ang0)) > Math.Abs(barrido) || Math.Sign(Normalizar(angm - ang0)) != Math.Sign(barrido))
                    barrido = barrido > 0 ? barrido - (2 * Math.PI) : barrido + (2 * Math.PI);

                for (int i = 0; i < tramosPorArco; i++)
                {
                    double a = ang0 + (barrido * i / tramosPorArco);
                    p.Add((cx + (r * Math.Cos(a)), cy + (r * Math.Sin(a))));
                }
            }
            return p;
        }

        /// <summary>
        /// Absolute shoelace area of the loop, with arcs sampled at 16 pieces each.
        /// </summary>
        public static double Area(IEnumerable<Tramo2D> lazo) => Math.Abs(AreaPoligono(Puntos(lazo, 16)));

        /// <summary>
        /// Wraps an angle into the range [-π, π].
        /// </summary>
        private static double Normalizar(double a)
        {
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a < -Math.PI) a += 2 * Math.PI;
            return a;
        }
        
        private static (double CX, double CY, double R) Circunferencia(double x1, double y1, double x2, double y2, double x3, double y3)
        {
            // The three points must not be collinear; d is zero in that case.
            double d = 2 * ((x1 * (y2 - y3)) + (x2 * (y3 - y1)) + (x3 * (y1 - y2)));
            double cx = ((((x1 * x1) + (y1 * y1)) * (y2 - y3)) + (((x2 * x2) + (y2 * y2)) * (y3 - y1)) + (((x3 * x3) + (y3 * y3)) * (y1 - y2))) / d;
            double cy = ((((x1 * x1) + (y1 * y1)) * (x3 - x2)) + (((x2 * x2) + (y2 * y2)) * (x1 - x3)) + (((x3 * x3) + (y3 * y3)) * (x2 - x1))) / d;
            return (cx, cy, Math.Sqrt((((x1 - cx) * (x1 - cx)) + ((y1 - cy) * (y1 - cy)))));
        }
        
        /// <summary>
        /// Shoelace formula, positive for a counter-clockwise loop.
        /// </summary>
        public static double AreaPoligono(IReadOnlyList<(double X, double Y)> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++) { var u = p[(i + 1) % p.Count]; s += (p[i].X * u.Y) - (u.X * p[i].Y); }
            return s / 2;
        }

        /// <summary>
        /// El lazo exterior, con sus radios y ranuras.
        /// </summary>
        public List<Tramo2D> Contorno { get; } = new List<Tramo2D>();

        /// <summary>
        /// Las cavidades: un lazo cerrado por cada celda.
        /// </summary>
        public List<List<Tramo2D>> Celdas { get; } = new List<List<Tramo2D>>();

        /// <summary>
        /// El mismo perfil solo por sus vértices, sin radios ni ranuras.
        /// </summary>
        public List<(double X, double Y)> ContornoSimple { get; } = new List<(double, double)>();
    }
}

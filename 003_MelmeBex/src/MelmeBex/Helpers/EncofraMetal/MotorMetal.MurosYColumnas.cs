/*
 * Lays out steel formwork on the flat vertical faces of one element. EncofrarVertical plans panels
 * for each face, then either places through-ties for a wall or yokes for a column. It turns those
 * into horizontal rail heights and contact points for each face, and passes them to Crear before
 * the ties, yokes, rails, braces or stakes are written. Geometry is kept as u,v coordinates in
 * each face's Marco. Lengths are handled in metres and multiplied by FT_M (feet per
 * metre) whenever they become model points. Rails, bars, nuts and yokes are emitted through AlLote
 * or writer.Crear, each with a label and weight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Localization;
using MelmeBex.Models.EncofraMetal;

namespace MelmeBex.Helpers.EncofraMetal
{
    /// <summary>
    /// Encofrado metálico.
    ///
    /// El RIEL es el nervio horizontal: alas de 40 mm y hueco de 26 mm por
    /// el que pasa la barra (Ø5/8") de cada amarre.
    /// </summary>
    public sealed partial class MotorMetal
    {
        private void EncofrarVertical(LinkedElementContext h)
        {
            // Only flat vertical faces are formed; with none, a warning carrying the element id is
            // raised and nothing is created.
            List<CaraMetal> caras = Caras(h, null,
                c => c.Cara.Cara is PlanarFace && c.Vertical);
            if (caras.Count == 0)
            {
                writer.Avisar(string.Format(CultureInfo.CurrentCulture, Lang.Get("EncofraMetal_SinCaras"), ModelExtensions.ElementIdToLong(h.Element.Id)));
                return;
            }
            // Interior corners are adjusted before planning, so the panel layouts see the adjusted
            // faces.
            if (options.Esquinas) EsquinasInteriores(caras);
            // Tumbados solo si el usuario los pide (en zapata pueden servir de estribo).
            bool? tumbados = Cimentacion ? options.Tumbados : (bool?)(options.Tumbados ?? false);

            // Faces with an empty region get no plan, but they still get empty contact and rail
            // lists below, so later lookups by face never miss.
            var planes = new Dictionary<CaraMetal, List<PanelPlan>>();
            foreach (CaraMetal c in caras.Where(c => !c.Region.Vacia))
                planes[c] = Planear(c, tumbados, false);

            var contactos = caras.ToDictionary(c => c, _ => new List<Point2D>());
            var rielesVert = caras.ToDictionary(c => c, _ => new List<double>());
            var rielesHor = caras.ToDictionary(c => c, _ => new List<double>());

            List<Amarre> amarres = new List<Amarre>();
            List<Yugo> yugos = new List<Yugo>();
            CaraMetal principal = Principal(caras);

            // Rail levels come from the ties' v coordinates; every vertical rail level is also
            // copied into the horizontal levels, so the panels are built knowing where rails will
            // sit.
            if (options.Modulo == ModuloMetal.Muro && principal != null && options.Amarres)
            {
                amarres = PlanearAmarres(principal, caras, planes);
                foreach (Amarre a in amarres)
                {
                    contactos[a.A].Add(a.EnA);
                    contactos[a.B].Add(a.EnB);
                    if (!options.Correas) continue;
                    Sumar(rielesVert[a.A], a.EnA.Y);
                    Sumar(rielesVert[a.B], a.EnB.Y);
                }
                foreach (CaraMetal c in caras) rielesHor[c].AddRange(rielesVert[c]);
            }
            else if (options.Modulo == ModuloMetal.Columna && options.Yugos)
            {
                // For each yoke, its height is turned into a v on every face. All faces get a
                // horizontal level there, but only the pair the yoke bears on gets a vertical rail
                // level.
                yugos = PlanearYugos(caras);
                foreach (Yugo y in yugos)
                    foreach (CaraMetal c in caras.Where(c => !c.Region.Vacia))
                    {
                        double v = c.Marco.Local(new XYZ(c.Marco.Origen.X, c.Marco.Origen.Y, y.Z)).V;
                        if (c == y.A || c == y.B) Sumar(rielesVert[c], v);
                        Sumar(rielesHor[c], v);
                    }
            }

            // Panels must be created before exterior corners and hardware, since those use the
            // same rail levels and plans.
            foreach (KeyValuePair<CaraMetal, List<PanelPlan>> kv in planes)
                Crear(kv.Key, kv.Value, contactos[kv.Key], rielesHor[kv.Key]);
            EsquinasExteriores(caras, planes, rielesHor);

            switch (options.Modulo)
            {
                case ModuloMetal.Columna:
                    foreach (Yugo y in yugos) EscribirYugo(y);
                    if (options.Aplomadores) AplomadoresColumna(caras, rielesVert, rielesHor);
                    break;
                case ModuloMetal.Muro:
                    if (amarres.Count > 0) EscribirAmarres(amarres, options.Correas);
                    if (options.Correas) Rieles(caras, rielesVert);
                    if (options.Aplomadores && principal != null)
                        AplomadoresMuro(principal, caras, rielesVert, amarres);
                    break;
                default:
                    if (options.Estacas) Estacas(caras);
                    if (options.Modulo != ModuloMetal.Zapata && principal != null) Separadores(principal, caras);
                    break;
            }
        }

        private static void Sumar(List<double> niveles, double v)
        {
            // Adds a level only if none already lies within 0.01 of it, so two ties at nearly the
            // same height share one rail.
            if (!niveles.Any(x => Math.Abs(x - v) < 0.01)) niveles.Add(v);
        }

        /// <summary>
        /// The non-empty face with the largest area, or null when every region is empty.
        /// </summary>
        private static CaraMetal Principal(List<CaraMetal> caras)
            => caras.Where(c => !c.Region.Vacia).OrderByDescending(c => c.AreaM2).FirstOrDefault();

        /// <summary>Alturas extremas de la cara (z) sin desplazarla.</summary>
        private static (double min, double max) Alturas(CaraMetal c)
            => (c.Marco.P(0, c.Region.VMin, 0).Z, c.Marco.P(0, c.Region.VMax, 0).Z);

        /// <summary>Altura v de la cara en la vertical x,y indicada, sin mover la cara.</summary>
        private static double ValueAtHeight(CaraMetal c, double z)
        {
            Marco m = c.Marco;
            return m.Local(new XYZ(c.Marco.Origen.X, c.Marco.Origen.Y, z)).V;
        }

        // ==================== pasadores pasantes ====================

        /// <summary>
        /// Amarres del muro: puntos en los que una barra atraviesa la cara
        /// principal y la cara opuesta. Las líneas verticales van en cada junta
        /// del plano y a no más de la separación fijada; los niveles salen de la
        /// presión del hormigón.
        /// </summary>
        private List<Amarre> PlanearAmarres(CaraMetal a, List<CaraMetal> caras, Dictionary<CaraMetal, List<PanelPlan>> planes)
        {
            List<Amarre> amarres = new List<Amarre>();

            List<CaraMetal> opuestas = caras
                .Where(b => b != a && !b.Region.Vacia && b.Normal.DotProduct(a.Normal) < -0.99)
                .ToList();
            if (opuestas.Count == 0 || !planes.TryGetValue(a, out List<PanelPlan> plan)) return amarres;

            // The height is taken in the face's v units and feeds both the concrete pressure and
            // the tie levels.
            double alto = (a.Region.VMax - a.Region.VMin);
            double presion = ReglasMetal.PresionKPa(alto, false, conditions);
            // Spacing is never allowed below 0.4.
            double sep = Math.Max(0.4, options.SeparacionAmarreM);

            // Líneas verticales: en cada articulación del plano y espaciadas no
            // más que la separación fijada (su ajuste).
            List<double> articulaciones = plan
                .SelectMany(p => new[] { p.U0, p.U1 })
                .Select(x => Math.Round(x, 3)).Distinct().OrderBy(x => x)
                .Where(x => x > a.Region.UMin + 0.12 && x < a.Region.UMax - 0.12).ToList();
            List<double> lineas = new List<double>();
            // Lines start 0.15 in from the left edge. Each joint, plus a point 0.15 in from the
            // right edge, closes a span that is split into equal gaps no wider than sep. Example:
            // esquina 0.15, joint 1.35, sep 0.5 gives tramo 1.2 and ceil(2.4)=3 gaps, so lines at
            // 0.55, 0.95 and 1.35.
            double esquina = a.Region.UMin + 0.15;
            foreach (double inicio in articulaciones.Concat(new[] { a.Region.UMax - 0.15 }))
            {
                double tramo = inicio - esquina;
                // The 1e-6 keeps an exact multiple from gaining a gap: tramo 1.0 with sep 0.5
                // gives 2 gaps, not 3.
                int huecos = (int)Math.Ceiling(tramo / sep - 1e-6);
                for (int n = 1; n < huecos; n++) lineas.Add(esquina + tramo * n / huecos);
                lineas.Add(inicio);
                esquina = inicio;
            }
            if (!lineas.Any()) lineas.Add((a.Region.UMin + a.Region.UMax) / 2);
            List<double> depuradas = new List<double>();
            // Lines closer than 0.25 to the previously kept one are dropped, so the leftmost of
            // each crowded group wins.
            foreach (double u in lineas.Distinct().OrderBy(x => x))
                if (depuradas.Count == 0 || u - depuradas[depuradas.Count - 1] >= 0.25) depuradas.Add(u);
            lineas = depuradas;

            // The mean spacing between the first and last lines is what the tie-level rules
            // receive.
            double espL = lineas.Count > 1 ? (lineas.Last() - lineas.First()) / (lineas.Count - 1) : sep;
            List<double> niveles = ReglasMetal.NivelesAmarre(alto, espL, presion, conditions)
                .Select(x => a.Region.VMin + x).ToList();

            foreach (double u in lineas)
                foreach (double v in niveles)
                {
                    if (!a.Region.Contiene(new Point2D(u, v))) continue;
                    XYZ pa = a.Marco.P(u, v, 0);
                    foreach (CaraMetal b in opuestas)
                    {
                        // Signed distance from pa to face b's plane, negated and converted to
                        // metres. Only gaps from 0.05 to 1.6 m are accepted as a wall thickness.
                        double d = ((pa - b.Marco.Origen).DotProduct(b.Normal)) * -1 / FT_M;
                        if (d < 0.05 || d > 1.6) continue;      // muy cerca o grosor absurdo
                        // Moving pa back along a's normal by d lands on b's plane, because the
                        // normals are antiparallel. The tie is kept only if that point falls
                        // inside b's region, and the first opposite face that fits wins.
                        XYZ pb = pa - a.Normal * d * FT_M;
                        (double u, double v, double w) eb = b.Marco.Local(pb);
                        if (!b.Region.Contiene(new Point2D(eb.u, eb.v))) continue;
                        amarres.Add(new Amarre { A = a, B = b, EnA = new Point2D(u, v), EnB = new Point2D(eb.u, eb.v), Pa = pa, Pb = pb });
                        break;
                    }
                }
            return amarres;
        }

        /// <summary>
        /// Por cada amarre: una barra, un tubo de PVC de 22 mm, dos conos de
        /// 22/44 mm y dos tuercas de mariposa.
        /// </summary>
        private void EscribirAmarres(List<Amarre> amarres, bool conRiel)
        {
            ElementId matBarra = MaterialOf(AcabadoMetal.Barra);
            ElementId matPvc = MaterialOf(AcabadoMetal.Pvc);
            ElementId matTuerca = MaterialOf(AcabadoMetal.Bronce);
            // Bar diameter in mm is halved and turned into a radius in metres, plus 0.0005.
            double radio = options.DiametroBarraMm / 2000 + 0.0005;
            string tamano = options.DiametroBarraMm >= 20 ? "Ø20 mm" : "Ø5/8\"";
            // Cara interior del alma del riel. Si no va riel, la del nervio.
            double cara = Thickness + (conRiel ? FondoRiel : 0);
            // Largo de cada cono hacia fuera.
            const double TACO_CONO = 0.03;

            foreach (Amarre am in amarres)
            {
                XYZ dir = am.A.Normal;
                double espesor = am.Pa.DistanceTo(am.Pb) / FT_M;      // distancia entre alineadores
                // La barra sobresale por fuera de cada tuerca.
                double sobre = cara + 0.058 + 0.1;

                // The bar runs from pa outward by sobre to pb outward by sobre; its weight is its
                // length times 1.56.
                AlLote(PiezaMetal.Barra, new[] { GeometriaMetal.Cilindro(am.Pa + dir * sobre * FT_M,
                    am.Pb - dir * sobre * FT_M, radio, matBarra, 0) },
                    (espesor + 2 * sobre) * 1.56, tamano, 1);

                // Tubo de PVC dentro del muro, con holgura respecto a la barra.
                AlLote(PiezaMetal.Tubo, new[] { GeometriaMetal.Cilindro(am.Pa - dir * 0.03 * FT_M, am.Pb + dir * 0.03 * FT_M, 0.0115, matPvc, 0.0095) },
                    espesor * 0.15, "PVC Ø22", 1);

                // Conos huecos de PVC, uno en cada cara.
                AlLote(PiezaMetal.Cono, new[]
                {
                    GeometriaMetal.ConoHueco(am.Pa, am.Pa - dir * TACO_CONO * FT_M, 0.022, 0.013, 0.0095, matPvc),
                    GeometriaMetal.ConoHueco(am.Pb, am.Pb + dir * TACO_CONO * FT_M, 0.022, 0.013, 0.0095, matPvc)
                }, ALA_RIEL, "Ø22/44", 2);

                // Tuercas de mariposa en cada extremo.
                var tornillería = new List<Solid>();
                // Each nut sits cara beyond its tie point and faces outward from its own face.
                tornillería.AddRange(GeometriaMetal.TuercaMariposa(am.Pa + dir * cara * FT_M, dir, matTuerca));
                tornillería.AddRange(GeometriaMetal.TuercaMariposa(am.Pb - dir * cara * FT_M, -dir, matTuerca));
                AlLote(PiezaMetal.Tuerca, tornillería, 1.8, tamano, 2);
            }
        }

        // ==================== rigidizadores de muro ====================

        /// <summary>
        /// Riel del muro: alineador horizontal en cada nivel indicado, a lo
        /// largo del corte del paño a esa altura.
        /// </summary>
        private void Rieles(List<CaraMetal> caras, Dictionary<CaraMetal, List<double>> rieles)
        {
            ElementId matRiel = MaterialOf(AcabadoMetal.Riel);
            // Weight per metre is two strips of width FondoRiel + 0.08 and thickness CHAPA_RIEL at
            // 7850 kg/m³.
            double kgPorMetro = 2 * (FondoRiel + 0.08) * CHAPA_RIEL * 7850;
            foreach (CaraMetal c in caras)
                foreach (double v in rieles[c].OrderBy(x => x))
                {
                    (double min, double max) = Horizontal(c.Region, v);
                    // Cuts shorter than 0.2 get no rail. Otherwise the rail sits on the panel's
                    // outer face (w = Thickness) and runs 0.02 beyond each end of the cut.
                    if (max - min < 0.2) continue;
                    List<Solid> riel = GeometriaMetal.RielAlineador(
                        c.Marco.P(min - 0.02, v, Thickness), c.Marco.P(max + 0.02, v, Thickness), c.Normal, c.Marco.V,
                        FondoRiel, ALA_RIEL, CHAPA_RIEL, HUECO_RIEL, matRiel);
                    if (riel.Count == 0) continue;
                    // A rail that Libre rejects is skipped, and nothing is written for it.
                    if (!Libre(riel)) continue;
                    double largo = max - min + ALA_RIEL;
                    writer.Crear(riel, PiezaMetal.Correa, string.Format(CultureInfo.InvariantCulture, "L={0:0.00} m", largo), Lang.Get("EncofraMetal_Rol_Correa"),
                        0, largo * kgPorMetro, 1, 7850);
                }
        }

        /// <summary>Extremos (v) del corte del panel en la abscisa u; (0,0) si no corta.</summary>
        private static (double min, double max) Vertical(Region2D r, double u)
        {
            // Scan-line crossing over every loop: an edge counts when its endpoints straddle u or
            // touch it. An edge lying on u adds both endpoints. The result is the overall extent,
            // so any hole inside the region is spanned.
            double min = double.MaxValue, max = double.MinValue;
            foreach (List<Point2D> b in r.Bucles)
                for (int i = 0; i < b.Count; i++)
                {
                    Point2D a = b[i], c = b[(i + 1) % b.Count];
                    if ((a.X - u) * (c.X - u) > 0) continue;
                    double v;
                    if (Math.Abs(c.X - a.X) < 1e-9) { min = Math.Min(min, Math.Min(a.Y, c.Y)); max = Math.Max(max, Math.Max(a.Y, c.Y)); continue; }
                    v = a.Y + (c.Y - a.Y) * (u - a.X) / (c.X - a.X);
                    min = Math.Min(min, v); max = Math.Max(max, v);
                }
            return min <= max ? (min, max) : (0, 0);
        }

        /// <summary>Extremos (u) del corte del panel a la altura v; (0,0) si no corta.</summary>
        private static (double min, double max) Horizontal(Region2D r, double v)
        {
            double min = double.MaxValue, max = double.MinValue;
            foreach (List<Point2D> b in r.Bucles)
                for (int i = 0; i < b.Count; i++)
                {
                    Point2D a = b[i], c = b[(i + 1) % b.Count];
                    // Same crossing test along v. Example: a rectangle 0..2 by 0..3 cut at v=1
                    // crosses its two vertical edges at u=0 and u=2, giving (0,2). A region that
                    // is never crossed returns (0,0).
                    if ((a.Y - v) * (c.Y - v) > 0) continue;
                    if (Math.Abs(c.Y - a.Y) < 1e-9) { min = Math.Min(min, Math.Min(a.X, c.X)); max = Math.Max(max, Math.Max(a.X, c.X)); continue; }
                    double u = a.X + (c.X - a.X) * (v - a.Y) / (c.Y - a.Y);
                    min = Math.Min(min, u); max = Math.Max(max, u);
                }
            return min <= max ? (min, max) : (0, 0);
        }

        // ==================== tensores de columna ====================

        /// <summary>
        /// Módulo de columna: yugos sobre las dos parejas de caras opuestas.
        /// Con uniones por cuñas y esquinas de hasta 600 mm no se ponen yugos.
        /// </summary>
        private List<Yugo> PlanearYugos(List<CaraMetal> caras)
        {
            List<Yugo> yugos = new List<Yugo>();
            List<CaraMetal> validas = caras.Where(c => !c.Region.Vacia).ToList();
            // Yokes are planned only for exactly four non-empty faces that form two antiparallel
            // pairs at right angles; anything else yields no yokes.
            if (validas.Count != 4) return yugos;

            // Dos parejas de caras opuestas; los yugos se ponen sobre las más anchas.
            var parejas = new List<(CaraMetal, CaraMetal)>();
            for (int i = 0; i < validas.Count; i++)
                for (int j = i + 1; j < validas.Count; j++)
                    if (validas[i].Normal.DotProduct(validas[j].Normal) < -0.99) parejas.Add((validas[i], validas[j]));
            if (parejas.Count != 2 || Math.Abs(parejas[0].Item1.Normal.DotProduct(parejas[1].Item1.Normal)) > 0.1) return yugos;

            // Las cuñas de unión bastan mientras el contacto de esquina no pase de 600 mm.
            double huecoEsquina = validas.Max(c => c.Contacto.Vacia ? 0 : c.Contacto.UMax - c.Contacto.UMin);
            if (family.UneConCunas && options.Uniones && huecoEsquina <= 0.600001) return yugos;

            // Niveles de yugo según la altura de la columna y la presión del hormigón.
            double zzMin = validas.Min(c => Alturas(c).min), zzMax = validas.Max(c => Alturas(c).max);
            // Column height goes from feet to metres for the pressure and level rules; yoke
            // heights are converted back to feet.
            double alturaC = (zzMax - zzMin) / FT_M;
            double presC = ReglasMetal.PresionKPa(alturaC, true, conditions);
            List<double> niveles = ReglasMetal.NivelesYugo(alturaC, presC, conditions, family);
            for (int k = 0; k < 2; k++)
            {
                (CaraMetal, CaraMetal) par = parejas.OrderByDescending(x => x.Item1.Region.UMax - x.Item1.Region.UMin).ElementAt(k);
                foreach (double nivel0 in niveles)
                {
                    double nivel = nivel0 + k * 0.13;
                    // If the raised level would come within 0.1 m of the top, it is lowered 0.13
                    // instead. Example: level 2.95 in a 3.0 m column gives 3.08, which is above
                    // 2.9, so 2.82 is used.
                    if (nivel > alturaC - 0.1) nivel = nivel0 - k * 0.13;      // sin pasar del remate
                    // Levels under 0.08 m are dropped.
                    if (nivel < 0.08) continue;
                    yugos.Add(new Yugo { A = par.Item1, B = par.Item2,
                        Z = zzMin + nivel * FT_M });
                }
            }
            return yugos;
        }

        /// <summary>
        /// Juego de yugo: un riel en cada una de las dos caras enfrentadas,
        /// trabados por dos barras con una tuerca de mariposa en cada extremo.
        /// </summary>
        private void EscribirYugo(Yugo y)
        {
            // Altura v de cada cara a la cota del yugo.
            double zA = ValueAtHeight(y.A, y.Z);
            double zB = ValueAtHeight(y.B, y.Z);

            // Tramo de contacto de cada cara a esa altura.
            (double uMin, double uMax) ha = Horizontal(y.A.Contacto, zA);
            (double uMin, double uMax) hb = Horizontal(y.B.Contacto, zB);
            // A yoke is skipped when either face has under 0.1 of contact at that height.
            if (ha.uMax - ha.uMin < 0.1 || hb.uMax - hb.uMin < 0.1) return;

            // Separación entre las dos caras enfrentadas.
            double huelo = Math.Abs((y.B.Marco.Origen - y.A.Marco.Origen).DotProduct(y.A.Normal)) / FT_M;
            double fondo = FondoRiel;
            // Rails overhang the contact span by the panel thickness plus HOLGURA_NERVIO on each
            // side.
            double holgura = Thickness + HOLGURA_NERVIO;
            double retirada = Thickness + 0.035;
            ElementId matRiel = MaterialOf(AcabadoMetal.Riel);
            ElementId matBarra = MaterialOf(AcabadoMetal.Barra);
            ElementId matTuerca = MaterialOf(AcabadoMetal.Bronce);
            var herrajes = new List<Solid>();

            // 1) rieles en cada panel, a la misma altura.
            herrajes.AddRange(GeometriaMetal.RielAlineador(
                y.A.Marco.P(ha.uMin - holgura, zA, Thickness), y.A.Marco.P(ha.uMax + holgura, zA, Thickness),
                y.A.Normal, y.A.Marco.V, fondo, ALA_RIEL, CHAPA_RIEL, HUECO_RIEL, matRiel));
            herrajes.AddRange(GeometriaMetal.RielAlineador(
                y.B.Marco.P(hb.uMin - holgura, zB, Thickness), y.B.Marco.P(hb.uMax + holgura, zB, Thickness),
                y.B.Normal, y.B.Marco.V, fondo, ALA_RIEL, CHAPA_RIEL, HUECO_RIEL, matRiel));

            // 2) barras y mariposas, en cada extremo.
            XYZ n = y.A.Normal;
            double sobre = Thickness + fondo + 0.058 + 0.06;
            // Bars stand just outside A's contact span, Thickness + 0.035 beyond each end, so they
            // clear the panels.
            List<double> extremos = new List<double> { ha.uMin - retirada, ha.uMax + retirada };
            foreach (double u in extremos)
            {
                // pa is on the back of A's rail. pb is the matching point behind B's rail, across
                // the column's two panels, two rail depths and the gap.
                XYZ pa = y.A.Marco.P(u, zA, Thickness + fondo);
                XYZ pb = pa - n * (2 * (Thickness + fondo) + huelo) * FT_M;
                // Each bar end passes its nut by sobre − Thickness − fondo, which is 0.118.
                Solid barra = GeometriaMetal.Cilindro(pa + n * (sobre - Thickness - fondo) * FT_M, pb - n * (sobre - Thickness - fondo) * FT_M, 0.008, matBarra, 0);
                if (barra != null) herrajes.Add(barra);
                herrajes.AddRange(GeometriaMetal.TuercaMariposa(pa, n, matTuerca));
                herrajes.AddRange(GeometriaMetal.TuercaMariposa(pb, -n, matTuerca));
            }
            // The whole set is dropped if Libre rejects any part of it.
            if (!Libre(herrajes)) return;
            double largoRiel = ha.uMax - ha.uMin + 2 * holgura;
            // Weight is the two rails at the rail per-metre rate, plus two bars of length huelo +
            // 2·sobre at 1.56 each, plus 2 × 1.8.
            double kg = 2 * largoRiel * 2 * (fondo + 0.08) * CHAPA_RIEL * 7850 + 2 * (huelo + 2 * sobre) * 1.56 + 2 * 1.8;
            // The label gives the yoke height in metres above the bottom of face A.
            writer.Crear(herrajes, PiezaMetal.Yugo, string.Format(CultureInfo.InvariantCulture, "z={0:0.00}", (y.Z - Alturas(y.A).min) / FT_M),
                Lang.Get("EncofraMetal_Rol_Yugo"), 0, kg, 1, 7850);
        }
    }
}

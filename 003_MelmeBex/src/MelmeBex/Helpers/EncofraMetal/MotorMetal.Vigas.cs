/*
 * Turns the planned panels of each beam face into solids and writes them, then joins every pair of
 * panels that share an edge with wedge sets or clamps placed clear of holes, ribs and panel ends.
 * EncofrarViga drives one beam: it takes vertical side faces and bottoms, adjusts their corners,
 * tiles them through Paneles, and, when props are enabled, hands each bottom to PuntalesViga.
 * PuntalesViga derives the prop spacing from a load per metre and places a header, a prop and two
 * side brackets at each station. The prop foot comes from ApoyoBajo, which casts a downward ray
 * against nearby obstacles, run solids and terrain before falling back to levels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Models.EncofraMetal;
using MelmeBex.Models.EncofraModelado;
using Lang = MelmeBex.Localization.Lang;

namespace MelmeBex.Helpers.EncofraMetal
{
    public sealed partial class MotorMetal
    {
        private void Crear(CaraMetal c, List<PanelPlan> planes, IReadOnlyList<Point2D> agujeros, IReadOnlyList<double> niveles)
        {
            string rol = Rol(c);
            // Hole clearance radius in metres: half the bar diameter (mm/2000) plus 3 mm, e.g. a
            // 20 mm bar gives 0.010 + 0.003 = 0.013.
            double radio = options.DiametroBarraMm / 2000.0 + 0.003;
            foreach (PanelPlan p in planes)
            {
                // Each panel gets its own frame shifted to (U0, V0), so contour and hole
                // coordinates must be shifted by the same amount.
                Marco m = c.Marco.Trasladado(p.U0, p.V0, 0);
                // El contorno y los agujeros vienen en coordenadas de la cara: se pasan al marco del panel.
                List<Point2D> contorno = p.Contorno?.Select(x => new Point2D(x.X - p.U0, x.Y - p.V0)).ToList();
                // Holes are kept if they lie within radio of the panel bounds, so a hole
                // straddling a panel edge also cuts the neighbour.
                var recorte = agujeros?.Where(a => a.X > p.U0 - radio && a.X < p.U1 + radio && a.Y > p.V0 - radio && a.Y < p.V1 + radio)
                    .Select(a => new Point2D(a.X - p.U0, a.Y - p.V0)).ToList();
                List<Solid> sol = GeometriaMetal.Panel(m, p.Ancho, p.Alto, family, options.Nervios, MaterialOf, contorno, recorte, radio);
                // The contact polygon stays in face coordinates, unlike contorno; uncut panels use
                // their four corners.
                List<Point2D> punto = p.Contorno ?? new List<Point2D>
                {
                    new Point2D(p.U0, p.V0), new Point2D(p.U1, p.V0), new Point2D(p.U1, p.V1), new Point2D(p.U0, p.V1)
                };
                writer.Crear(sol, p.Pieza, p.Medida, rol, c.Contacto.AreaDentro(punto),
                    MosaicoMetal.Peso(p, family), 1, 7850);
            }
            // Joins run only after every panel of the face is written, and they read the same
            // plans and hole list.
            if (options.Uniones) Uniones(c, planes, agujeros, niveles);
        }

        private string Rol(CaraMetal c)
        {
            string r = c.Tipo == EncofraTipoCara.Fondo ? Lang.Get("EncofraMetal_Rol_Fondo")
                     : c.Tipo == EncofraTipoCara.Superior ? Lang.Get("EncofraMetal_Rol_Tapa")
                     : Lang.Get("EncofraMetal_Rol_Lateral");
            // Index is shown 1-based, so Indice 0 becomes "… 1".
            return string.Format("{0} · {1} {2}", family.Nombre, r, c.Indice + 1);
        }

        // ────────────── uniones entre paneles contiguos ──────────────

        private void Uniones(CaraMetal c, List<PanelPlan> planes, IReadOnlyList<Point2D> agujeros, IReadOnlyList<double> niveles)
        {
            // One layout is shared by ref across all candidate points of this face, so every
            // IsSlotFree check works on the same state.
            var layout = new HoleLayout { agujeros = agujeros, niveles = niveles };
            Autodesk.Revit.DB.ElementId galv = MaterialOf(AcabadoMetal.Galvanizado);
            Marco m = c.Marco;
            // Ordered pairs: only p's right or top edge is matched against q's left or bottom
            // edge, so each shared edge is handled once.
            for (int i = 0; i < planes.Count; i++)
                for (int j = 0; j < planes.Count; j++)
                {
                    if (i == j) continue;
                    PanelPlan p = planes[i], q = planes[j];
                    // With wedge families a cut panel gets no joins at all, neither wedges nor
                    // clamps.
                    if (family.UneConCunas && (p.Contorno != null || q.Contorno != null)) continue;
                    // p(i) queda a la izquierda o debajo de q(j): la linea de union va sobre el borde compartido.
                    if (Math.Abs(p.U1 - q.U0) < 0.002)
                    {
                        // Overlap along the shared vertical edge; e.g. p spans V 0–1.2 and q spans
                        // 0.5–2.0, giving a = 0.5, b = 1.2 and 0.7 m of joint. Under 0.15 m
                        // nothing is placed.
                        double a = Math.Max(p.V0, q.V0), b = Math.Min(p.V1, q.V1);
                        if (b - a < 0.150) continue;
                        List<double> cun = family.UneConCunas
                            ? PuntosDeCuna(a, b, Ranura(p, true), Ranura(q, true), Estorbos(p, true), Estorbos(q, true), 0.300)
                            : new List<double>();
                        bool cuna = cun.Count > 0;
                        // When no wedge slot qualifies, clamp points are spread with margin
                        // min(0.25, span/4) and spacing 1.0; horizontal joints use 0.20 and 0.9
                        // instead.
                        if (!cuna) cun = RepartoModular.Separados(a, b, Math.Min(0.25, (b - a) / 4), 1.000);
                        // For a vertical joint u is fixed at p's right edge and only v varies.
                        foreach (double v in cun) if (IsSlotFree(p.U1, v, true, cuna, ref layout)) Union(m, p.U1, v, true, cuna, galv);
                    }
                    else if (Math.Abs(p.V1 - q.V0) < 0.002)
                    {
                        double a = Math.Max(p.U0, q.U0), b = Math.Min(p.U1, q.U1);
                        if (b - a < 0.150) continue;
                        List<double> cun = family.UneConCunas
                            ? PuntosDeCuna(a, b, Ranura(p, false), Ranura(q, false), Estorbos(p, false), Estorbos(q, false), 0.300)
                            : new List<double>();
                        bool cuna = cun.Count > 0;
                        if (!cuna) cun = RepartoModular.Separados(a, b, Math.Min(0.20, (b - a) / 4), 0.900);
                        foreach (double u in cun) if (IsSlotFree(u, p.V1, false, cuna, ref layout)) Union(m, u, p.V1, false, cuna, galv);
                    }
                }
        }

        /// <summary>Lo que una cara ya tiene taladrado: los pasos de los tirantes (coordenadas de la cara) y las alturas de los rieles.</summary>
        private struct HoleLayout
        {
            public IReadOnlyList<Point2D> agujeros;
            public IReadOnlyList<double> niveles;
        }

        /// <summary>
        /// A join fits at (u, v) when no tie hole falls under its plate (150 × 80 mm, long side
        /// across the joint, widened by the hole radius) and, on a vertical joint, no rail runs at
        /// that height within the plate and the rail flange.
        /// </summary>
        private bool IsSlotFree(double u, double v, bool juntaVertical, bool cuna, ref HoleLayout layout)
        {
            double radio = options.DiametroBarraMm / 2000.0 + 0.003;
            double medioU = (juntaVertical ? 0.075 : 0.040) + radio, medioV = (juntaVertical ? 0.040 : 0.075) + radio;
            if (layout.agujeros != null && layout.agujeros.Any(a => Math.Abs(a.X - u) < medioU && Math.Abs(a.Y - v) < medioV)) return false;
            return !juntaVertical || layout.niveles == null || layout.niveles.All(n => Math.Abs(n - v) >= medioV - radio + ALA_RIEL / 2);
        }

        /// <summary>Posiciones de las ranuras del perfil a lo largo de la junta; ninguna en paneles recortados.</summary>
        private List<double> Ranura(PanelPlan p, bool aLoAlto) =>
            p.Contorno != null ? new List<double>()
            : aLoAlto ? GeometriaMetal.Ranuras(p.Alto, family).Select(x => p.V0 + x).ToList()
            : GeometriaMetal.Ranuras(p.Ancho, family).Select(x => p.U0 + x).ToList();

        /// <summary>Lo que ya ocupa cada junta: los extremos del panel y, si los lleva, sus nervios.</summary>
        private List<(double U, double Radio)> Estorbos(PanelPlan p, bool aLoAlto)
        {
            // Both panel ends along the joint always count as obstacles with HOLGURA_EXTREMO.
            List<(double, double)> es = aLoAlto
                ? new List<(double, double)> { (p.V0, HOLGURA_EXTREMO), (p.V1, HOLGURA_EXTREMO) }
                : new List<(double, double)> { (p.U0, HOLGURA_EXTREMO), (p.U1, HOLGURA_EXTREMO) };
            // Ribs are ignored when ribs are off or the panel is cut, since cut panels carry no
            // slots either.
            if (!options.Nervios || p.Contorno != null) return es;
            (bool aHorizontal, List<double> pos) = GeometriaMetal.Nervios(p.Ancho, p.Alto, family);
            // Ribs laid in the joint's direction each block their offset position; otherwise one
            // middle obstacle is added when the relevant panel dimension reaches 0.55 m.
            if (aHorizontal == aLoAlto)
                es.AddRange(pos.Select(x => ((aLoAlto ? p.V0 : p.U0) + x, HOLGURA_NERVIO)));
            else if ((aHorizontal ? p.Ancho : p.Alto) >= 0.55)
                es.Add((aLoAlto ? (p.V0 + p.V1) / 2 : (p.U0 + p.U1) / 2, HOLGURA_NERVIO));
            return es;
        }

        /// <summary>Cerca de cada posicion modular elige una ranura comun a ambos paneles que quede
        /// libre de estorbos; sin ranuras libres no hay cunas.</summary>
        private static List<double> PuntosDeCuna(double a, double b, List<double> ranP, List<double> ranQ,
            List<(double, double)> estP, List<(double, double)> estQ, double paso)
        {
            // A slot qualifies if it lies more than ALA_RIEL inside the span, matches a slot of
            // the other panel within 2 mm, and is at least each obstacle's radius away from it.
            var libres = ranP.Where(x => x > a + ALA_RIEL && x < b - ALA_RIEL && ranQ.Any(y => Math.Abs(x - y) < 0.002))
                .Where(x => estP.Concat(estQ).All(e => Math.Abs(e.Item1 - x) >= e.Item2 - 1e-6)).ToList();
            var c = new List<double>();
            // An empty list makes the caller fall back to clamps.
            if (libres.Count == 0) return c;
            // Each modular target, with margin min(0.12, span/4), snaps to the nearest free slot.
            foreach (double objetivo in RepartoModular.Separados(a, b, Math.Min(0.12, (b - a) / 4), paso))
            {
                double mejor = libres.OrderBy(x => Math.Abs(x - objetivo)).First();
                // Targets that snap to the same slot, or one within 5 cm, yield a single wedge
                // set.
                if (!c.Any(x => Math.Abs(x - mejor) < 0.05)) c.Add(mejor);
            }
            return c;
        }

        /// <summary>Juego de cunas en la ranura, o mordaza con grapa donde no hay cuna.</summary>
        private void Union(Marco m, double u, double v, bool juntaVertical, bool cunas, Autodesk.Revit.DB.ElementId galv)
        {
            if (!cunas)
            {
                // Clamp stack starting at the panel thickness: a 12 mm plate, a block at 35 % of
                // its footprint rising to 50 mm, and a 15 mm bar 20–35 mm off the joint, 140 mm
                // long. The plate footprint is 150 × 80 mm with its long side across the joint.
                double d = Thickness;
                double ancho = juntaVertical ? 0.075 : 0.040, gruesa = juntaVertical ? 0.040 : 0.075;
                var sol = new List<Solid>
                {
                    GeometriaMetal.Caja(m, u - ancho, u + ancho, v - gruesa, v + gruesa, d, d + 0.012, galv),
                    GeometriaMetal.Caja(m, u - ancho * .35, u + ancho * .35, v - gruesa * .35, v + gruesa * .35, d + 0.012, d + 0.050, galv),
                    juntaVertical
                        ? GeometriaMetal.Caja(m, u + 0.020, u + 0.035, v - 0.070, v + 0.070, d + 0.012, d + 0.027, galv)
                        : GeometriaMetal.Caja(m, u - 0.070, u + 0.070, v + 0.020, v + 0.035, d + 0.012, d + 0.027, galv)
                };
                // Wedge sets sit at mid depth of the profile (ChapaM + FondoM/2), with the axis
                // across the joint and the length along it.
                AlLote(PiezaMetal.Mordaza, sol, 3.2, "BFD", 1);
            }
            else AlLote(PiezaMetal.Cuna, JuegoDeCunas(m.P(u, v, family.ChapaM + family.FondoM / 2), juntaVertical ? m.U : m.V,
                juntaVertical ? m.V : m.U, family.PerfilM, family.PerfilM, galv), 0.45, "24x6", 1);
        }

        /// <summary>El juego de un montante: barra pasante, ala del canal y media cuna.</summary>
        private static List<Solid> JuegoDeCunas(XYZ c, XYZ eje, XYZ largo, double e1, double e2, Autodesk.Revit.DB.ElementId galv)
        {
            // Local axes: eje runs through the profiles, largo along the joint, and ancho is their
            // cross product.
            var seg = new AxisSegment { Center = c, Axis = eje.Normalize() };
            largo = largo.Normalize();
            XYZ ancho = seg.Axis.CrossProduct(largo).Normalize();
            var sol = new List<Solid>();
            double med = 0.0425, hueco = 0.003;
            double altura = 0.012;
            var espesor = 0.018;
            // Through bar of 6 × 24 mm running from behind the first profile flange to 32 mm past
            // the second.
            sol.Add(GeometriaMetal.Barra(PointAlongAxis(-e1 - CHAPA_RIEL, ref seg), PointAlongAxis(e2 + 0.032, ref seg), 2 * hueco, 2 * altura, largo, galv));
            // ala del canal de 18 mm.
            sol.Add(GeometriaMetal.Barra(PointAlongAxis(-e1 - 0.011, ref seg), PointAlongAxis(-e1 - 0.003, ref seg), espesor, ALA_RIEL, largo, galv));
            // The half-wedge frame starts 2 mm beyond the second profile; its outline tapers from
            // ±6 mm at −med to ±11 mm at MEDIA_CUNA and is 8 mm thick.
            var m = new Marco(PointAlongAxis(e2 + 0.002, ref seg), largo, ancho, seg.Axis);
            sol.Add(GeometriaMetal.Prisma(m, new[] { new Point2D(-med, -0.006), new Point2D(MEDIA_CUNA, -0.011), new Point2D(MEDIA_CUNA, 0.011), new Point2D(-med, 0.006) }, 0, 0.008, galv)); // muelle
            return sol;
        }

        /// <summary>Un eje por un punto: las distancias a lo largo de él van en metros.</summary>
        private struct AxisSegment
        {
            public XYZ Center;
            public XYZ Axis;
        }

        private static XYZ PointAlongAxis(double metros, ref AxisSegment seg) => seg.Center + seg.Axis * (metros * FT_M);

        // ────────────────────── apoyos y geometría del elemento ──────────────────────

        private static BoundingBoxXYZ Caja(LinkedElementContext h)
        {
            // A missing box or any failure gives null; the box is returned in host coordinates
            // through the link transform.
            try { BoundingBoxXYZ b = h.Element.get_BoundingBox(null); return b != null ? h.TransformBBox(b) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>Caja ensanchada 1,5 m a los lados y por arriba, y 12 m hacia abajo.</summary>
        private static BoundingBoxXYZ Abajo(BoundingBoxXYZ caja)
        {
            if (caja == null) return null;
            // 1.5 m converted to internal feet; the drop below is 12 m.
            double m = 1.5 / 0.3048;
            return new BoundingBoxXYZ { Min = new XYZ(caja.Min.X - m, caja.Min.Y - m, caja.Min.Z - 12 / 0.3048),
                                        Max = new XYZ(caja.Max.X + m, caja.Max.Y + m, caja.Max.Z + m) };
        }

        private static List<Solid> SolidosMundo(LinkedElementContext h)
        {
            var lista = new List<Solid>();
            foreach (Solid s in EncofraCaras.Solidos(h.Element, false))
            {
                // Each solid is moved into host coordinates; a solid that fails is logged and
                // skipped, so the list can be shorter than the source.
                try { lista.Add(h.LinkTransform != null ? SolidUtils.CreateTransformed(s, h.LinkTransform) : s); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("EncofraMetal", "MotorMetal.SolidosMundo", ex); }
            }
            return lista;
        }

        /// <summary>Apoyo mas alto bajo un punto: solidos del modelo y, en ultimo caso, niveles.</summary>
        private double ApoyoBajo(XYZ p, double holguraM = 0.05) { return ApoyoBajo(p, holguraM, out _); }
        private double ApoyoBajo(XYZ p, double holguraM, out bool fisico)
        {
            fisico = false;
            // El rayo manda; el nivel queda como último recurso.
            double mejor = double.MinValue;
            // The ray starts holguraM below the point and runs 40 internal feet downward.
            XYZ arriba = p - XYZ.BasisZ * holguraM / 0.3048;
            Line rayo;
            try { rayo = Line.CreateBound(arriba, arriba - XYZ.BasisZ * 40); }
            catch (Exception) { return p.Z - 3 / 0.3048; }
            var opc = new SolidCurveIntersectionOptions();
            // Obstacles are tested only when their box covers the point in plan and starts below
            // it; run solids and terrain are always tested.
            IEnumerable<Solid> candidatos = _obst.Where(o => o.Caja.Min.X <= p.X && o.Caja.Max.X >= p.X
                && o.Caja.Min.Y <= p.Y && o.Caja.Max.Y >= p.Y && o.Caja.Min.Z < p.Z).Select(o => o.Solido)
                .Concat(_solidosRun).Concat(_terreno);
            foreach (Solid s in candidatos)
            {
                try
                {
                    SolidCurveIntersection inter = s.IntersectWithCurve(rayo, opc);
                    if (inter == null) continue;
                    for (int i = 0; i < inter.SegmentCount; i++)
                    {
                        Curve seg = inter.GetCurveSegment(i);
                        // The top of each pierced segment counts only if it lies below the ray
                        // start; the highest such top wins.
                        double z = Math.Max(seg.GetEndPoint(0).Z, seg.GetEndPoint(1).Z);
                        if (z < arriba.Z && z > mejor) mejor = z;
                    }
                }
                catch (Exception) { /* ignorar */ }
            }
            if (mejor > double.MinValue) { fisico = true; return mejor; }
            // Sin apoyo físico: el nivel más alto por debajo del punto.
            if (_niveles == null) _niveles = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            // Only levels more than 0.3 m below the point itself (not the ray start) qualify; with
            // none, the 3 m drop is used.
            Level baja = _niveles.Where(l => l.ProjectElevation < p.Z - 0.3 / 0.3048)
                .OrderByDescending(l => l.ProjectElevation).FirstOrDefault();
            return baja != null ? baja.ProjectElevation : p.Z - 3 / 0.3048;
        }

        /// <summary>
        /// Returns the plan direction of a straight location line, or null for vertical lines,
        /// curves, missing locations or errors.
        /// </summary>
        private static XYZ EjeDe(LinkedElementContext h)
        {
            try
            {
                var lc = h.Element.Location as LocationCurve;
                if (lc?.Curve is Line l)
                {
                    XYZ d = l.Direction;
                    if (h.LinkTransform != null) d = h.LinkTransform.OfVector(d);
                    d = new XYZ(d.X, d.Y, 0);
                    return d.GetLength() > 1e-6 ? d.Normalize() : null;
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("EncofraMetal", "MotorMetal.EjeDe", ex); }
            return null;
        }

        // ─────────── vigas ───────────

        private void EncofrarViga(LinkedElementContext h)
        {
            // Solo laterales verticales y fondos.
            List<CaraMetal> caras = Caras(h, EjeDe(h), c => (c.Tipo == EncofraTipoCara.Lateral && c.Vertical)
                || c.Tipo == EncofraTipoCara.Fondo);
            if (caras.Count == 0)
            {
                // A beam without usable faces only produces a warning with its element id.
                writer.Avisar(string.Format(CultureInfo.CurrentCulture, Lang.Get("EncofraMetal_SinCaras"), ModelExtensions.ElementIdToLong(h.Element.Id)));
                return;
            }
            // Corners are adjusted on all faces before any tiling, so regions are final when
            // Paneles reads them.
            AjustarEsquinas(caras, Thickness);
            if (options.Esquinas) EsquinasInteriores(caras.Where(c => c.Tipo == EncofraTipoCara.Lateral).ToList());
            var fondos = caras.Where(
                c => c.Tipo == EncofraTipoCara.Fondo && !c.Region.Vacia).ToList();
            var laterales = caras.Where(
                c => c.Tipo == EncofraTipoCara.Lateral && !c.Region.Vacia).ToList();
            // Bottoms always call Paneles with true; sides follow the Tumbados option.
            foreach (CaraMetal f in fondos) Paneles(f, true, false);
            foreach (CaraMetal l in laterales) Paneles(l, options.Tumbados, false);
            // Depth is the tallest side extent minus Thickness, e.g. 0.72 − 0.02 = 0.70; without
            // sides 0.5 is used, and props never see less than 0.2.
            double peralte = laterales.Count > 0 ? laterales.Max(
                l => l.Region.VMax - l.Region.VMin) - Thickness : 0.5;
            if (options.Puntales)
            {
                foreach (CaraMetal f in fondos)
                    PuntalesViga(f, Math.Max(0.2, peralte));
            }
        }

        /// <summary>Cabezales, puntales y escuadras bajo el fondo de una viga.</summary>
        private void PuntalesViga(CaraMetal f, double peralte)
        {
            double ancho = f.Region.VMax - f.Region.VMin;
            // Load per metre of beam: width × depth × 24 plus surcharge and formwork weight times
            // width; e.g. 0.3 × 0.6 × 24 = 4.32 before the added terms.
            double carga = ancho * peralte * 24 + (conditions.SobrecargaKPa + conditions.PesoEncofradoKPa) * ancho;
            // The tighter of the user spacing and the rule spacing is used.
            double separacion = Math.Min(options.SeparacionPuntalM, ReglasMetal.SeparacionPuntal(carga, conditions));
            Autodesk.Revit.DB.ElementId galv = MaterialOf(AcabadoMetal.Galvanizado);
            Autodesk.Revit.DB.ElementId pintura = MaterialOf(AcabadoMetal.Pintura);
            double vMedio = (f.Region.VMin + f.Region.VMax) / 2;
            foreach (double u in RepartoModular.Separados(f.Region.UMin, f.Region.UMax, 0.3, separacion))
            {
                // Stations whose midline point falls outside the bottom region get no header, prop
                // or brackets.
                if (!f.Region.Contiene(new Point2D(u, vMedio))) continue;
                // The header reaches 0.15 m beyond each side face plus the formwork thickness.
                double v0 = f.Region.VMin - Thickness - 0.15;
                double v1 = f.Region.VMax + Thickness + 0.15;
                Solid cabezal = GeometriaMetal.TuboRectangular(f.Marco.P(u, v0, Thickness + 0.05), f.Marco.P(u, v1, Thickness + 0.05),
                    0.1, 0.1, CHAPA_RIEL, f.Marco.N, galv);
                // A header that cannot be built or clashes cancels the whole station, prop and
                // brackets included.
                if (cabezal == null || !Libre(new[] { cabezal })) continue;
                writer.Crear(new List<Solid> { cabezal }, PiezaMetal.Cabezal,
                    string.Format(CultureInfo.InvariantCulture, "100x100 L={0:0.00}", v1 - v0),
                    Lang.Get("EncofraMetal_Rol_Cabezal"), 0, (v1 - v0) * 12, 1, 7850);
                XYZ cabeza = f.Marco.P(u, vMedio, Thickness + 0.1);
                // The prop foot drops straight down from the head to the first support found, with
                // 5 cm of clearance.
                XYZ pie = new XYZ(cabeza.X, cabeza.Y, ApoyoBajo(cabeza, 0.05));
                Puntal(pie, cabeza, PiezaMetal.Puntal, Lang.Get("EncofraMetal_Rol_Puntal"), 0.03, 0.024, true, f.Marco.V);
                foreach (int lado in new[] { -1, 1 })
                {
                    // Each bracket upright stands 25 mm outside the side formwork, drops min(0.9,
                    // 0.75 × depth) and braces back to the header 20 mm from its end.
                    double vBorde = lado < 0 ? f.Region.VMin - Thickness - 0.025 : f.Region.VMax + Thickness + 0.025;
                    double vApoyo = lado < 0 ? v0 + 0.02 : v1 - 0.02;
                    XYZ arriba = f.Marco.P(u, vBorde, Thickness);
                    XYZ abajo = f.Marco.P(u, vBorde, Thickness - Math.Min(0.9, peralte * 0.75));
                    XYZ apoyo = f.Marco.P(u, vApoyo, Thickness);
                    AlLote(PiezaMetal.Escuadra, new[]
                    {
                        GeometriaMetal.Barra(arriba, abajo, ALA_RIEL, ALA_RIEL, f.Marco.U, pintura),
                        GeometriaMetal.Barra(abajo, apoyo, 0.03, 0.03, f.Marco.U, pintura)
                    }, 4.5, "EV-40", 1);
                }
            }
        }
    }
}

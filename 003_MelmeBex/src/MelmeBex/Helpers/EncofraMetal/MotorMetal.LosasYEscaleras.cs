/*
 * Builds the steel formwork for one slab, inclined slab or stair element. Each entry method picks
 * faces through Caras and runs AjustarEsquinas on the whole set. It then calls Paneles per face
 * and hangs further pieces off the result. Bottom faces pass their panel plans to SoportesFondo,
 * which stacks joists, primaries and props in layers at growing offsets along the face normal.
 * Lateral faces get panels plus edge brackets, or on stairs become risers on a shared stringer or
 * side panels cut from the outline. Face coordinates are in metres while absolute XYZ values are
 * in Revit internal feet, hence the 0.3048 factors; sopandas, portasopandas and stringers are
 * created only when Libre accepts their solid.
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
using MelmeBex.Models.EncofraModelado;

namespace MelmeBex.Helpers.EncofraMetal
{
    /// <summary>Convierte el cálculo geométrico de un subelemento en piezas reales de encofrado metálico.</summary>
    public sealed partial class MotorMetal
    {
        // =========================================== Losa

        private void EncofrarLosa(LinkedElementContext h)
        {
            // && binds tighter than ||, so every bottom face is kept, and vertical lateral faces
            // are kept only when FrentesLosa is on.
            var caras = Caras(h, null, c => c.Tipo == EncofraTipoCara.Fondo || options.FrentesLosa && c.Tipo == EncofraTipoCara.Lateral && c.Vertical);
            if (caras.Count == 0) { writer.Avisar(string.Format(CultureInfo.CurrentCulture, Lang.Get("EncofraMetal_SinCaras"), ModelExtensions.ElementIdToLong(h.Element.Id))); return; }
            // Corners are adjusted on the full set before any face is panelled, so every later
            // step works on the adjusted regions.
            AjustarEsquinas(caras, Thickness);

            // Read once per element and shared by all bottom faces of that element.
            double espesor = EspesorLosa(h);
            foreach (var f in caras.Where(c => c.Tipo == EncofraTipoCara.Fondo && !c.Region.Vacia))
            {
                // The panel plans returned here are what SoportesFondo aligns its joists with.
                var planes = Paneles(f, false, true);
                if (options.Puntales) SoportesFondo(f, planes, espesor);
            }

            foreach (var f in caras.Where(c => c.Tipo == EncofraTipoCara.Lateral && !c.Region.Vacia))
            {
                Paneles(f, options.Tumbados, false);
                // Brackets are added on every front face, whether or not its panels were laid
                // flat.
                EscuadrasDeBorde(f);
            }
        }

        /// <summary>Espesor real de la losa, en metros.</summary>
        private static double EspesorLosa(LinkedElementContext h)
        {
            try
            {
                // The Revit parameter is in feet; the factor converts to metres, e.g. 0.82 ft
                // gives about 0.25 m.
                var p = h.Element.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                // A zero or missing thickness falls through to the bounding-box height.
                if (p != null && p.HasValue && p.AsDouble() > 1e-6)
                    return p.AsDouble() * 0.3048;
                var bb = h.Element.get_BoundingBox(null);
                // The bounding-box height is capped at 1.0 m, so a 3.5 ft (1.07 m) element yields
                // 1.0.
                if (bb != null) return Math.Min(1.0, (bb.Max.Z - bb.Min.Z) * 0.3048);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("EncofraMetal", "MotorMetal.EspesorLosa", ex); }
            // Used when neither source gives a value or when reading throws.
            return 0.20;
        }

        /// <summary>Sopandas, portasopandas y puntales bajo el fondo.</summary>
        private void SoportesFondo(CaraMetal f, List<PanelPlan> planes, double espesorM)
        {
            // RedLosa returns a pair: Item1 (vuelo) feeds the primary spacing and Item2 (vano) the
            // prop spacing.
            var r = ReglasMetal.RedLosa(espesorM, conditions, options.VanoSopandaM);
            double vuelo = r.Item1, vano = r.Item2;
            // The prop span never exceeds 1.2 times the configured prop separation, e.g. 1.0 m
            // caps vano at 1.2 m.
            vano = Math.Min(vano, options.SeparacionPuntalM * 1.2);

            var pinturaFn = MaterialOf(AcabadoMetal.Pintura);
            XYZ n = f.Marco.V;

            if (options.Sistema == SistemaMetal.PanelCompleto)
            {
                // ---- Panel completo: una portasopanda cerca de cada extremo del módulo, con dos puntales bajo cada una,
                // ---- y sopandas intermedias cada 60 cm.
                foreach (var pl in planes)
                {
                    // Each primary sits in from the panel ends by 22 % of the width, capped at
                    // 0.30 m: a 1.0 m panel gives 0.22, a 2.0 m panel 0.30. It starts at
                    // Thickness + 0.06, directly under the 0.06 m joists that cross it.
                    var extremos = new[] { pl.U0 + Math.Min(0.30, pl.Ancho * 0.22), pl.U1 - Math.Min(0.30, pl.Ancho * 0.22) };
                    foreach (var u in extremos)
                    {
                        Primaria(f, u, pl.V0 + 0.05, pl.V1 - 0.05, Thickness + 0.06, 0.16, pinturaFn, PiezaMetal.Portasopanda);
                        foreach (var v in new[] { pl.V0 + Math.Min(0.45, pl.Alto * 0.2), pl.V1 - Math.Min(0.45, pl.Alto * 0.2) })
                        {
                            // The prop top is at Thickness + 0.22, the underside of the 0.16 m
                            // primary placed just above.
                            var c = f.Marco.P(u, v, Thickness + 0.06 + 0.16);
                            Puntal(new XYZ(c.X, c.Y, ApoyoBajo(c, 0.05)), c, PiezaMetal.Puntal, Lang.Get("EncofraMetal_Rol_PataMesa"), 0.030, 0.024, true, n);
                        }
                    }
                    foreach (var u in GeometriaMetal.Intermedios(pl.V0, pl.V1, 0.60))
                        Sopanda(f, u, pl.U0 + 0.03, pl.U1 - 0.03, Thickness, 0.06, pinturaFn);
                }
                // Full-panel mode skips the joint-based network below.
                return;
            }

            // ---- Sopandas en cada junta entre paneles, recortadas a la región...
            var cabezasV = new SortedSet<double>();
            // Rounding to the millimetre lets the SortedSet merge the shared edge of two adjacent
            // panels into one joist line.
            foreach (var pl in planes) foreach (var v in new[] { pl.V0, pl.V1 }) cabezasV.Add(Math.Round(v, 3));

            foreach (var v in cabezasV)
            {
                // A joint lying on the region's lower or upper edge, within 2 mm, is moved 3 cm
                // inward so its joist stays under the formwork.
                double vv = v <= f.Region.VMin + 0.002 ? v + 0.03 : (v >= f.Region.VMax - 0.002 ? v - 0.03 : v);
                foreach (var s in Intervalos(f.Region, vv, true))
                {
                    double a = s.Item1, b = s.Item2;
                    // Joists occupy offsets Thickness to Thickness + 0.08 and stop 2 cm short of
                    // each region boundary.
                    Sopanda(f, vv, a + 0.02, b - 0.02, Thickness, 0.08, pinturaFn);
                }
            }
            // ... y por debajo, portasopandas transversales con sus puntales.
            var cabezasU = RepartoModular.Separados(f.Region.UMin, f.Region.UMax, 0.25, vuelo);
            foreach (var u in cabezasU)
                foreach (var s in Intervalos(f.Region, u, false))
                {
                    double a = s.Item1, b = s.Item2;
                    // Cuts shorter than 0.30 m get no primary and no props.
                    if (b - a < 0.30) continue;
                    // Starts at Thickness + 0.08, directly under the joists, and is 0.12 m deep.
                    Primaria(f, u, a + 0.05, b - 0.05, Thickness + 0.08, 0.12, pinturaFn, PiezaMetal.Portasopanda);
                    foreach (var v in RepartoModular.Separados(a, b, 0.25, vano))
                    {
                        // The prop top is at Thickness + 0.20, the underside of the primary.
                        var c = f.Marco.P(u, v, Thickness + 0.08 + 0.12);
                        Puntal(new XYZ(c.X, c.Y, ApoyoBajo(c, 0.05)), c, PiezaMetal.Puntal, Lang.Get("EncofraMetal_Rol_Puntal"), 0.030, 0.024, true, n);
                    }
                }
        }

        /// <summary>Sopanda: tubo rectangular de 60 mm de ancho y 3 mm de pared, en tramos de 2, 1,5 o 1 m.</summary>
        private void Sopanda(CaraMetal f, double v, double u0, double u1, double w0, double alto, ElementId acero)
        {
            // Spans under 0.20 m get no joist.
            if (u1 - u0 < 0.20) return;
            foreach (var t in RepartoModular.Repartir(u1 - u0, new[] { 2.0, 1.5, 1.0 }, 1.0))
            {
                // Each stretch is shortened by 5 mm at both ends, leaving a 10 mm gap between
                // consecutive pieces, and is centred at w0 + alto/2.
                var s = GeometriaMetal.TuboRectangular(f.Marco.P(u0 + t.Desde + 0.005, v, w0 + alto / 2), f.Marco.P(u0 + t.Hasta - 0.005, v, w0 + alto / 2), 0.06, alto, 0.003, f.Marco.N, acero);
                if (s == null || !Libre(new[] { s })) continue;
                // Weight is 6.0 kg per metre, so a 2 m piece is 12.0 kg.
                writer.Crear(new List<Solid> { s }, PiezaMetal.Sopanda, string.Format(CultureInfo.InvariantCulture, "L={0:0.00} m", t.Largo), Lang.Get("EncofraMetal_Rol_Sopanda"), 0, t.Largo * 6.0);
            }
        }

        /// <summary>Portasopanda: tubo rectangular de 80 mm de ancho, con la pared del riel, en tramos de 4, 3 o 2 m.</summary>
        private void Primaria(CaraMetal f, double u, double v0, double v1, double w0, double alto, ElementId acero, PiezaMetal pieza)
        {
            if (v1 - v0 < 0.20) return;
            foreach (var t in RepartoModular.Repartir(v1 - v0, new[] { 4.0, 3.0, 2.0 }, 2.0))
            {
                var s = GeometriaMetal.TuboRectangular(
                    f.Marco.P(u, v0 + t.Desde + 0.005, w0 + alto / 2), f.Marco.P(u, v0 + t.Hasta - 0.005, w0 + alto / 2),
                    0.08, alto, CHAPA_RIEL, f.Marco.N, acero);
                if (s == null || !Libre(new[] { s })) continue;
                // The role text is always the portasopanda one, whatever pieza is passed. Weight
                // is 4.2 kg per metre, e.g. a 3 m piece is 12.6 kg.
                writer.Crear(new List<Solid> { s }, pieza, string.Format(CultureInfo.InvariantCulture, "L={0:0.00} m", t.Largo), Lang.Get("EncofraMetal_Rol_Portasopanda"), 0, t.Largo * 4.2);
            }
        }

        /// <summary>Tramos interiores de la región a lo largo de una línea horizontal (V constante) o vertical (U constante).</summary>
        private static List<(double, double)> Intervalos(Region2D r, double valor, bool horizontal)
        {
            // Scanline crossing: region points hold U in X and V in Y, so horizontal compares Y
            // with valor and returns X spans.
            var cruces = new List<double>();
            foreach (var pt in r.Bucles)
                for (int i = 0; i < pt.Count; i++)
                {
                    var a = pt[i]; var b = pt[(i + 1) % pt.Count];
                    double av = horizontal ? a.Y : a.X, bv = horizontal ? b.Y : b.X;
                    double au = horizontal ? a.X : a.Y, bu = horizontal ? b.X : b.Y;
                    // The strict > test counts a vertex lying on the line only once and ignores
                    // edges lying on the line. It also keeps the divisor below non-zero.
                    if ((av > valor) == (bv > valor)) continue;
                    cruces.Add(au + (bu - au) * (valor - av) / (bv - av));
                }
            cruces.Sort();
            var res = new List<(double, double)>();
            // Sorted crossings are paired as entry and exit (even-odd rule). Spans of 1 cm or less
            // are dropped. In a 2×2 square with a hole from 0.5 to 1.5, the line at 1 gives
            // (0,0.5) and (1.5,2).
            for (int i = 0; i + 1 < cruces.Count; i += 2) if (cruces[i + 1] - cruces[i] > 0.01) res.Add((cruces[i], cruces[i + 1]));
            return res;
        }

        // =========================================== Escuadras de borde

        /// <summary>Escuadras de borde cada metro a lo largo del frente de la losa.</summary>
        private void EscuadrasDeBorde(CaraMetal fr)
        {
            var pinturaFn = MaterialOf(AcabadoMetal.Pintura);
            foreach (var u in RepartoModular.Separados(fr.Region.UMin, fr.Region.UMax, 0.20, 1.0))
            {
                // The bracket is a triangle: an upright along V from the bottom edge to 3 cm past
                // the top, plus an arm out 0.30 m along the normal.
                var pie = fr.Marco.P(u, fr.Region.VMin, Thickness + 0.02);
                var cabeza = fr.Marco.P(u, fr.Region.VMax + 0.03, Thickness + 0.02);
                var codo = fr.Marco.P(u, fr.Region.VMin, Thickness + 0.30);
                // The third bar is the diagonal brace from the arm's end back to near the top of
                // the upright. Each bracket is passed to AlLote with 3.6 as its weight.
                AlLote(PiezaMetal.Escuadra, new[]
                {
                    GeometriaMetal.Barra(pie, cabeza, ALA_RIEL, ALA_RIEL, fr.Marco.U, pinturaFn),
                    GeometriaMetal.Barra(pie, codo, ALA_RIEL, ALA_RIEL, fr.Marco.U, pinturaFn),
                    GeometriaMetal.Barra(codo, fr.Marco.P(u, fr.Region.VMax - 0.02, Thickness + ALA_RIEL), 0.03, 0.03, fr.Marco.U, pinturaFn)
                }, 3.6, "EB-40", 1);
            }
        }

        // =========================================== Inclinados y escaleras

        private void EncofrarInclinado(LinkedElementContext h)
        {
            // Top faces are kept only when their normal has Z below 0.94, i.e. when they are
            // tilted more than about 20 degrees.
            var caras = Caras(h, null, c => c.Tipo == EncofraTipoCara.Fondo || (c.Tipo == EncofraTipoCara.Lateral && c.Vertical) || (c.Tipo == EncofraTipoCara.Superior && c.Normal.Z < 0.94));
            if (caras.Count == 0) { writer.Avisar(string.Format(CultureInfo.CurrentCulture, Lang.Get("EncofraMetal_SinCaras"), ModelExtensions.ElementIdToLong(h.Element.Id))); return; }
            AjustarEsquinas(caras, Thickness);
            var fondos = caras.Where(c => c.Tipo == EncofraTipoCara.Fondo && !c.Region.Vacia).ToList();
            const double manoCasero = 0.18;    // Espesor de cálculo fijo para la red de puntales.
            foreach (var f in fondos)
            {
                var planes = Paneles(f, false, true);
                // Inclined bottoms always size the prop network with the fixed 0.18 m thickness,
                // never the element's own.
                if (options.Puntales) SoportesFondo(f, planes, manoCasero);
            }
            // Steep top faces get panels only, with no supports.
            foreach (var f in caras.Where(c => c.Tipo == EncofraTipoCara.Superior && !c.Region.Vacia)) Paneles(f, false, true);
            XYZ bajada = null;
            // The largest bottom face whose normal is tilted more than about 10 degrees from
            // straight down sets the reference direction.
            var dominante = fondos.Where(c => c.Normal.Z > -0.985).OrderByDescending(c => c.AreaM2).FirstOrDefault();
            if (dominante != null)
            {
                var pu = new XYZ(dominante.Normal.X, dominante.Normal.Y, 0);
                // bajada is the horizontal part of that normal. It stays null when the normal has
                // no horizontal part.
                if (pu.GetLength() > 1e-6) bajada = pu.Normalize();
            }
            var canto = caras.Where(c => c.Tipo == EncofraTipoCara.Lateral && !c.Region.Vacia).ToList();
            bool esEscalera = options.Modulo == ModuloMetal.Escalera;
            var tabicas = new List<CaraMetal>();
            foreach (var f in canto)
            {
                double ancho = f.Region.VMax - f.Region.VMin;
                double decl = f.Region.UMax - f.Region.UMin;
                // A riser is a stair face at most 0.30 m high and at least 0.30 m long that faces
                // against bajada within about 25 degrees. Without bajada, orientation is not
                // checked.
                bool esTabica = esEscalera && ancho <= 0.30 && decl >= 0.30 && (bajada == null || f.Normal.DotProduct(bajada) < -0.9);
                if (esTabica && options.Tabicas) { tabicas.Add(f); continue; }
                // Risers are dropped entirely when the Tabicas option is off; they never fall back
                // to plain panels.
                if (esTabica) continue;
                // Stair faces of 0.30 m or less that are not risers still go to Paneles.
                if (esEscalera && options.Costados && ancho > 0.30) Costado(f);
                else Paneles(f, options.Tumbados, false);
            }
            if (tabicas.Count > 0) Tabicas(tabicas);
        }

        /// <summary>Tabicas de chapa agrupadas por orientación; cuando hay dos o más, cuelgan de una zanca común.</summary>
        private void Tabicas(List<CaraMetal> tabicas)
        {
            var aceroFn = MaterialOf(AcabadoMetal.Chapa);
            var pinturaFn = MaterialOf(AcabadoMetal.Pintura);
            double s = CHAPA_RIEL;
            // Risers are bucketed by normal azimuth in steps of 0.05 rad (about 2.9 degrees), so
            // parallel risers share one stringer. The buckets at +pi and -pi (63 and -63) are one,
            // so risers facing -X share it whichever sign the noise in their Y has.
            foreach (var grupo in tabicas.GroupBy(t => (Math.Round(Math.Atan2(t.Normal.Y, t.Normal.X) * 20) + 126) % 126))
            {
                var lista = grupo.ToList();
                var pies = new List<XYZ>();
                foreach (var f in lista)
                {
                    double u0 = f.Region.UMin, u1 = f.Region.UMax, v0 = f.Region.VMin, v1 = f.Region.VMax;
                    var piezas = new List<Solid> { GeometriaMetal.Caja(f.Marco, u0, u1, v0 + 0.005, v1, 0, s, aceroFn),
                        GeometriaMetal.Caja(f.Marco, u0, u1, v1 - 0.005, v1, s, 0.05, pinturaFn) };
                    // Vertical stiffeners 6 mm wide are spaced by Separados with 0.08 and 0.40.
                    foreach (var u in RepartoModular.Separados(u0, u1, 0.08, 0.40)) piezas.Add(GeometriaMetal.Caja(f.Marco, u - 0.003, u + 0.003, v0 + 0.02, v1 - 0.005, s, 0.045, pinturaFn));
                    double area = Math.Abs(f.Contacto.Area);
                    // Null solids are filtered out first. Weight is steel at 7850 kg/m³ times
                    // length × (s × height + 3e-4) plus 1.5 kg. A 1.0 × 0.18 m riser gives 3.855
                    // kg plus 1413 kg per metre of s.
                    writer.Crear(piezas.Where(x => x != null).Cast<Solid>().ToList(), PiezaMetal.Tabica, CatalogoMetal.Medida(u1 - u0, v1 - v0), Rol(f), area, (u1 - u0) * (s * (v1 - v0) + 3e-4) * 7850 + 1.5);
                    pies.Add(f.Marco.P((u0 + u1) / 2, v1, 0.025));   // Punto de cuelgue en el centro del canto superior
                }
                // A single riser in a group gets no stringer.
                if (pies.Count < 2) continue;
                // La zanca corre 0,14 m por encima de los puntos de cuelgue y cada tabica se engancha a ella.
                var izq = pies.OrderBy(p => p.Z).First();
                var der = pies.OrderBy(p => p.Z).Last();
                // Offsets are converted from metres to feet because XYZ is in Revit internal
                // units.
                var baja = XYZ.BasisZ * (0.14 / 0.3048);
                var uu = (der - izq).Normalize();
                var chapa = MaterialOf(AcabadoMetal.Galvanizado);
                // The stringer runs from the lowest to the highest hanging point, lifted 0.14 m
                // and extended 0.30 m beyond each end.
                var barra = GeometriaMetal.TuboRectangular(izq + baja - uu * (0.30 / 0.3048), der + baja + uu * (0.30 / 0.3048), 0.1, 0.1, CHAPA_RIEL, XYZ.BasisZ, chapa);
                // The extensions add 0.6 m to the length. Hanging points 2.0 m apart give L=2.60,
                // weighed at 12 kg/m, i.e. 31.2 kg.
                double largo = (der - izq).GetLength() * 0.3048 + 0.6;
                if (barra != null && Libre(new[] { barra })) writer.Crear(new List<Solid> { barra }, PiezaMetal.Zanca, string.Format(CultureInfo.InvariantCulture, "100x100 L={0:0.00}", largo), Lang.Get("EncofraMetal_Rol_Zanca"), 0, largo * 12);
                foreach (var p in pies)
                {
                    // Projects the hanging point onto the stringer axis to find the stringer's
                    // height above it.
                    double d = (p - izq).DotProduct(uu);
                    // Lowered 0.05 m, half of the 100 mm tube, so the hanger ends at the
                    // stringer's underside.
                    var ap = izq + uu * d + baja - XYZ.BasisZ * (0.05 / 0.3048);
                    // One vertical hanger per riser, from its hanging point up to the stringer,
                    // passed to AlLote with 0.6 as its weight.
                    AlLote(PiezaMetal.Escuadra, new[] { GeometriaMetal.Barra(p, new XYZ(p.X, p.Y, ap.Z), ALA_RIEL, 0.0080, uu, chapa) }, 0.6, "CL-40", 1);
                }
            }
        }

        /// <summary>Costado de escalera: el contorno mayor de la cara se corta en paneles de hasta 2 m.</summary>
        private void Costado(CaraMetal c)
        {
            // El bucle de mayor área es el contorno exterior; los huecos se ignoran.
            var buc = c.Region.Bucles.OrderByDescending(b => Math.Abs(Region2D.AreaConSigno(b))).FirstOrDefault();
            // A region with no loops produces nothing.
            if (buc == null) return;
            foreach (var t in RepartoModular.Completo(c.Region.UMax - c.Region.UMin, 2.00))
            {
                double u0 = c.Region.UMin + t.Desde, u1 = c.Region.UMin + t.Hasta;
                // The window reaches 1 m beyond the V range, so clipping cuts only along U.
                var ventana = new List<Point2D> { new Point2D(u0, c.Region.VMin - 1), new Point2D(u1, c.Region.VMin - 1), new Point2D(u1, c.Region.VMax + 1), new Point2D(u0, c.Region.VMax + 1) };
                var hueco = Region2D.Recortar(buc, ventana);
                if (hueco.Count < 3) continue;
                double area = c.Contacto.AreaDentro(ventana);
                // Slices under 0.01 m² are skipped.
                if (Math.Abs(Region2D.AreaConSigno(hueco)) < 1e-2) { continue; }
                double du = hueco.Min(p => p.X), dv = hueco.Min(p => p.Y);
                // Points are shifted to a local origin at the slice's minimum U and V, and the
                // frame is translated by the same amounts so the panel lands in place.
                var loc = hueco.Select(p => new Point2D(p.X - du, p.Y - dv)).ToList();
                var piezas = GeometriaMetal.Panel(c.Marco.Trasladado(du, dv, 0), 0, 0, family, options.Nervios, MaterialOf, loc, null);
                // Weight is the contact area inside the slice times the family's kg/m² plus 10 %.
                writer.Crear(piezas, PiezaMetal.Costado, CatalogoMetal.Medida(u1 - u0, hueco.Max(p => p.Y) - dv), Rol(c), area, area * family.KgM2 * 1.1);
            }
        }

        private bool Cimentacion
        {
            // True only for the footing, foundation beam and plinth modules.
            get { return options.Modulo == ModuloMetal.Zapata || options.Modulo == ModuloMetal.VigaCimentacion || options.Modulo == ModuloMetal.Sobrecimiento; }
        }

        private double FondoRiel
        {
            // 0.10 for the Panelon family and 0.08 for every other family.
            get { return family.Familia == FamiliaPanel.Panelon ? 0.10 : 0.08; }
        }
    }
}

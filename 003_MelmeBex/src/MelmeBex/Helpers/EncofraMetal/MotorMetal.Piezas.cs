/*
 * Places the metal accessories of a formwork layout on a set of faces, using per-face dictionaries
 * (panel plans, rail heights, occupied heights) prepared by the caller and keyed by the same
 * CaraMetal objects. EsquinasExteriores pairs each vertical face edge with the neighbouring face
 * that ends at the same point, clips their common vertical spans, and hands each span to
 * Esquinero, which builds two slotted plates, records the corner piece and then adds wedge sets or
 * anchors. The column and wall routines choose prop positions and send them through
 * AplomadorEnPiso and Aplomador. Tramos splits a face region into vertical spans at a given u, and
 * Cabeza picks the prop head height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Localization;
using MelmeBex.Models.EncofraMetal;

namespace MelmeBex.Helpers.EncofraMetal
{
    public sealed partial class MotorMetal
    {
        private void EsquinasExteriores(List<CaraMetal> caras, Dictionary<CaraMetal, List<PanelPlan>> planes, Dictionary<CaraMetal, List<double>> ocupados)
        {
            // The ContainsKey filter is what makes the later planes[c] and planes[o] lookups
            // succeed, since both faces come from this list.
            var calles = caras.Where(c => c.Vertical && !c.Region.Vacia && planes.ContainsKey(c)).ToList();
            // Holds the face-index pair ordered as (min, max), so a corner reached first from one
            // face and then from the other is built only once.
            var hechas = new HashSet<(int, int)>();
            var pin = MaterialOf(AcabadoMetal.Pintura);
            var galv = MaterialOf(AcabadoMetal.Galvanizado);
            double v0 = family.ChapaM;
            double w = family.PerfilM;
            double wr = family.FondoM;
            double t = Thickness;
            double te = Math.Max(family.PerfilM, 0.005);
            // Passed to Esquinero as its last parameter, also named wr there, and used as the
            // wedge offset; it is not the same value as the local wr (FondoM).
            double wapoyo = v0 + wr / 2.0;
            foreach (var c in calles)
            {
                var ladosC = new[] { -1, 1 };
                for (int k = 0; k < ladosC.Length; k++)
                {
                    int signo = ladosC[k];
                    double uE = signo > 0 ? c.Region.UMax : c.Region.UMin;
                    // The probe sits 0.003 inside the edge so that it samples the region itself
                    // rather than its boundary.
                    var (v0rel, v1rel) = Vertical(c.Region, uE - signo * 0.003);
                    if (v1rel - v0rel < 0.15) continue;
                    var medio = c.Marco.P(uE, (v0rel + v1rel) / 2.0, 0.0);
                    // The neighbour is the first other face whose PuntoInterior returns a value at
                    // the XY of the edge midpoint.
                    var o = calles.FirstOrDefault(x => x != c && !x.Region.Vacia && x.PuntoInterior(medio.X, medio.Y).HasValue);
                    if (o == null) continue;
                    var (local, _, _) = o.Marco.Local(medio);
                    // The neighbour qualifies only if the point falls within 0.006 of its UMax
                    // (+1) or its UMin (-1); e.g. local 2.003 with UMax 2.0 gives +1, while a
                    // point in mid-face gives 0 and the pair is skipped.
                    int signoO = Math.Abs(local - o.Region.UMax) < 0.006 ? 1 : (Math.Abs(local - o.Region.UMin) < 0.006 ? -1 : 0);
                    if (signoO == 0) continue;
                    if (!hechas.Add((Math.Min(c.Indice, o.Indice), Math.Max(c.Indice, o.Indice)))) continue;
                    double uo = signoO > 0 ? o.Region.UMax : o.Region.UMin;
                    var bordeC = planes[c].Where(p => p.U0 < uE - signo * 0.004 && p.U1 > uE - signo * 0.004).ToList();
                    var bordeO = planes[o].Where(p => p.U0 < uo - signoO * 0.004 && p.U1 > uo - signoO * 0.004).ToList();
                    // Clips the neighbour's spans to this edge's vertical range before they are
                    // crossed with this face's own spans.
                    var tramosO = Tramos(o.Region, uo - signoO * 0.003).Select(s => (Math.Max(s.V0, v0rel), Math.Min(s.V1, v1rel))).ToList();
                    foreach (var (_0, _1) in Tramos(c.Region, uE - signo * 0.003))
                    {
                        foreach (var (a, b) in tramosO)
                        {
                            double lo = Math.Max(_0, Math.Min(a, b));
                            double hi = Math.Min(_1, Math.Max(a, b));
                            // Overlaps shorter than 0.15 get no corner piece.
                            if (hi - lo < 0.15) continue;
                            Esquinero(c, signo, uE, lo, hi, bordeC, o, uo, bordeO, ocupados, pin, galv, w, t, te, wapoyo);
                        }
                    }
                }
            }
        }

        private void Esquinero(CaraMetal c, int signo, double uE, double v0, double v1, List<PanelPlan> bordeC, CaraMetal o, double uo, List<PanelPlan> bordeO, Dictionary<CaraMetal, List<double>> ocupados, ElementId pin, ElementId galv, double tf, double t, double te, double wr)
        {
            // Panel joint heights lying more than 0.05 inside the span become slot positions in
            // the first plate.
            var estC = bordeC.SelectMany(p => new[] { p.V0, p.V1 }).Where(x => x > v0 + 0.05 && x < v1 - 0.05).ToList();
            // The neighbour's joint heights are reflected about the span's middle; e.g. v0 = 0, v1
            // = 3 and x = 1 give 2.
            var estO = bordeO.SelectMany(p => new[] { p.V0, p.V1 }).Select(x => v0 + v1 - x).Where(x => x > v0 + 0.05 && x < v1 - 0.05).ToList();
            var lotesC = bordeC.SelectMany(p => Estorbos(p, true)).ToList();
            var lotesO = bordeO.SelectMany(p => Estorbos(p, true)).Select(e => (a: v0 + v1 - e.Item1, b: e.Item2)).ToList();
            var m = c.Marco;
            // The first plate lies in this face's plane and is shifted back by te when signo is
            // negative. The second stands perpendicular along U * signo and is te thinner, which
            // gives the weight factor (2t − te)·te.
            var placas = new List<Solid>
            {
                GeometriaMetal.PlacaRanurada(
                    new Marco(m.P(signo > 0 ? uE : uE - te, 0, 0), m.V, m.N, m.U),
                    v0, v1, 0, t, te,
                    estC.Select(e => new Point2D(e, 0)).ToList(), pin),
                GeometriaMetal.PlacaRanurada(
                    new Marco(m.P(uE + signo * te, 0, 0), m.V, m.U * signo, m.N),
                    v0, v1, 0, t - te, te,
                    estO.Select(e => new Point2D(e, 0)).ToList(), pin)
            };
            // If Libre rejects the plates, nothing at all is created for this corner: no piece, no
            // wedges and no anchors.
            if (!Libre(placas)) return;
            double altura = v1 - v0;
            // Example weight: t = 0.1, te = 0.005, height 2 and density 7850 give 0.195 × 0.005 ×
            // 2 × 7850 × 1.05 ≈ 16.07.
            writer.Crear(
                placas.Where(x => x != null).Cast<Solid>().ToList(),
                PiezaMetal.EsquinaExterior, CatalogoMetal.Medida(t, altura),
                Rol(c), 0, (2.0 * t - te) * te * altura * family.DensidadKgM3 * 1.05, 1, 7850);

            if (!options.Uniones) return;
            // Arriostres: lotes que la juntura C arma sobre si misma y pueden
            // cargar el puntal; la placa O es perpendicular y va arriba
            var juntoC = PuntosDeCuna(v0, v1, estC, estC, lotesC, lotesC, 0.3);
            // Points on O that lie within 0.05 of a point on C are dropped so the two wedge sets
            // do not coincide. If none remain, up to two raw O joint heights clear of C are used
            // instead.
            var puntosO = PuntosDeCuna(v0, v1, estO, estO, lotesO, lotesO, 0.3).Where(x => !juntoC.Any(e => Math.Abs(e - x) < 0.05)).ToList();
            if (puntosO.Count == 0) puntosO = estO.Where(x => juntoC.All(e => Math.Abs(e - x) > 0.05)).Take(2).ToList();
            // Wedges on C sit wr out along the face normal; wedges on O sit wr along U * signo and
            // face along the normal.
            foreach (double zz in juntoC) AlLote(PiezaMetal.Cuna,
                JuegoDeCunas(m.P(uE, zz, wr), m.U * signo, m.V, tf, te, galv),
                0.45, "24x6", 1);
            foreach (double zz in puntosO) AlLote(PiezaMetal.Cuna,
                JuegoDeCunas(m.P(uE + signo * wr, zz, 0), m.N, m.V, tf, te, galv),
                0.45, "24x6", 1);

            // Anclaje tras sacar el encofrado: una sobre el dorso de la
            // esquina y otra atada al muro, donde han de quedar en el hormigón
            if (juntoC.Count > 0 && puntosO.Count > 0) return;
            var oc = ocupados.TryGetValue(c, out var L1) ? L1 : new List<double>();
            var oo = (ocupados.TryGetValue(o, out var L2) ? L2 : new List<double>()).Select(x => v0 + v1 - x);
            // Occupied heights on both faces (O's reflected like its joints) block 0.10 on each
            // side, and the span ends block 0.06.
            var evitar = oc.Concat(oo).Select(x => (cx: x, rx: 0.10))
                .Concat(new[] { (cx: v0, rx: 0.06), (cx: v1, rx: 0.06) }).ToList();
            bool sobreC = juntoC.Count == 0;
            bool sobreO = puntosO.Count == 0;
            var anclas = RepartoModular.Separados(v0, v1, Math.Min(0.2, (v1 - v0) / 4.0), sobreC && sobreO ? 0.5 : 0.8);
            for (int i = 0; i < anclas.Count; i++)
            {
                // When both sides lack wedges, anchors alternate between faces, with even indices
                // on C and odd indices on O; otherwise every anchor goes to the side that lacks
                // wedges.
                bool sobreLaC = sobreC && (!sobreO || i % 2 == 0);
                double? z = Corrido(anclas[i], v0, v1, evitar);
                if (z == null) continue;
                if (sobreLaC) Union(m, uE, z.Value, true, false, galv);
                else Union(o.Marco, uo, ValueAtHeight(o, m.P(uE, z.Value, 0).Z), true, false, galv);
            }
        }

        private static double? Corrido(double objetivo, double a, double b, List<(double cx, double rx)> estorbos)
        {
            // Searches outward from objetivo in 0.01 steps up to 0.15, testing above before below.
            // For example, a target of 1.00 with an obstacle at 0.95 of radius 0.10 first clears
            // at 1.05. Candidates must lie strictly inside (a, b), and null means nothing fit.
            for (int k = 0; k <= 15; k++)
                foreach (double z in new[] { objetivo + k * 0.01, objetivo - k * 0.01 })
                    if (z > a && z < b && estorbos.All(e => Math.Abs(e.cx - z) >= e.rx - 1e-6)) return z;
            return null;
        }

        // Aplomador en la hoja más ancha y, si la hay, en la perpendicular a
        // ella. Cuelgan del riel más cercano a dos tercios de la altura y
        // arrancan en la base de la cara
        private void AplomadoresColumna(List<CaraMetal> caras, Dictionary<CaraMetal, List<double>> rieles, Dictionary<CaraMetal, List<double>> ocupados)
        {
            // Ordered by width so that vivas[0] is the widest face.
            var vivas = caras.Where(c => !c.Region.Vacia).OrderByDescending(c => c.Region.UMax - c.Region.UMin).ToList();
            if (vivas.Count == 0) return;
            var conPuntal = new List<CaraMetal> { vivas[0] };
            // A face counts as perpendicular when the absolute dot product of its normal with the
            // widest face's normal is below 0.2.
            var cruz = vivas.Skip(1).FirstOrDefault(c => Math.Abs(c.Normal.DotProduct(vivas[0].Normal)) < 0.2);
            if (cruz != null) conPuntal.Add(cruz);                     // segunda hoja del ángulo
            foreach (var c in conPuntal)
            {
                double len = c.Region.VMax - c.Region.VMin;
                if (len < 1.2) continue;
                double u = (c.Region.UMin + c.Region.UMax) / 2;
                // Indexes rieles[c] and ocupados[c] directly, so both dictionaries must contain
                // every face that passes the filter. These props get no back brace.
                var (vCab, w) = Cabeza(c.Region.VMin + len * 0.66, rieles[c], ocupados[c]);
                Aplomador(c, u, vCab, w, c.Region.VMin, null, 0);
            }
        }

        private void AplomadoresMuro(CaraMetal c, List<CaraMetal> caras, Dictionary<CaraMetal, List<double>> rieles, List<Amarre> amarres)
        {
            // Hoja opuesta del muro, por si en esta no se encuentra apoyo
            CaraMetal hoja2 = caras.FirstOrDefault(o => o != c && !o.Region.Vacia && o.Normal.DotProduct(c.Normal) < -0.99);
            var zonas = RepartoModular.Separados(c.Region.UMin, c.Region.UMax, 0.5, 3.0);
            foreach (double d in zonas)
            {
                double u = d;
                // Si en esa junta ya se ata con amarres, el puntal de la cara
                // va decalado y no se cuelga de allí
                var sobre = amarres.Where(p => Math.Abs(p.EnA.X - u) < 0.14).ToList();
                if (sobre.Count > 0)
                {
                    double plano = sobre.OrderBy(p => Math.Abs(p.EnA.X - u)).First().EnA.X;
                    double mitad = (c.Region.UMin + c.Region.UMax) / 2;
                    // Moves 0.16 off the nearest tie, toward the face's middle; e.g. UMin 0, UMax
                    // 4 and a tie at 0.5 give u = 0.66.
                    u = plano + (plano < mitad ? 0.16 : -0.16);
                }
                foreach (var (vlo, vhi) in Tramos(c.Region, u))
                {
                    if (vhi - vlo < 1.2) continue;
                    double zLo = c.Marco.P(u, vlo, 0).Z;
                    // Al pie de la cara se coloca aunque no encuentre losa debajo
                    bool faldon = vlo <= c.Region.VMin + 0.05;
                    if (AplomadorEnPiso(c, u, vlo, vhi, rieles[c], faldon)) continue;
                    if (hoja2 == null) continue;
                    var (ub, _, _) = hoja2.Marco.Local(c.Marco.P(u, (vlo + vhi) / 2, 0));
                    // Picks the opposite face's span whose bottom Z is within 0.05/0.3048 of this
                    // span's bottom. If none matches, the default (0, 0) tuple fails the length
                    // test below.
                    var verT = Tramos(hoja2.Region, ub).FirstOrDefault(t => Math.Abs(hoja2.Marco.P(ub, t.V0, 0).Z - zLo) < 0.05 / 0.3048);
                    if (verT.V1 - verT.V0 < 1.2) continue;
                    AplomadorEnPiso(hoja2, ub, verT.V0, verT.V1, rieles[hoja2], false);
                }
            }
        }

        // Aplomador con apoyo en piso: si no hay losa a su alcance no se
        // coloca, salvo que vaya al terreno
        private bool AplomadorEnPiso(CaraMetal c, double u, double vlo, double vhi, List<double> rieles, bool alTerreno)
        {
            // Only rails at least 0.1 inside the span are used, and the same list serves Cabeza as
            // both rails and occupied heights.
            var nv = rieles.Where(x => x > vlo + 0.1 && x < vhi - 0.1).ToList();
            var (vCab, w) = Cabeza(vlo + (vhi - vlo) * 0.66, nv, nv);
            double len = vCab - vlo;
            // The foot sits out from the face by 70% of the head height above the base, but never
            // less than 0.6.
            double segAp = Math.Max(0.6, 0.7 * len);
            var apoyo = c.Marco.P(u, vlo + 0.3, w + segAp);
            double cur = ApoyoBajo(apoyo, 0, out bool posOk);
            double losa = c.Marco.P(u, vlo, 0).Z;
            // Unless alTerreno, the prop is refused when ApoyoBajo reports no valid support or
            // finds it more than 0.60/0.3048 below the face base.
            if (!alTerreno && (!posOk || cur < losa - 0.60 / 0.3048)) return false;
            // La tornapunta va a un riel por debajo de la cabeza, el más
            // cercano a un cuarto de la altura
            var libres = nv.Where(x => x < vCab - 0.5).ToList();
            // Uses the rail at least 0.5 below the head that lies closest to quarter height; with
            // no such rail it uses quarter height itself and the offset Thickness alone.
            double vApoyo = libres.Count > 0 ? libres.OrderBy(x => Math.Abs(x - (vlo + 0.25 * (vhi - vlo)))).First() : vlo + 0.25 * (vhi - vlo);
            double wApoyo = libres.Count > 0 ? Thickness + FondoRiel : Thickness;
            Aplomador(c, u, vCab, w, vlo, vApoyo, wApoyo);
            return true;
        }

        private static List<(double V0, double V1)> Tramos(Region2D r, double u)
        {
            var cortes = new List<double>();
            foreach (var b in r.Bucles)
                if (b.Any(p => Math.Abs(p.X - u) < 1e-4)) { u += 7e-4; break; }
            foreach (var b in r.Bucles)
                for (int i = 0; i < b.Count; i++)
                {
                    var a = b[i]; var c = b[(i + 1) % b.Count];
                    if ((a.X > u) == (c.X > u)) continue;
                    // Linear interpolation of v where the edge crosses u.
                    cortes.Add(a.Y + (c.Y - a.Y) * (u - a.X) / (c.X - a.X));
                }
            cortes.Sort();
            var tramos = new List<(double, double)>();
            // Sorted crossings pair up as inside intervals: a 2×3 rectangle with a hole over v
            // 0.5..1.5, probed at u = 1, gives (0, 0.5) and (1.5, 3).
            for (int i = 0; i + 1 < cortes.Count; i += 2) tramos.Add((cortes[i], cortes[i + 1]));
            return tramos;
        }

        // Cabeza del aplomador: en el riel más cercano o, sin rieles, sobre
        // el propio perfil apartada de lo ya ocupado
        private (double, double) Cabeza(double objetivo, List<double> rieles, List<double> ocupados)
        {
            // With rails present, the nearest rail wins and the head sits Thickness + FondoRiel
            // out from the face.
            if (rieles.Count > 0)
                return (rieles.OrderBy(x => Math.Abs(x - objetivo)).First(), Thickness + FondoRiel);
            double v = objetivo;
            foreach (double o in ocupados.OrderBy(x => Math.Abs(x - objetivo)))
                if (Math.Abs(o - v) < 0.12) v = o + (v >= o ? 0.12 : -0.12);
            return (v, Thickness);
        }

        private void Aplomador(CaraMetal c, double u, double vCabeza, double wApoyo, double vBase, double? vTorna, double wTorna)
        {
            double largo = vCabeza - vBase;
            var cabeza = c.Marco.P(u, vCabeza, wApoyo);
            var pie = c.Marco.P(u, vBase + 0.3, wApoyo + Math.Max(0.6, 0.7 * largo));
            double suelo = ApoyoBajo(pie, 0);
            // When the support found lies more than 4/0.3048 below the foot, the foot falls back
            // to the Z of the face base.
            if (suelo < pie.Z - 4.0 / 0.3048) suelo = c.Marco.P(u, vBase, 0).Z;
            var base0 = new XYZ(pie.X, pie.Y, suelo);
            // If the main prop is not placed, no back brace is added either. A brace is also
            // skipped when no brace point is given or the prop is 1.8 or shorter.
            if (!PuntalAplome(base0, cabeza, c.Normal, c.Marco.U, Lang.Get("EncofraMetal_Rol_Aplomador"), 0.03, 0.024)) return;
            if (!vTorna.HasValue || largo <= 1.8) return;
            var horizontal = new XYZ(c.Normal.X, c.Normal.Y, 0);
            // Lateral is horizontal and perpendicular to the face normal. It is BasisX when the
            // normal has no horizontal part.
            var lateral = horizontal.GetLength() > 1e-6 ? XYZ.BasisZ.CrossProduct(horizontal.Normalize()) : XYZ.BasisX;
            // The brace foot is shifted 0.24/0.3048 sideways, moved back against the normal by
            // 0.25·largo/0.3048, and lifted 0.3/0.3048 before its support is probed.
            var pieT = base0 + lateral * 0.24 / 0.3048 - horizontal.Normalize() * 0.25 * largo / 0.3048 + XYZ.BasisZ * 0.3 / 0.3048;
            double sueloT = ApoyoBajo(pieT, 0);
            if (sueloT < pieT.Z - 4.0 / 0.3048) sueloT = suelo;
            PuntalAplome(new XYZ(pieT.X, pieT.Y, sueloT), c.Marco.P(u, vTorna.Value, wTorna), c.Normal, c.Marco.U, Lang.Get("EncofraMetal_Rol_Tornapunta"), 0.024, 0.02);
        }
    }
}

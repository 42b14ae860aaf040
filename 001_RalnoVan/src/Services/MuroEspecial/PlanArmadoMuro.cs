/*
 * Builds a PlanMuro for one wall section from a GeometriaMuro and an ArmadoMuroConfig. Calcular
 * reads each steel group and places the bars in order: the vertical bars of both faces, then the
 * horizontals, the crown hairpin, the footing mats and their longitudinals, and the shear key.
 * Each set of bars is added as a BarraPlan whose points lie on the bar axis. The verticals must
 * come first because the segments they record are later used to drop top footing longitudinals
 * that would clash with them. Every adjustable length is written into Efectivos and, where it can
 * be dragged, into a ManijaPlan with its limits and automatic flag. Rounding, counting, splitting
 * into commercial pieces and even spacing are exposed as public helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Helpers;

namespace RalnoVan.Services.MuroEspecial
{
    /// <summary>
    /// Plan de armado de un muro (cara de tierra y cara libre), con o sin zapata, a partir de una geometría y una configuración.
    /// Todas las coordenadas de las barras se dan a su EJE. Lo que el usuario puede ajustar (anclaje, traslape, patas,
    /// largo del bastón) se registra como una "manija": el motor pone el valor por defecto y guarda dónde se dibuja y
    /// entre qué límites se mueve; el valor usado queda en los efectivos del plan.
    /// </summary>
    public static class PlanArmadoMuro
    {
        /// <summary>
        /// Rounds up to the next multiple of paso. The small epsilon keeps exact multiples in
        /// place, so 1250 stays 1250, 1234 becomes 25 × 50 = 1250, and 1251 becomes 1300.
        /// </summary>
        public static double Redondear(double mm, double paso = 50) => Math.Ceiling(mm / paso - 1e-9) * paso;

        /// <summary>Traslape a tracción, Clase B, según ACI 318-19.</summary>
        public static double Traslape(double d, ArmadoMuroConfig c) =>
            c.Traslape > 0 ? c.Traslape : Redondear(Aci318.TensionLapSplice(d, c.Fy, c.Fc, TensionSpliceClass.B,
                CastingPosition.Other, BarCoating.Uncoated, ConcreteWeight.Normal, 1.5));

        /// <summary>Desarrollo (anclaje) a tracción según ACI 318-19.</summary>
        public static double Desarrollo(double d, ArmadoMuroConfig c) =>
            Redondear(Aci318.TensionLd(d, c.Fy, c.Fc, CastingPosition.Other, BarCoating.Uncoated, ConcreteWeight.Normal, 1.5));

        /// <summary>Cuántas piezas en un ancho, dejando cada extremo con su recubrimiento.</summary>
        public static int Cantidad(double largo, double recExtremos, BarraPlan b)
        {
            // Usable width after both end covers, one bar diameter and the stagger. For 3000 wide,
            // 50 cover, Ø16, no stagger and 200 spacing this is 2884, giving floor(14.42) + 1 = 15
            // bars.
            double desde = largo - 2 * recExtremos - b.Diametro - b.Desfase;
            // A width with no room left, or a zero spacing, still yields one bar, never zero.
            if (desde <= 0 || b.Separacion <= 0) return 1;
            return (int)Math.Floor(desde / b.Separacion + 1e-9) + 1;
        }

        /// <summary>Cuántas piezas comerciales para un largo, con su traslape; en cada unión el traslape se mide a eje.</summary>
        public static int Tramos(double largo, double comercial, double traslape)
        {
            // One piece when the length fits in a commercial bar, or when the bar is not longer
            // than the lap, since the division below would then be meaningless or negative.
            if (largo <= comercial || comercial <= traslape) return 1;
            // Each extra piece adds comercial − traslape of length. For example, 20000 with 12000
            // bars and an 800 lap gives ceil(19200 / 11200) = 2 pieces.
            return (int)Math.Ceiling((largo - traslape) / (comercial - traslape) - 1e-9);
        }

        /// <summary>
        /// Trocea un largo en piezas comerciales que se traslapan. <paramref name="desfase"/>, si es positivo, fija el largo
        /// de la primera pieza para alternar los empalmes entre barras vecinas.
        /// </summary>
        public static List<(double A, double B)> Piezas(double a, double b, double comercial, double traslape, double desfase)
        {
            var piezas = new List<(double, double)>();
            // The span is kept whole when it fits one bar, or when the bar is not more than 1.5
            // laps long and each piece would add too little new length.
            if (b - a <= comercial || comercial <= traslape * 1.5) { piezas.Add((a, b)); return piezas; }

            double inicio = a;
            // The first cut sits at desfase when one is given, otherwise at a full commercial
            // length.
            double fin = desfase > 0 ? a + desfase : a + comercial;
            while (true)
            {
                // The last piece always ends exactly at b. From 0 to 20000 with 12000 bars, an 800
                // lap and no offset, this gives (0, 12000) then (11200, 20000). With desfase 6000
                // it gives (0, 6000), (5200, 17200), (16400, 20000).
                if (fin >= b - 1e-6) { piezas.Add((inicio, b)); break; }
                piezas.Add((inicio, fin));
                // The next piece starts one lap back, so consecutive pieces overlap by exactly
                // traslape. Because comercial exceeds 1.5 laps here, each pass advances and the
                // loop ends.
                inicio = fin - traslape;
                fin = inicio + comercial;
            }
            return piezas;
        }

        /// <summary>
        /// Levels are measured with v = 0 at the wall base, which is also the top of the footing,
        /// so footing bars sit at negative v. The u coordinate runs horizontally across the
        /// section.
        /// </summary>
        public static PlanMuro Calcular(GeometriaMuro g, ArmadoMuroConfig c)
        {
            var p = new PlanMuro();
            if (g.Altura <= 0 || g.EspesorBase <= 0) return p; // 0×0: el error lo dice el motor

            AceroGrupo VT = c[GrupoMuro.VerticalTierra], VL = c[GrupoMuro.VerticalLibre], B = c[GrupoMuro.Baston];
            AceroGrupo HT = c[GrupoMuro.HorizontalTierra], HL = c[GrupoMuro.HorizontalLibre], CO = c[GrupoMuro.Corona];
            AceroGrupo ZI = c[GrupoMuro.ZapataInferior], ZS = c[GrupoMuro.ZapataSuperior], LI = c[GrupoMuro.LongInferior],
                LS = c[GrupoMuro.LongSuperior];

            // The hairpin is used only when the crown group is active. Otherwise the verticals run
            // up to the plain crown cover and no hairpin diameter is reserved.
            bool tieneHorquilla = c.Remate == RemateSuperior.Horquilla && CO.Activo;
            bool conZapata = g.TieneZapata;
            double h = g.Altura;

            // The earth face has its inward side toward −u and the free face toward +u, so offsets
            // passed to Cara.En from either face move toward the other face.
            var caraTierra = new Cara(new PuntoMuro(g.TierraBase, 0), new PuntoMuro(g.TierraCorona, h), adentro: -1);
            var caraLibre = new Cara(new PuntoMuro(0, 0), new PuntoMuro(g.LibreCorona, h), adentro: +1);

            // Niveles (a eje) de las barras de la zapata
            double vZi = g.FondoZapata + c.RecZapataInferior + ZI.Diametro / 2;
            // The bottom longitudinals sit directly on the bottom transverse mat, half of each
            // diameter apart axis to axis. The top mat hangs below v = 0 by its cover, and the top
            // longitudinals sit directly under it.
            double vLi = vZi + ZI.Diametro / 2 + LI.Diametro / 2;
            double vZs = -c.RecZapataSuperior - ZS.Diametro / 2;
            double vLs = vZs - ZS.Diametro / 2 - LS.Diametro / 2;

            // Pata de las barras de la zapata.
            double pataZapata = 0;
            if (conZapata)
            {
                // Default hook height is 12Ø of the bottom bar, limited to the clear height
                // between both mats and never negative. For example, a 500 deep footing with
                // covers 75 and 50, Ø16 and Ø12 gives min(192, 347) = 192, which rounds to 195.
                double zSuelo = Math.Max(0, Math.Min(12 * ZI.Diametro, g.AltoZapata
                    - c.RecZapataInferior - c.RecZapataSuperior - ZI.Diametro - ZS.Diametro));
                pataZapata = c.PataZapata > 0 ? c.PataZapata : Redondear(zSuelo, 5);
                // Whether automatic or user set, the hook may not exceed the depth above the
                // bottom mat and under the top cover, which is 359 in the same example.
                pataZapata = Math.Min(pataZapata, Math.Max(0, g.AltoZapata - c.RecZapataInferior
                    - c.RecZapataSuperior - ZI.Diametro));
                p.Efectivos[ParametroMuro.PataZapata] = pataZapata;
            }

            #region Verticales dobladas en L
            // Collects each vertical segment as (start, end, diameter) so that top footing
            // longitudinals crossing one can be skipped later.
            var lineasVerticales = new List<(PuntoMuro a, PuntoMuro b, double d)>();
            if (VT.Activo) Vertical(g, c, p, caraTierra, VT, GrupoMuro.VerticalTierra, GrupoMuro.ArranqueTierra,
                c.RecTierra, desfase: 0, dHorquilla: tieneHorquilla ? CO.Diametro : 0, conZapata, vZi, ZI, lineasVerticales);
            // The free face verticals are staggered half a spacing from the earth face verticals.
            if (VL.Activo) Vertical(g, c, p, caraLibre, VL, GrupoMuro.VerticalLibre, GrupoMuro.ArranqueLibre,
                c.RecLibre, desfase: VL.Separacion / 2, dHorquilla: tieneHorquilla ? CO.Diametro : 0, conZapata, vZi, ZI, lineasVerticales);

            // El bastón, doblado igual que las verticales.
            if (B.Activo && conZapata)
            {
                double desarrollo = Desarrollo(B.Diametro, c);
                double tr = Traslape(B.Diametro, c);
                // The default length is a third of the wall height plus the development length,
                // rounded up to 50.
                double largoPorDefecto = Redondear(g.Altura / 3 + desarrollo);
                double bastonMax = g.Altura - c.RecCorona - 100;
                double bastonLargo = c.LargoBaston > 0 ? c.LargoBaston : largoPorDefecto;
                // Nunca menos que el traslape ni más que el máximo.
                bastonLargo = Math.Max(Math.Min(tr, bastonMax), Math.Min(bastonLargo, bastonMax));
                // If the lap exceeds bastonMax, bastonMax wins. With an 800 lap and a 2850
                // maximum, a requested 500 becomes 800 and 4000 becomes 2850.
                p.Efectivos[ParametroMuro.LargoBaston] = bastonLargo;

                // Placed at the same cover as the earth verticals, with its foot resting on the
                // bottom mat like theirs.
                double v0 = c.RecTierra + B.Diametro / 2;
                double pieB = Pie(conZapata, vZi, ZI, LI, g, c, B.Diametro);
                var piB = caraTierra.En(v0, pieB);
                var arribaB = caraTierra.En(v0, bastonLargo);
                var pataB = Pata(g, c, piB.U, B.Diametro, ZI); // el bastón también se dobla como la vertical
                var bastonPts = new List<PuntoMuro>();
                // A hook of 1 mm or less is dropped, so the bar stays a straight segment.
                if (pataB.S > 1) bastonPts.Add(new PuntoMuro(piB.U + pataB.Sentido * pataB.S, piB.V));
                bastonPts.Add(piB); bastonPts.Add(arribaB);
                // Offset half the earth vertical spacing so each baston falls between two
                // verticals. Without earth verticals its own spacing is used.
                p.Barras.Add(new BarraPlan
                {
                    Grupo = GrupoMuro.Baston, Forma = FormaBarra.Seccion, Diametro = B.Diametro,
                    Separacion = B.Separacion, Desfase = (VT.Activo ? VT.Separacion : B.Separacion) / 2, Puntos = bastonPts
                });
                // Recorded among the vertical segments so the top longitudinals also avoid it.
                lineasVerticales.Add((piB, arribaB, B.Diametro));
                // The handle sits at the top end and moves along the earth face direction, between
                // the lap and bastonMax.
                p.Manijas.Add(new ManijaPlan
                {
                    Parametro = ParametroMuro.LargoBaston, Grupo = GrupoMuro.Baston, Punto = arribaB,
                    Eje = caraTierra.Direccion, Valor = bastonLargo, Minimo = tr, Maximo = bastonMax,
                    Automatico = c.LargoBaston <= 0
                });
            }
            #endregion

            // Las horizontales se detienen bajo el remate de la corona: el gancho de las verticales o la horquilla.
            double remateTope = c.Remate == RemateSuperior.Gancho
                ? Math.Max(VT.Activo ? VT.Diametro : 0, VL.Activo ? VL.Diametro : 0)
                : (tieneHorquilla ? CO.Diametro : 0);
            // Horizontals sit inward of the verticals of their face: cover plus the vertical
            // diameter, plus half their own diameter added in Horizontales.
            if (HT.Activo) Horizontales(g, c, p, caraTierra, HT, GrupoMuro.HorizontalTierra, c.RecTierra + (VT.Activo ? VT.Diametro : 0), remateTope);
            if (HL.Activo) Horizontales(g, c, p, caraLibre, HL, GrupoMuro.HorizontalLibre, c.RecLibre + (VL.Activo ? VL.Diametro : 0), remateTope);
            // The hairpin's offset uses only the earth vertical diameter.
            if (tieneHorquilla) Horquilla(g, c, p, caraTierra, caraLibre, CO, dVertical: VT.Activo ? VT.Diametro : 0);

            if (conZapata)
            {
                // The bottom mat ends keep the side cover, measured to the bar axis.
                double uIzq = g.ZapataIzquierda + c.RecLateral + ZI.Diametro / 2;
                double uDer = g.ZapataDerecha - c.RecLateral - ZI.Diametro / 2;

                // Parrilla inferior: todo lo ancho de la zapata, con patas hacia arriba.
                if (ZI.Activo && uDer > uIzq)
                {
                    p.Barras.Add(new BarraPlan {
                        Grupo = GrupoMuro.ZapataInferior, Forma = FormaBarra.Seccion, Diametro = ZI.Diametro,
                        Separacion = ZI.Separacion, Puntos = ConPatas(uIzq, uDer, vZi, pataZapata) });
                    // The handle sits at the top of the right hook and moves vertically, from 0 to
                    // the same depth limit applied to pataZapata.
                    p.Manijas.Add(new ManijaPlan {
                        Parametro = ParametroMuro.PataZapata, Grupo = GrupoMuro.ZapataInferior,
                        Punto = new PuntoMuro(uDer, vZi + pataZapata), Eje = new PuntoMuro(0, 1),
                        Valor = pataZapata, Minimo = 0, Maximo = Math.Max(0, g.AltoZapata - c.RecZapataInferior - c.RecZapataSuperior - ZI.Diametro),
                        Automatico = c.PataZapata <= 0 });
                }
                // Parrilla superior: dentro de la inferior, desfasada media separación, con patas hacia abajo.
                double uIzqS = uIzq + (ZI.Activo ? (ZI.Diametro + ZS.Diametro) / 2 : 0);
                // The top mat is narrowed by half of both diameters so its bars fall inside the
                // bottom mat's end bars.
                double uDerS = uDer - (ZI.Activo ? (ZI.Diametro + ZS.Diametro) / 2 : 0);
                // Its downward hook stops above the bottom longitudinals, whether they rest on the
                // bottom mat or on the bottom cover, or at the bottom mat level when neither bottom
                // group is active; otherwise it uses pataZapata.
                double pataZs = Math.Min(pataZapata, Math.Max(0, vZs - (ZI.Activo ? vLi + LI.Diametro
                    : LI.Activo ? g.FondoZapata + c.RecZapataInferior + LI.Diametro * 1.5 : vZi)));
                if (ZS.Activo && uDerS > uIzqS)
                {
                    p.Barras.Add(new BarraPlan {
                        Grupo = GrupoMuro.ZapataSuperior, Forma = FormaBarra.Seccion, Diametro = ZS.Diametro,
                        Separacion = ZS.Separacion, Desfase = ZI.Activo ? ZI.Separacion / 2 : 0,
                        Puntos = ConPatas(uIzqS, uDerS, vZs, -pataZs) });
                }

                // Longitudinales repartidas entre las barras transversales; las superiores saltan las que chocan con una vertical.
                if (LI.Activo && ZI.Activo)
                {
                    // Bottom longitudinals span between the bottom mat's end bars, touching them,
                    // at level vLi.
                    var pos = Repartir(uIzq + ZI.Diametro / 2 + LI.Diametro / 2, uDer - ZI.Diametro / 2 - LI.Diametro / 2, LI.Separacion).Select(u => new PuntoMuro(u, vLi)).ToList();
                    Longitudinal(p, GrupoMuro.LongInferior, LI, pos);
                }
                else if (LI.Activo)
                {
                    // Without a bottom transverse mat, the bottom longitudinals rest directly on
                    // the bottom cover.
                    double vLi2 = g.FondoZapata + c.RecZapataInferior + LI.Diametro / 2;
                    var pos = Repartir(uIzq, uDer, LI.Separacion).Select(u => new PuntoMuro(u, vLi2)).ToList();
                    Longitudinal(p, GrupoMuro.LongInferior, LI, pos);
                }
                if (LS.Activo)
                {
                    // Without a top transverse mat, the top longitudinals take its place just
                    // under the top cover and span the full width.
                    double v = ZS.Activo ? vLs : -c.RecZapataSuperior - LS.Diametro / 2;
                    double izq = ZS.Activo ? uIzqS + ZS.Diametro / 2 + LS.Diametro / 2 : uIzq;
                    double der = ZS.Activo ? uDerS - ZS.Diametro / 2 - LS.Diametro / 2 : uDer;
                    // Positions within (d + diameter)/2 + 5 mm of a recorded vertical or baston at
                    // this level are removed, so fewer bars than Repartir returned may remain.
                    var pos = Repartir(izq, der, LS.Separacion).Where(u => !Cruza(lineasVerticales, u, v, LS.Diametro)).Select(u => new PuntoMuro(u, v)).ToList();
                    Longitudinal(p, GrupoMuro.LongSuperior, LS, pos);
                }

                // The shear key needs the top mat level to keep its legs below it.
                if (g.TieneDentellon) Dentellon(g, c, p, ZS, vZs);
            }

            return p;
        }

        /// <summary>La vertical de una cara: arranque y vertical, doblada en L en cada pie; las manijas del arranque y de la pata; los efectivos.</summary>
        private static void Vertical(GeometriaMuro g, ArmadoMuroConfig c, PlanMuro plan, Cara cara, AceroGrupo acero, GrupoMuro grupo, GrupoMuro arranque,
            double recubrimiento, double desfase, double dHorquilla, bool zapata, double vZi, AceroGrupo zi, List<(PuntoMuro a, PuntoMuro b, double d)> lineas)
        {
            double d = acero.Diametro;
            double desde = recubrimiento + d / 2;
            double h = g.Altura;
            // Tope de la vertical: bajo el recubrimiento de la corona y, con horquilla, también bajo ella.
            double arriba = c.Remate == RemateSuperior.Horquilla && dHorquilla > 0
                ? h - c.RecCorona - dHorquilla - d / 2 : h - c.RecCorona - d / 2;
            // Top of the vertical at its axis, set in from the face by the cover plus half a
            // diameter.
            var tope = cara.En(desde, arriba);

            var ptsL = new List<PuntoMuro>();
            PuntoMuro inicio;
            if (zapata)
            {
                // The foot rests on the bottom mat and its longitudinal. Pata then picks the hook
                // side and length from the room left to the footing edges.
                double pie = Pie(true, vZi, zi, c[GrupoMuro.LongInferior], g, c, d);
                var piePunto = cara.En(desde, pie);
                var pata = Pata(g, c, piePunto.U, d, zi);
                // Both faces report into one PataArranque value, and the larger is kept.
                Mayor(plan, ParametroMuro.PataArranque, pata.S);

                if (c.ConArranques)
                {
                    // El arranque sube lo que pide el traslape, sin pasar de 50 mm bajo el tope de la vertical.
                    double arr = Traslape(d, c);
                    // In a short wall arriba − 50 can be less than the lap, and the starter is
                    // then cut to it.
                    arr = Math.Min(arr, arriba - 50);
                    Mayor(plan, ParametroMuro.Traslape, arr);
                    var finArranque = cara.En(desde, arr);
                    var ptsArr = new List<PuntoMuro>();
                    // The hook tip comes first, so the bar's points run from the tip, to the foot,
                    // to the top.
                    if (pata.S > 1) ptsArr.Add(new PuntoMuro(piePunto.U + pata.Sentido * pata.S, piePunto.V));
                    ptsArr.Add(piePunto); ptsArr.Add(finArranque);
                    // The starter is offset one diameter more than the vertical, so the two bars
                    // lie side by side over the lap.
                    plan.Barras.Add(new BarraPlan {
                        Grupo = arranque, Forma = FormaBarra.Seccion, Diametro = d, Separacion = acero.Separacion,
                        Desfase = desfase + d, Puntos = ptsArr });
                    lineas.Add((piePunto, finArranque, d));
                    // Handle limits run from 300 to 50 below the vertical top, and the maximum is
                    // never below 300.
                    plan.Manijas.Add(new ManijaPlan {
                        Parametro = ParametroMuro.Traslape, Grupo = arranque, Punto = finArranque,
                        Eje = cara.Direccion, Valor = arr, Minimo = 300, Maximo = Math.Max(300, arriba - 50), Automatico = c.Traslape <= 0 });
                    // Only the first face to reach this point creates the PataArranque handle; the
                    // earth face runs first when active.
                    AgregarPata(plan, arranque, piePunto, pata.Sentido, pata.S, g, c, d);

                    // Con arranque, la vertical nace en la base del muro (v = 0).
                    inicio = cara.En(desde, 0);
                    ptsL.Add(inicio);
                }
                else
                {
                    // Sin arranque, la propia vertical se dobla en L dentro de la zapata.
                    if (pata.S > 1) ptsL.Add(new PuntoMuro(piePunto.U + pata.Sentido * pata.S, piePunto.V));
                    ptsL.Add(piePunto);
                    inicio = piePunto;
                    // Without starters, the handle belongs to the vertical group itself.
                    AgregarPata(plan, grupo, piePunto, pata.Sentido, pata.S, g, c, d);
                }
            }
            else
            {
                // Without a footing, the anchorage is the configured value or the ACI development
                // length, rounded up to 50.
                double anclaje = c.Anclaje > 0 ? c.Anclaje : Desarrollo(d, c);
                Mayor(plan, ParametroMuro.Anclaje, anclaje);
                // Sin zapata, la vertical se ancla por debajo de la base del muro.
                inicio = cara.En(desde, -anclaje);
                ptsL.Add(inicio);
                // The handle moves against the face direction, that is downward, between 150 and
                // 3000.
                plan.Manijas.Add(new ManijaPlan {
                    Parametro = ParametroMuro.Anclaje, Grupo = grupo, Punto = inicio,
                    Eje = new PuntoMuro(-cara.Direccion.U, -cara.Direccion.V), Valor = anclaje, Minimo = 150, Maximo = 3000, Automatico = c.Anclaje <= 0 });
            }

            // El extremo de arriba de la vertical
            ptsL.Add(tope);
            // The recorded segment runs from the start point (foot, wall base or anchorage end) up
            // to the top.
            lineas.Add((inicio, tope, d));

            // Gancho: tramo hacia el interior del muro en la corona, entre 4Ø y 12Ø según quepa.
            if (c.Remate == RemateSuperior.Gancho)
            {
                double espCorona = g.EspesorCorona;
                double holgura = espCorona - c.RecTierra - c.RecLibre - d;
                // Hook length is 12Ø, reduced to fit between both covers and the bar, but never
                // under 4Ø. A 250 thick crown with 50 covers and Ø16 gives holgura 134, then
                // min(192, 134) = 134 and max(64, 134) = 134, which rounds to 135.
                double gancho = Math.Max(4 * d, Math.Min(12 * d, holgura));
                double pataC = c.PataCorona > 0 ? c.PataCorona : Redondear(gancho, 5);
                // The final cap uses the space between the covers without the bar diameter, never
                // below 4Ø. That is 150 in the example, so 135 stays.
                pataC = Math.Min(pataC, Math.Max(4 * d, espCorona - c.RecTierra - c.RecLibre));
                Mayor(plan, ParametroMuro.PataCorona, pataC);
                // The hook tip turns horizontally toward the other face, following the Adentro
                // sign.
                var punta = new PuntoMuro(tope.U + cara.Adentro * pataC, tope.V);
                ptsL.Add(punta);
                plan.Manijas.Add(new ManijaPlan {
                    Parametro = ParametroMuro.PataCorona, Grupo = grupo, Punto = punta,
                    Eje = new PuntoMuro(cara.Adentro, 0), Valor = pataC, Minimo = 4 * d,
                    Maximo = Math.Max(4 * d, espCorona - c.RecTierra - c.RecLibre), Automatico = c.PataCorona <= 0 });
            }

            // Una sola barra por cara: el plan de despiece decide las piezas y los traslapes de largo
            plan.Barras.Add(new BarraPlan { Grupo = grupo, Forma = FormaBarra.Seccion, Diametro = d,
                Separacion = acero.Separacion, Desfase = desfase, Puntos = ptsL });
        }

        /// <summary>
        /// Keeps the largest value per parameter, so calls from both faces leave one shared
        /// effective value.
        /// </summary>
        private static void Mayor(PlanMuro plan, ParametroMuro p, double valor) =>
            plan.Efectivos[p] = plan.Efectivos.TryGetValue(p, out var v) ? Math.Max(v, valor) : valor;

        /// <summary>La manija de la pata de arranque (una sola por plan), movible hasta el borde lateral de la zapata.</summary>
        private static void AgregarPata(PlanMuro plan, GrupoMuro grupo, PuntoMuro pie, int sentido, double pata, GeometriaMuro g, ArmadoMuroConfig c, double d)
        {
            // Returns at once if a PataArranque handle already exists, so later calls neither add
            // another nor change its limits.
            if (plan.Manijas.Any(m => m.Parametro == ParametroMuro.PataArranque)) return;
            // Room from the foot to the side cover on the hook's side. One bar diameter is kept
            // free in the maximum.
            double disponible = sentido > 0 ? g.ZapataDerecha - c.RecLateral - pie.U : pie.U - g.ZapataIzquierda - c.RecLateral;
            plan.Manijas.Add(new ManijaPlan {
                Parametro = ParametroMuro.PataArranque, Grupo = grupo,
                Punto = new PuntoMuro(pie.U + sentido * pata, pie.V), Eje = new PuntoMuro(sentido, 0),
                Valor = pata, Minimo = 0, Maximo = Math.Max(0, disponible - d), Automatico = c.PataArranque <= 0 });
        }

        /// <summary>Nivel del pie de la vertical: apoyada sobre la parrilla inferior y su longitudinal; 0 sin zapata.</summary>
        private static double Pie(bool zapata, double vZi, AceroGrupo zi, AceroGrupo li, GeometriaMuro g, ArmadoMuroConfig c, double d)
        {
            if (!zapata) return 0;
            // Top of the bottom mat, or the bottom cover when the mat is inactive. The bottom
            // longitudinal is stacked on this before half the vertical's diameter is added.
            double baseLong = zi.Activo ? vZi + zi.Diametro / 2 : g.FondoZapata + c.RecZapataInferior;
            // La vertical pisa encima del longitudinal de fondo.
            if (li.Activo) baseLong += li.Diametro;
            return baseLong + d / 2;
        }

        private static (int Sentido, double S) Pata(GeometriaMuro g, ArmadoMuroConfig c, double u, double d, AceroGrupo zi)
        {
            // Clearance from each footing edge to the vertical's axis: side cover, the bottom mat
            // diameter if active, and half the vertical diameter.
            double a = c.RecLateral + (zi.Activo ? zi.Diametro : 0) + d / 2;
            double maxDer = g.ZapataDerecha - a - u;   // sitio hasta el borde derecho de la zapata
            double maxIzq = u - (g.ZapataIzquierda + a);
            // PataHaciaTalon chooses +u first, otherwise −u.
            int sentido = c.PataHaciaTalon ? +1 : -1;
            double disponible = sentido > 0 ? maxDer : maxIzq;
            double trust = Math.Max(12 * d, 300);
            // Si no cabe hacia el lado pedido, se dobla hacia el otro.
            if (disponible < Math.Min(trust, 12 * d)) { sentido = -sentido; disponible = sentido > 0 ? maxDer : maxIzq; }
            // Default length is the larger of 12Ø and 300, rounded up to 5: Ø16 gives 300, and Ø32
            // gives 384, rounded to 385. The result is cut to the available room and never
            // negative.
            double s = c.PataArranque > 0 ? c.PataArranque : Redondear(trust, 5);
            return (sentido, Math.Max(0, Math.Min(s, disponible)));
        }

        /// <summary>Barras horizontales de una cara: niveles desde la base hasta bajo el remate, cada una como longitudinal en la sección.</summary>
        private static void Horizontales(GeometriaMuro g, ArmadoMuroConfig c, PlanMuro plan, Cara cara, AceroGrupo acero, GrupoMuro grupo, double hastaCara, double remateTope)
        {
            double d = acero.Diametro;
            // A zero or negative spacing places no horizontals.
            double s = acero.Separacion; if (s <= 0) return;
            double off = hastaCara + d / 2; // el plan se escribe en mm, a eje de barra
            // The first level is half a spacing above the base, at most 100; a spacing of 250
            // gives 100.
            double v0 = Math.Min(s / 2, 100);
            // The last allowed level at the axis lies below the crown cover, the crown detail and
            // half a diameter.
            double ultima = g.Altura - c.RecCorona - remateTope - d / 2;
            if (ultima < v0) return;
            // Height 3000, crown cover 50, tope 16, Ø12 and spacing 250 give ultima 2928, then
            // floor(2828 / 250) + 1 = 12 levels, from 100 to 2850.
            int niveles = (int)Math.Floor((ultima - v0) / s + 1e-9) + 1;
            // Each level is a point on the face line at that height, so on a sloped face its u
            // position follows the slope.
            var pos = Enumerable.Range(0, niveles).Select(k => cara.En(off, v0 + k * s)).ToList();
            Longitudinal(plan, grupo, acero, pos);
        }

        /// <summary>
        /// La horquilla de la corona: una U invertida que baja por ambas caras lo que pide su pata (por defecto, el traslape),
        /// desfasada de las verticales medio Ø de cada una.
        /// </summary>
        private static void Horquilla(GeometriaMuro g, ArmadoMuroConfig c, PlanMuro plan, Cara tierra, Cara libre, AceroGrupo co, double dVertical)
        {
            double d = co.Diametro;
            double h = g.Altura;
            double vSuperior = h - c.RecCorona - d / 2; // a eje de barra
            // The leg length is the configured PataCorona or the hairpin bar's lap length, capped
            // at 100 below the crown cover.
            double trustH = c.PataCorona > 0 ? c.PataCorona : Traslape(d, c);
            trustH = Math.Min(trustH, h - c.RecCorona - 100);
            // Set directly: with a hairpin the vertical hooks are not drawn, so no other
            // PataCorona value competes.
            plan.Efectivos[ParametroMuro.PataCorona] = trustH;
            var tierraArriba = tierra.En(c.RecTierra + d / 2, vSuperior);
            // Both legs end at the same level, vSuperior minus the leg length.
            double vP = vSuperior - trustH;
            var tierraPata = tierra.En(c.RecTierra + d / 2, vP);

            var libreArriba = libre.En(c.RecLibre + d / 2, vSuperior);
            var librePata = libre.En(c.RecLibre + d / 2, vP);

            // Points run from the earth leg end, up across the crown, and down the free face,
            // forming an inverted U. It is offset half the sum of the vertical and hairpin
            // diameters.
            plan.Barras.Add(new BarraPlan
            {
                Grupo = GrupoMuro.Corona, Forma = FormaBarra.Seccion, Diametro = d, Separacion = co.Separacion,
                Desfase = (dVertical + d) / 2, Puntos = new List<PuntoMuro> { tierraPata, tierraArriba, libreArriba, librePata }
            });
            // The handle on the free leg end moves downward, with a minimum of 12Ø.
            plan.Manijas.Add(new ManijaPlan
            {
                Parametro = ParametroMuro.PataCorona, Grupo = GrupoMuro.Corona,
                Punto = librePata, Eje = new PuntoMuro(-libre.Direccion.U, -libre.Direccion.V), Valor = trustH,
                Minimo = 12 * d, Maximo = h - c.RecCorona - 100, Automatico = c.PataCorona <= 0
            });
        }

        /// <summary>Dentellón: estribo en U bajo la zapata y longitudinales en sus esquinas (y a media altura si es alto).</summary>
        private static void Dentellon(GeometriaMuro g, ArmadoMuroConfig c, PlanMuro plan, AceroGrupo zs, double vZs)
        {
            var d0 = c[GrupoMuro.Dentellon]; var l0 = c[GrupoMuro.DentellonLong]; double ancho = g.DentellonAncho;
            double d = d0.Diametro;
            // The stirrup axis sits inside the key by the side cover on both sides and at the
            // bottom.
            double uIzq = g.DentellonDesde + c.RecLateral + d / 2, uDer = g.DentellonDesde + ancho - c.RecLateral - d / 2, vDent = g.FondoDentellon + c.RecLateral + d / 2;
            // Nothing is drawn when the axes are less than two stirrup diameters apart, or when
            // both key groups are inactive.
            if (uDer - uIzq < 2 * d || (!d0.Activo && !l0.Activo)) return;

            // Las ramas suben hasta el desarrollo o hasta bajo la parrilla superior, con un mínimo de 12Ø.
            double vDentSup = Math.Min(g.FondoZapata + Desarrollo(d, c), (zs.Activo ? vZs - zs.Diametro / 2 : -c.RecZapataSuperior) - d / 2 - 5);
            // The leg top is the lower of the development length above the footing bottom and 5 mm
            // under the top mat. It is then raised to at least 12Ø above the footing bottom.
            vDentSup = Math.Max(vDentSup, g.FondoZapata + 12 * d);

            // Stirrups are offset a quarter of their spacing.
            if (d0.Activo)
                plan.Barras.Add(new BarraPlan { Grupo = GrupoMuro.Dentellon, Forma = FormaBarra.Seccion, Diametro = d,
                    Separacion = d0.Separacion, Desfase = d0.Separacion / 4,
                    Puntos = new List<PuntoMuro> { new PuntoMuro(uIzq, vDentSup), new PuntoMuro(uIzq, vDent), new PuntoMuro(uDer, vDent), new PuntoMuro(uDer, vDentSup) } });
            if (l0.Activo)
            {
                double desplaza = d0.Activo ? d : 0; // dentro del estribo, si lo hay
                // The corner bars touch the inside of the stirrup legs and bottom.
                double uIL = uIzq + (desplaza / 2) + l0.Diametro / 2, uDL = uDer - (desplaza / 2) - l0.Diametro / 2;
                double vDL = vDent + desplaza / 2 + l0.Diametro / 2;
                var pos = new List<PuntoMuro> { new PuntoMuro(uIL, vDL), new PuntoMuro(uDL, vDL) };
                // Keys deeper than 450 get a second pair, halfway between the bottom pair and the
                // footing bottom.
                if (g.DentellonAlto > 450)
                {
                    // Dentellón alto: otra pareja a media altura
                    double vMed = (vDL + g.FondoZapata) / 2;
                    pos.Add(new PuntoMuro(uIL, vMed)); pos.Add(new PuntoMuro(uDL, vMed));
                }
                Longitudinal(plan, GrupoMuro.DentellonLong, l0, pos);
            }
        }

        private static void Longitudinal(PlanMuro plan, GrupoMuro grupo, AceroGrupo acero, List<PuntoMuro> pos)
        {
            // An empty position list adds no bar.
            if (pos.Count == 0) return;
            // One BarraPlan holds every position of the group, each point being a bar seen end-on.
            plan.Barras.Add(new BarraPlan { Grupo = grupo, Forma = FormaBarra.Longitudinal, Diametro = acero.Diametro, Separacion = acero.Separacion, Puntos = pos });
        }

        /// <summary>Barra de zapata con una pata en cada extremo (positiva hacia arriba, negativa hacia abajo).</summary>
        private static List<PuntoMuro> ConPatas(double uIzq, double uDer, double v, double pata)
        {
            var pts = new List<PuntoMuro>();
            // A hook of 1 mm or less is omitted at both ends.
            if (Math.Abs(pata) > 1) pts.Add(new PuntoMuro(uIzq, v + pata));
            pts.Add(new PuntoMuro(uIzq, v)); pts.Add(new PuntoMuro(uDer, v));
            if (Math.Abs(pata) > 1) pts.Add(new PuntoMuro(uDer, v + pata));
            return pts;
        }

        /// <summary>Posiciones equiespaciadas de a a b, con separación no mayor que s.</summary>
        public static List<double> Repartir(double a, double b, double s)
        {
            // An inverted range yields no positions. A zero spacing, or a range under 1 mm, yields
            // a single position at the middle.
            var pos = new List<double>(); if (b < a) return pos;
            if (s <= 0 || b - a < 1) { pos.Add((a + b) / 2); return pos; }
            // Bars are placed at both ends with the fewest gaps no wider than s. For example, 0 to
            // 1000 at 300 gives ceil(3.33) + 1 = 5 positions, 250 apart.
            int n = (int)Math.Ceiling((b - a) / s - 1e-9) + 1;
            double paso = (b - a) / (n - 1); for (int i = 0; i < n; i++) pos.Add(a + i * paso);
            return pos;
        }

        /// <summary>Si una longitudinal en (u, v) choca con alguna de las barras verticales registradas.</summary>
        private static bool Cruza(List<(PuntoMuro a, PuntoMuro b, double d)> lineas, double u, double v, double d)
        {
            foreach (var (a, b, diam) in lineas)
            {
                double vDesde = Math.Min(a.V, b.V), vHasta = Math.Max(a.V, b.V);
                // Only segments spanning height v, within 1 mm, can clash.
                if (v < vDesde - 1 || v > vHasta + 1) continue; // fuera del tramo
                // The u of the segment at height v comes from linear interpolation; a horizontal
                // segment uses its start point.
                double uLinea = Math.Abs(b.V - a.V) < 1e-6 ? a.U : a.U + (v - a.V) * (b.U - a.U) / (b.V - a.V);
                // A clash is reported when the axes are closer than the sum of the radii plus 5
                // mm.
                if (Math.Abs(uLinea - u) < (d + diam) / 2 + 5) return true;
            }
            return false;
        }

        /// <summary>Una cara del muro: un punto sobre la línea de la cara y su dirección "hacia arriba".</summary>
        private sealed class Cara
        {
            /// <summary>
            /// Direccion is the unit vector from bottom to top. Normal is its perpendicular, turned
            /// so its u sign matches adentro.
            /// </summary>
            public Cara(PuntoMuro abajo, PuntoMuro arriba, int adentro) { Abajo = abajo; Direccion = (arriba - abajo).Unitario(); Adentro = adentro; var n = new PuntoMuro(Direccion.V, -Direccion.U); Normal = n.U * adentro >= 0 ? n : n * -1; }
            public PuntoMuro Abajo { get; }
            public PuntoMuro Direccion { get; }
            public PuntoMuro Normal { get; }
            public int Adentro { get; }
            /// <summary>El punto a la altura pedida, corrido la distancia pedida hacia dentro desde la línea de la cara.</summary>
            public PuntoMuro En(double desplazamiento, double v)
            {
                var baseLinea = Abajo + Normal * desplazamiento;
                // Slides along the face from the offset point until it reaches height v. When the
                // face has no vertical extent, the offset point is returned.
                double k = Math.Abs(Direccion.V) < 1e-9 ? 0 : (v - baseLinea.V) / Direccion.V;
                return baseLinea + Direccion * k;
            }
        }
    }
}

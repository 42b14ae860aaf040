/*
 * Reviews a wall's reinforcement configuration against fixed minimums and returns a list of
 * advisory observations, each holding a level, a message key, the affected bar group and the
 * numbers to show. Revisar reads the bar groups from the configuration by index and turns each one
 * into a steel ratio through CuantiaPorMetro. It then compares ratios, spacings, covers and the
 * lap length with their limits, adding a warning or an error through Add for every check that
 * fails. Lengths are in millimetres throughout, as the 400 mm spacing cap and the 70 mm cover
 * show. When no check fails, the list holds a single Correcto observation.
 */
using System.Collections.Generic;
using RalnoVan.Helpers;

namespace RalnoVan.Services.MuroEspecial
{
    /*
     * Revisión del armado frente a ACI 318 y criterios de armado, consultivo (el calculista manda):
     *  - cuantías longitudinal (fuste) y transversal (cara) contra el mínimo por temperatura;
     *  - separación máxima 3 veces el espesor o 40 cm;
     *  - zapata contra el suelo con recubrimiento de 7 cm y recubrimiento mínimo de la cara de tierra;
     *  - traslape de arranques igual o mayor al que calcula el servicio ACI;
     *  - espaciamiento mínimo libre y zapata con 0.18 por ciento.
     */
    public static class RevisionMuro
    {
        /// <summary>
        /// Area of a round bar of diameter d, in mm² when d is in mm; a 12 mm bar gives about 113.1
        /// mm².
        /// </summary>
        public static double Area(double d) => System.Math.PI * d * d / 4.0;

        /// <summary>Cuantía de acero por metro de muro: área de una barra sobre la separación y el espesor.</summary>
        public static double CuantiaPorMetro(AceroGrupo a, double espesor)
        {
            // An inactive group, zero or negative spacing, or zero thickness gives a ratio of 0
            // instead of a division by zero, so that group counts as no steel.
            if (espesor <= 0 || !a.Activo || a.Separacion <= 0) return 0;
            double areaPorM = Area(a.Diametro) * 1000.0 / a.Separacion;          // mm2 por metro de largo
            // Example: 12 mm bars at 200 mm in a 200 mm wall give 113.1·1000/200 = 565.5 mm²/m,
            // then 565.5/200000 ≈ 0.0028.
            return areaPorM / (1000.0 * espesor);                                // entre mm2 de sección transversal por metro
        }

        public static List<ObservacionMuro> Revisar(GeometriaMuro g, ArmadoMuroConfig c)
        {
            var obs = new List<ObservacionMuro>();
            var vT = c[GrupoMuro.VerticalTierra];
            var vL = c[GrupoMuro.VerticalLibre];
            var hT = c[GrupoMuro.HorizontalTierra];
            var hL = c[GrupoMuro.HorizontalLibre];
            // Mean of base and crown thickness, used only for the horizontal ratio; the vertical
            // ratio uses the base thickness alone.
            double espProm = (g.EspesorBase + g.EspesorCorona) / 2.0;

            // Cuantía longitudinal y transversal contra mínimo por temperatura y retracción: 0.0012 y 0.0020 para barras de 16 mm o menores.
            double cuantLong = CuantiaPorMetro(vT, g.EspesorBase) + CuantiaPorMetro(vL, g.EspesorBase);
            double cuantTrans = CuantiaPorMetro(hT, espProm) + CuantiaPorMetro(hL, espProm);
            // The largest active diameter selects the minimum ratio; with no active group it is 0,
            // so the lower limit applies.
            double diaMax = System.Math.Max(vT.Activo ? vT.Diametro : 0, vL.Activo ? vL.Diametro : 0);
            double diaMaxT = System.Math.Max(hT.Activo ? hT.Diametro : 0, hL.Activo ? hL.Diametro : 0);
            double minLong = diaMax <= 16.0 ? 0.0012 : 0.0015;
            double minTrans = diaMaxT <= 16.0 ? 0.0020 : 0.0025;
            // The 1e-9 margin stops a ratio that equals the minimum up to rounding from being
            // reported; both values are passed as percentages.
            if (cuantLong + 1e-9 < minLong)
                Add(obs, NivelRevision.Aviso, "Mur_RevVertMin", GrupoMuro.VerticalTierra, cuantLong * 100, minLong * 100);
            if (cuantTrans + 1e-9 < minTrans)
                Add(obs, NivelRevision.Aviso, "Mur_RevHorMin", GrupoMuro.HorizontalTierra, cuantTrans * 100, minTrans * 100);

            // Separación máxima: la menor entre tres veces el espesor y 400 milímetros.
            double sepMax = System.Math.Min(3.0 * g.EspesorBase, 400.0);
            // Only the four face groups are checked against the maximum spacing, and inactive ones
            // are skipped; for example, a 100 mm base gives a 300 mm limit.
            foreach (var r in new[] { GrupoMuro.VerticalTierra, GrupoMuro.VerticalLibre, GrupoMuro.HorizontalTierra, GrupoMuro.HorizontalLibre })
            {
                var a = c[r];
                if (!a.Activo || a.Separacion <= sepMax + 1e-6) continue;
                Add(obs, NivelRevision.Aviso, "Mur_RevSpacingMax", r, a.Separacion, sepMax);
            }

            // Espaciamiento libre mínimo: el mayor entre un diámetro y 25 milímetros.
            foreach (var r in ArmadoMuroConfig.Configurables)
            {
                var a = c[r];
                if (!a.Activo) continue;
                // Clear gap between bars: 12 mm bars at 30 mm leave 18 mm, which is below 25, so
                // an Error is added; an active group with spacing 0 gives a negative gap and is
                // flagged as well.
                double libre = a.Separacion - a.Diametro;
                if (libre < System.Math.Max(25.0, a.Diametro))
                    Add(obs, NivelRevision.Error, "Mur_RevSpacingMin", r, a.Separacion);
            }

            // Zapata: 0.18 por ciento mínimo y recubrimiento inferior contra el suelo de 70 milímetros.
            if (g.TieneZapata)
            {
                var lI = c[GrupoMuro.ZapataInferior];
                var lS = c[GrupoMuro.ZapataSuperior];
                // Both transverse footing layers are measured against the footing height, which
                // serves as the thickness.
                double cuantZap = CuantiaPorMetro(lI, g.AltoZapata) + CuantiaPorMetro(lS, g.AltoZapata);
                if (cuantZap + 1e-9 < 0.0018)
                    Add(obs, NivelRevision.Aviso, "Mur_RevFootingMin", GrupoMuro.ZapataInferior, cuantZap * 100, 0.18);
                // Cuantía longitudinal de la parrilla: el 0.18 por ciento del área total entre las dos capas.
                var bI = c[GrupoMuro.LongInferior];
                var bS = c[GrupoMuro.LongSuperior];
                // For each layer, the number of bars across the footing width times the area of
                // one bar.
                double areaL = Barras(bI, g.AnchoZapata) * Area(bI.Diametro) + Barras(bS, g.AnchoZapata) * Area(bS.Diametro);
                // The denominator is held at 1 mm² or more, so a footing of zero size does not
                // divide by zero.
                double cuantLongZap = areaL / System.Math.Max(1.0, g.AnchoZapata * g.AltoZapata);
                if (cuantLongZap + 1e-9 < 0.0018)
                    Add(obs, NivelRevision.Aviso, "Mur_RevLongMin", GrupoMuro.LongInferior, cuantLongZap * 100, 0.18);
                if (c.RecZapataInferior < 70.0)
                    Add(obs, NivelRevision.Aviso, "Mur_RevCoverEarth", GrupoMuro.ZapataInferior, c.RecZapataInferior, 70);
            }

            // Recubrimiento de la cara de tierra: 40 mm hasta barras de 16 mm, 50 mm para mayores.
            double recF = diaMax <= 16 ? 40 : 50;
            // Walls of type Cisterna skip the earth-face cover check.
            if (c.Tipo != TipoMuro.Cisterna && c.RecTierra < recF)
                Add(obs, NivelRevision.Aviso, "Mur_RevCoverFace", GrupoMuro.VerticalTierra, c.RecTierra, recF);

            // Traslape de arranques igual o mayor al calculado por el ACI, clase B.
            if (c.Traslape > 0 && vT.Activo)
            {
                // The required splice length comes from Aci318 for the earth-side vertical bar,
                // using the configuration's fy and f'c with class B, uncoated bars and
                // normal-weight concrete.
                double minSpl = Aci318.TensionLapSplice(vT.Diametro, c.Fy, c.Fc, TensionSpliceClass.B,
                    CastingPosition.Other, BarCoating.Uncoated, ConcreteWeight.Normal, 1.5);
                // The shortfall is reported on the starter-bar group, and the minimum is passed
                // through PlanArmadoMuro.Redondear with step 50 before it is stored for display.
                if (c.Traslape + 1e-6 < minSpl)
                    Add(obs, NivelRevision.Error, "Mur_RevLapShort", GrupoMuro.ArranqueTierra, c.Traslape, PlanArmadoMuro.Redondear(minSpl, 50.0));
            }

            // The Correcto entry carries no group and no data.
            if (obs.Count == 0) Add(obs, NivelRevision.Correcto, "Mur_RevOk", null);
            return obs;
        }

        private static int Barras(AceroGrupo a, double ancho)
        {
            if (!a.Activo || a.Separacion <= 0) return 0;
            // Counts bars at spacing s across width w, including both ends: 1500 mm at 200 mm
            // gives floor(7.5) + 1 = 8 bars.
            return (int)System.Math.Floor(ancho / a.Separacion) + 1;
        }

        private static void Add(List<ObservacionMuro> l, NivelRevision n, string clave, GrupoMuro? r, params object[] datos)
        {
            // The datos are kept in the order they were given.
            l.Add(new ObservacionMuro { Nivel = n, Clave = clave, Grupo = r, Datos = datos });
        }

    }
}

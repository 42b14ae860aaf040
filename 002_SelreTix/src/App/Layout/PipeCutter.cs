/*
 * Builds cut plans for a batch of runs. PlanCuts can keep only one type, compared without case in
 * the current culture. It passes each remaining run to PlanCut with the settings and collects the
 * plans in a CutSummary. DistinctTubeTypes lists the sorted, case-insensitive distinct types of a
 * batch, from which such a filter can be chosen.
 */
using App.Text;
using SelreTix.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Layout {

    /// <summary>Calcula qué cortes hacen falta por clase.</summary>
    public static partial class PipeCutter {

        private const string MODULO = "SelreTix";
        private const double EPS = 1e-06;
        /// <summary>
        /// These are the default values CutSettings starts from.
        /// </summary>
        public const double LARGO_POR_DEFECTO_M = 3.0;
        public const double SOBRANTE_MINIMO_M = 0.10;

        /// <summary>Tipos distintos del lote, ordenados.</summary>
        public static List<string> DistinctTubeTypes(IEnumerable<PipeRunInfo> tubos) =>
            (tubos ?? Enumerable.Empty<PipeRunInfo>())
                .Select(tubo => tubo.Tipo ?? StringTable.GetString56())
                .Where(tipo => tipo.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(tipo => tipo, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

        /// <summary>
        /// Plan de corte de un tubo: piezas de la longitud pedida desde su inicio y el sobrante al
        /// final, tal cual. Un sobrante por debajo del mínimo se marca pero se corta igual. Un tubo
        /// curvo, de una familia sin corte o sin longitud pedida no se corta; uno que no pasa de la
        /// medida queda igual.
        /// </summary>
        private static CutPlan PlanCut(PipeRunInfo tubo, CutSettings opciones)
        {
            opciones ??= new CutSettings();
            CutPlan plan = new CutPlan { Tubo = tubo, SobranteM = tubo.LargoM };
            if (!tubo.EsRecto) return NoCortable(plan, "Rec_MotivoCurvo");
            if (tubo.Familia == PipeFamily.Otra) return NoCortable(plan, "Rec_MotivoFamilia");
            if (opciones.LongitudM <= EPS) return NoCortable(plan, "Rec_MotivoLargo");
            if (tubo.LargoM < opciones.LongitudM - EPS) { plan.Motivo = Lang.Get("Rec_MotivoCorto"); return plan; }
            if (tubo.LargoM <= opciones.LongitudM + EPS) { plan.Motivo = Lang.Get("Rec_MotivoExacto"); return plan; }
            for (double corte = opciones.LongitudM; corte < tubo.LargoM - EPS; corte += opciones.LongitudM)
                plan.Cortes.Add(corte);
            plan.SobranteM = tubo.LargoM - plan.Cortes[plan.Cortes.Count - 1];
            plan.SobranteCorto = plan.SobranteM < opciones.SobranteMinimoM - EPS;
            plan.Estado = CutState.Cortar;
            return plan;
        }

        private static CutPlan NoCortable(CutPlan plan, string motivo)
        {
            plan.Estado = CutState.NoCortable;
            plan.Motivo = Lang.Get(motivo);
            return plan;
        }

        /// <summary>Plan de corte del lote, por tipo si se indica.</summary>
        public static CutSummary PlanCuts(IEnumerable<PipeRunInfo> tubos,
                                          CutSettings opciones,
                                          string tipo = null) {
            CutSummary resultado = new CutSummary();
            // A null batch yields an empty summary instead of throwing.
            foreach (PipeRunInfo tubo in tubos ?? Enumerable.Empty<PipeRunInfo>()) {
                // A null or empty type means every run is planned; a run whose Tipo is null never
                // matches a non-empty filter.
                if (!string.IsNullOrEmpty(tipo) && !string.Equals(tubo.Tipo, tipo, StringComparison.CurrentCultureIgnoreCase)) continue;
                resultado.Planes.Add(PlanCut(tubo, opciones));
            }
            return resultado;
        }
    }
}

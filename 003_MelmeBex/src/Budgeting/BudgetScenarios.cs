/*
 * Produces a table of what-if totals for a budget by scaling its direct cost by fixed percentages
 * from −10% to +20% and rebuilding overhead, profit and tax from that scaled cost. Each row is
 * compared against the budget's stored Total, and the input object is only read, never written.
 */
using System.Collections.Generic;
using MelmeBex.Models.Costos;

namespace Budgeting
{
    /// <summary>
    /// Stateless what-if analysis: recomputes a budget's totals under different
    /// cost-structure assumptions WITHOUT modifying the original presupuesto.
    /// All methods are side-effect free (work on local calculations only) — the
    /// "clone" semantics satisfied by never mutating the input object.
    /// </summary>
    public class BudgetScenarios
    {
        /// <summary>
        /// For a set of ±% direct-cost scenarios, recomputes the total via
        /// CostoDirecto × (1 + variación) + GG + Util + IGV and returns the
        /// deltas versus the original total. The original is never mutated.
        /// </summary>
        public List<ScenarioRow> BuildScenarios(Presupuesto presupuesto)
        {
            var resultado = new List<ScenarioRow>();
            // A null budget yields an empty list instead of throwing.
            if (presupuesto == null) return resultado;

            // Differences are measured against the stored Total, not against the recomputed 0%
            // row, so the base row shows any gap between the two.
            var totalOriginal = presupuesto.Total;
            var escenarios = new[]
            {
                (GenericTerms.SensibilidadNegativo, -10m),
                (GenericTerms.SensibilidadReducido, -5m),
                (GenericTerms.SensibilidadBase,      0m),
                (GenericTerms.SensibilidadAumentado, 5m),
                (GenericTerms.SensibilidadPositivo,  10m),
                (GenericTerms.SensibilidadMuyPositivo, 20m),
            };

            foreach (var (nombre, varPct) in escenarios)
            {
                // Converts the percent to a multiplier, e.g. −10 gives 0.9. With CostoDirecto
                // 100000, GastosGenerales 10 and Utilidad 8, that gives cdX 90000, ggX 9000, utX
                // 7200 and subTotalX 106200 before tax.
                decimal factor = 1 + varPct / 100;
                decimal cdX = presupuesto.CostoDirecto * factor;
                // GastosGenerales and Utilidad are percentages of the scaled direct cost, so
                // overhead and profit move in proportion with each scenario.
                decimal ggX = cdX * (presupuesto.GastosGenerales / 100);
                decimal utX = cdX * (presupuesto.Utilidad / 100);
                decimal subTotalX = cdX + ggX + utX;
                // Tax comes from the shared Presupuesto.Impuesto rule, which also receives the
                // profit-only flag, so every scenario uses the budget's own tax basis.
                decimal igvX = Presupuesto.Impuesto(cdX, ggX, utX, presupuesto.IGV,
                    presupuesto.ImpuestoSoloSobreUtilidad);
                decimal totalX = subTotalX + igvX;

                // A zero original total sets DiferenciaPct to 0 so there is no division by zero.
                resultado.Add(new ScenarioRow
                {
                    Nombre = nombre,
                    VariacionPct = varPct,
                    CostoDirecto = cdX,
                    Total = totalX,
                    DiferenciaTotal = totalX - totalOriginal,
                    DiferenciaPct = totalOriginal == 0 ? 0 : (totalX - totalOriginal) / totalOriginal * 100,
                });
            }

            return resultado;
        }

        /// <summary>
        /// One output row; VariacionPct and DiferenciaPct are in percent units (5 means 5%), not
        /// fractions.
        /// </summary>
        public class ScenarioRow
        {
            public string Nombre { get; set; } = "";
            public decimal VariacionPct { get; set; }
            public decimal CostoDirecto { get; set; }
            public decimal Total { get; set; }
            public decimal DiferenciaTotal { get; set; }
            public decimal DiferenciaPct { get; set; }
        }
    }
}

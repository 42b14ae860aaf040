/*
 * Builds price-escalation formulas and applies them to monthly amounts. BuildFormulaFromBudget
 * totals each resource's cost across the budget items into a fixed set of groups. It turns those
 * totals into shares, merges small shares into a catch-all group, rounds them and assigns letter
 * symbols. If no cost is found, it falls back to the fixed coefficients of BuildDefaultFormula.
 * CreateMonthlyAdjustment multiplies a base amount by the factor that SumCoefficients derives from
 * any formula's monomials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using ContractDocuments;
using MelmeBex.Models.Costos;

namespace Budgeting
{
    public class PriceEscalator
    {
        public FormulaPolinomica BuildDefaultFormula(string presupuestoId)
        {
            // The fixed coefficients 0.35 + 0.40 + 0.15 + 0.05 + 0.05 add up to exactly 1. The
            // base date is today, because there is no budget data to take one from.
            return new FormulaPolinomica
            {
                PresupuestoId = presupuestoId,
                Nombre         = StringTable.GetStringSlot2811(),
                FechaBase      = DateTime.Today,
                Monomios       = new List<MonomioPolinomico>
                {
                    new() { Simbolo = StringTable.GetStringSlot2812(), Descripcion = StringTable.GetStringSlot2813(), Coeficiente = 0.35m, IndiceCodigo = StringTable.GetStringSlot2814() },
                    new() { Simbolo = StringTable.GetStringSlot2815(), Descripcion = StringTable.GetString2732()   , Coeficiente = 0.40m, IndiceCodigo = StringTable.GetString2464() },
                    new() { Simbolo = StringTable.GetStringSlot2816(), Descripcion = StringTable.GetCachedString843(), Coeficiente = 0.15m, IndiceCodigo = StringTable.GetStringSlot2817()  },
                    new() { Simbolo = StringTable.GetString1509(), Descripcion = StringTable.GetStringSlot2818(), Coeficiente = 0.05m, IndiceCodigo = StringTable.GetStringSlot2819()  },
                    new() { Simbolo = StringTable.GetStringSlot2820(), Descripcion = StringTable.GetStringSlot2821(), Coeficiente = 0.05m, IndiceCodigo = StringTable.GetStringSlot2822()  },
                }
            };
        }

        /// <summary>
        /// calculada is false only when the fallback default formula is returned.
        /// </summary>
        public FormulaPolinomica BuildFormulaFromBudget(Presupuesto presupuesto, out bool calculada)
        {
            var partidas = BudgetBuilder.EnumeratePartidas(presupuesto.Titulos);
            // Every key that the type switch or ClassifyByDescription can produce is seeded here,
            // so the indexer lookup further down finds an entry. The catch-all group and the
            // subcontract group share the same index code.
            var grupos = new Dictionary<string, (decimal Monto, string Indice)>
            {
                [StringTable.GetStringSlot2813()] = (0m, StringTable.GetStringSlot2814()),
                [StringTable.GetCachedString843()] = (0m, StringTable.GetStringSlot2817()),
                [StringTable.GetStringSlot2823()]        = (0m, StringTable.GetString2464()),
                [StringTable.GetStringSlot2824()]   = (0m, StringTable.GetStringSlot2819()),
                [StringTable.GetString2733()]         = (0m, StringTable.GetStringSlot2825()),
                [StringTable.GetString2734()]      = (0m, StringTable.GetStringSlot2819()),
            };

            foreach (var partida in partidas)
            {
                // Items without an APU or with a zero or negative quantity add nothing to the
                // totals.
                if (partida.APU == null)              continue;
                if (partida.Metrado <= 0)             continue;

                foreach (var recurso in partida.APU.Recursos)
                {
                    // Resources that are not labour, equipment or subcontract are grouped by
                    // keywords in their description.
                    var grupo = recurso.Tipo switch
                    {
                        TipoInsumo.ManoObra     => StringTable.GetStringSlot2813(),
                        TipoInsumo.Equipo       => StringTable.GetString2733(),
                        TipoInsumo.Subcontrato  => StringTable.GetString2734(),
                        _                       => ClassifyByDescription(recurso.Descripcion)
                    };

                    var actual = grupos[grupo];
                    // A resource's amount is its partial cost times the item quantity. For
                    // example, a partial cost of 12.5 with a quantity of 4 adds 50 to its group.
                    grupos[grupo] = (actual.Monto + recurso.Parcial * partida.Metrado, actual.Indice);
                }
            }

            var total = grupos.Values.Sum(g => g.Monto);
            // If no item contributed any cost, dividing by the total would fail, so the default
            // formula is used instead.
            if (total <= 0)
            {
                calculada = false;
                return BuildDefaultFormula(presupuesto.Id);
            }

            var coeficientes = grupos.ToDictionary(g => g.Key, g => g.Value.Monto / total);

            // ToList takes a snapshot of the keys before the dictionary is changed. Changing a
            // dictionary while enumerating it throws. Each share between 0 and 5 percent moves
            // into the catch-all group. For example, a 0.03 equipment share is added to the
            // catch-all and equipment becomes 0. The catch-all itself is never folded, so it can
            // stay below 5 percent.
            foreach (var clave in coeficientes.Where(c => c.Value > 0 && c.Value < 0.05m && c.Key != StringTable.GetStringSlot2824()).Select(c => c.Key).ToList())
            {
                coeficientes[StringTable.GetStringSlot2824()] += coeficientes[clave];
                coeficientes[clave]        = 0;
            }

            var formula = new FormulaPolinomica
            {
                PresupuestoId = presupuesto.Id,
                Nombre    = StringTable.GetStringSlot2826(),
                FechaBase = presupuesto.FechaModificacion.Date
            };

            var simbolo = 'a';
            // Zero shares are dropped. The rest are lettered a, b, c and so on from the largest
            // share down.
            foreach (var coeficiente in coeficientes.Where(c => c.Value > 0).OrderByDescending(c => c.Value))
            {
                formula.Monomios.Add(new MonomioPolinomico
                {
                    Simbolo     = (simbolo++).ToString(),
                    Descripcion = coeficiente.Key,
                    Coeficiente = Math.Round(coeficiente.Value, 3),
                    IndiceCodigo = grupos[coeficiente.Key].Indice
                });
            }

            // Rounding to three places can leave the sum slightly off 1. The gap goes to the first
            // and largest monomial. If SumaCoeficientes reports 0.999, the first coefficient gains
            // 0.001.
            var diferencia = 1m - formula.SumaCoeficientes;
            if (formula.Monomios.Count > 0 && diferencia != 0) formula.Monomios[0].Coeficiente += diferencia;

            calculada = true;
            return formula;
        }

        private static string ClassifyByDescription(string descripcion)
        {
            var texto = CodeMapper.NormalizeText(descripcion);
            if (texto.Contains(StringTable.GetStringSlot2827()) || texto.Contains(StringTable.GetStringSlot2828()) || texto.Contains(StringTable.GetStringSlot2829()) || texto.Contains(StringTable.GetStringSlot2830())) return StringTable.GetCachedString843();
            if (texto.Contains(StringTable.GetStringSlot2831()) || texto.Contains(StringTable.GetStringSlot2832()) || texto.Contains(StringTable.GetStringSlot2833()) ||
                texto.Contains(StringTable.GetStringSlot2834()) || texto.Contains(StringTable.GetStringSlot2835()) || texto.Contains(StringTable.GetStringSlot2836())) return StringTable.GetStringSlot2823();

            // The catch-all group is the one that small shares are folded into.
            return StringTable.GetStringSlot2824();
        }

        /// <summary>
        /// A null formula or null monomial list yields 1, which leaves an adjusted amount equal to
        /// its base.
        /// </summary>
        public decimal SumCoefficients(FormulaPolinomica formula) => formula?.Monomios == null ? 1m : formula.Monomios.Sum(m => m.Aporte);

        public ReajusteMensual CreateMonthlyAdjustment(FormulaPolinomica formula, decimal montoBase, DateTime periodo)
        {
            // The factor is the sum of each monomial's Aporte. The adjusted amount is the base
            // times that factor.
            var factor = SumCoefficients(formula);
            return new ReajusteMensual
            {
                Periodo       = periodo,
                FactorK       = factor,
                MontoBase     = montoBase,
                MontoReajustado = montoBase * factor
            };
        }
    }
}

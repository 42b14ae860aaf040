/*
 * Reduces a budget's nested tree of headings and line items to totals, counts and cost shares.
 * Both public methods first flatten the headings with the same depth-first walk. They read the
 * stored money totals from the budget itself and use its direct cost as the base for every
 * percentage. Summarize multiplies each item's per-unit APU breakdown by its quantity to get
 * labour, material, equipment and subcontract amounts, while RankTopItems sorts items by their own
 * total. Neither method changes the budget, and a null budget yields an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.Costos;

namespace Budgeting
{
    /// <summary>
    /// Servicio para generar reportes y análisis de presupuestos.
    /// </summary>
    public class BudgetSummarizer
    {
        /// <summary>
        /// Genera un resumen completo del presupuesto.
        /// </summary>
        /// <param name="presupuesto">Presupuesto a analizar</param>
        /// <returns>Resumen con totales y estadísticas</returns>
        public BudgetSummary Summarize(Presupuesto presupuesto)
        {
            // A null budget returns a summary with every total, count and share at zero.
            if (presupuesto == null)
                return new BudgetSummary();

            // Obtener todas las partidas aplanadas
            var partidas = IterarPartidas(presupuesto.Titulos).ToList();

            // Totales de costo directo
            decimal costoDirectoTotal = presupuesto.CostoDirecto;

            // Calcular totales de APU si están disponibles
            decimal manoObraTotal = 0m;
            decimal materialesTotal = 0m;
            decimal equiposTotal = 0m;
            decimal subcontratosTotal = 0m;

            // Items without an APU add nothing to any of the four amounts.
            foreach (var p in partidas)
            {
                if (p.APU != null)
                {
                    // Each amount is the per-unit APU cost times the item's quantity; for example,
                    // labour of 20 per unit on a quantity of 50 adds 1000.
                    manoObraTotal += p.APU.TotalManoObra * p.Metrado;
                    materialesTotal += p.APU.TotalMateriales * p.Metrado;
                    equiposTotal += p.APU.TotalEquipos * p.Metrado;
                    subcontratosTotal += p.APU.TotalSubcontratos * p.Metrado;
                }
            }

            // A zero direct cost is replaced by 1 so the share divisions cannot divide by zero;
            // when all APU amounts are also zero, every share is then 0.
            var denominador = costoDirectoTotal == 0 ? 1m : costoDirectoTotal;

            // Money totals are copied from the budget, not recalculated here. Shares are
            // percentages of direct cost; for example, 1000 of labour over 4000 gives 25. The four
            // shares add up to 100 only when direct cost equals the sum of the APU amounts.
            return new BudgetSummary
            {
                CostoDirecto = costoDirectoTotal,
                GastosGenerales = presupuesto.MontoGastosGenerales,
                Utilidad = presupuesto.MontoUtilidad,
                SalesTax = presupuesto.MontoIGV,
                Total = presupuesto.Total,
                CantidadPartidas = partidas.Count,
                CantidadTitulos = ContarTitulos(presupuesto.Titulos),
                CantidadElementosVinculados = partidas.Sum(p => p.RevitElementIds.Count),
                IncidenciaManoObra = (manoObraTotal / denominador) * 100m,
                IncidenciaMateriales = (materialesTotal / denominador) * 100m,
                IncidenciaEquipos = (equiposTotal / denominador) * 100m,
                IncidenciaSubcontratos = (subcontratosTotal / denominador) * 100m
            };
        }

        /// <summary>
        /// Obtiene las partidas con mayor incidencia en el costo directo.
        /// Útil para identificar cuellos de botella en el presupuesto.
        /// </summary>
        /// <param name="presupuesto">Presupuesto a analizar</param>
        /// <param name="topN">Cantidad de resultados a retornar</param>
        /// <returns>Lista de partidas ordenadas por total</returns>
        public List<ItemSummary> RankTopItems(Presupuesto presupuesto, int topN = 10)
        {
            // A null budget gives an empty ranking.
            if (presupuesto == null)
                return new List<ItemSummary>();

            // Items come in the same flattened order that Summarize uses.
            var partidas = IterarPartidas(presupuesto.Titulos).ToList();
            decimal costoTotal = presupuesto.CostoDirecto;
            // The same zero guard as in Summarize keeps every incidence computable for a budget
            // with no direct cost.
            if (costoTotal == 0) costoTotal = 1;

            // OrderByDescending is stable, so items with equal totals keep their walk order. Take
            // returns every item when topN exceeds the count, and none when topN is zero or
            // negative. An item of 1200 in a direct cost of 4000 gets an incidence of 30.
            var resultado = partidas
                .OrderByDescending(p => p.Total)
                .Take(topN)
                .Select(p => new ItemSummary
                {
                    Codigo = p.Codigo,
                    Descripcion = p.Descripcion,
                    Total = p.Total,
                    Incidencia = (p.Total / costoTotal) * 100m
                })
                .ToList();

            return resultado;
        }

        /// <summary>
        /// Itera recursivamente todas las partidas de una lista de títulos.
        /// </summary>
        private static IEnumerable<Partida> IterarPartidas(IEnumerable<Titulo> titulos)
        {
            // The walk is depth-first, so a heading's own items come before those of its
            // subheadings. Items are yielded lazily, so callers use ToList to avoid walking the
            // tree again for each later pass.
            foreach (var t in titulos)
            {
                foreach (var p in t.Partidas) yield return p;
                foreach (var p in IterarPartidas(t.SubTitulos)) yield return p;
            }
        }

        /// <summary>
        /// Cuenta recursivamente la cantidad de títulos.
        /// </summary>
        private static int ContarTitulos(IEnumerable<Titulo> titulos)
        {
            int count = 0;
            // Every heading at every depth is counted; for example, two top-level headings holding
            // three subheadings in total give 5.
            foreach (var t in titulos)
            {
                count++;
                count += ContarTitulos(t.SubTitulos);
            }
            return count;
        }

        /// <summary>
        /// Resumen ejecutivo de un presupuesto.
        /// </summary>
        public class BudgetSummary
        {
            /// <summary>Total de costo directo</summary>
            public decimal CostoDirecto { get; set; }

            /// <summary>Gastos generales calculados</summary>
            public decimal GastosGenerales { get; set; }

            /// <summary>Utilidad calculada</summary>
            public decimal Utilidad { get; set; }

            /// <summary>IGV calculado</summary>
            public decimal SalesTax { get; set; }

            /// <summary>Total a facturar</summary>
            public decimal Total { get; set; }

            /// <summary>Cantidad de partidas</summary>
            public int CantidadPartidas { get; set; }

            /// <summary>Cantidad de títulos</summary>
            public int CantidadTitulos { get; set; }

            /// <summary>Cantidad de elementos Revit vinculados</summary>
            public int CantidadElementosVinculados { get; set; }

            /// <summary>Porcentaje de incidencia de mano de obra</summary>
            public decimal IncidenciaManoObra { get; set; }

            /// <summary>Porcentaje de incidencia de materiales</summary>
            public decimal IncidenciaMateriales { get; set; }

            /// <summary>Porcentaje de incidencia de equipos</summary>
            public decimal IncidenciaEquipos { get; set; }

            /// <summary>Porcentaje de incidencia de subcontratos</summary>
            public decimal IncidenciaSubcontratos { get; set; }
        }

        /// <summary>
        /// Información de incidencia de una partida en el presupuesto.
        /// </summary>
        public class ItemSummary
        {
            /// <summary>Código de la partida</summary>
            public string Codigo { get; set; } = string.Empty;

            /// <summary>Descripción de la partida</summary>
            public string Descripcion { get; set; } = string.Empty;

            /// <summary>Costo total de la partida</summary>
            public decimal Total { get; set; }

            /// <summary>Porcentaje de incidencia en el costo directo</summary>
            public decimal Incidencia { get; set; }
        }
    }
}

/*
 * Builds dashboard aggregates from a list of Revit element records. Per category, it pairs a
 * summed quantity with the total of the budget lines whose code starts with given prefixes. Per
 * level, it groups the same records by level name. BuildElementSummaries flattens the budget's
 * lines once into a SummaryState and then calls AddSummary in a fixed order, each call appending
 * at most one entry to the shared result list. SumPartidasByPrefix reads the flattened lines from
 * that state, so they must be filled before the first summary is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ContractDocuments
{
    /// <summary>
    /// Calcula resúmenes agregados para el dashboard
    /// </summary>
    public static class CostSummary
    {
        // ═══════════════════════════════════════════════════════
        // NOMBRES SIMPLIFICADOS
        // ═══════════════════════════════════════════════════════
        
        public const string Concreto = "Concreto";
        public const string Acero = "Acero";
        public const string Albanileria = "Albanileria";
        public const string Puertas = "Puertas";
        public const string Ventanas = "Ventanas";
        public const string Encofrado = "Encofrado";
        public const string Pisos = "Pisos";
        
        // ═══════════════════════════════════════════════════════
        // RESUMEN DE ELEMENTOS POR CATEGORÍA
        // ═══════════════════════════════════════════════════════
        
        public static bool IsSummarizedCategory(MelmeBex.Models.Costos.ElementoRevit elemento)
        {
            // An element counts toward the concrete totals when CategoriaSimple equals one of six
            // string-table values exactly; string == is ordinal and case-sensitive, and a null
            // category returns false. Both summaries use this filter.
            var cat = elemento.CategoriaSimple;
            return cat == App.Resources.StringTable.GetString1249()
                || cat == App.Resources.StringTable.GetString1250()
                || cat == App.Resources.StringTable.DecodedString260()
                || cat == App.Resources.StringTable.GetString1387()
                || cat == App.Resources.StringTable.GetCachedString847()
                || cat == App.Resources.StringTable.GetString1388();
        }

        /// <summary>
        /// presupuesto may be null, but elementos may not, because every category filter enumerates
        /// it.
        /// </summary>
        public static List<MelmeBex.Models.Costos.ResumenElementos> BuildElementSummaries(List<MelmeBex.Models.Costos.ElementoRevit> elementos, MelmeBex.Models.Costos.Presupuesto presupuesto)
        {
            // The struct's fields are assigned one by one before use, and it is passed by ref so
            // every call appends to the same list.
            SummaryState state;
            // A null budget yields no lines, so every CostoEstimado becomes 0 while element
            // quantities are still summed.
            state.partidas = presupuesto == null
                ? new List<MelmeBex.Models.Costos.Partida>()
                : BudgetBuilder.EnumeratePartidas(presupuesto.Titulos).ToList();

            // Result order follows the order of the AddSummary calls below, minus any categories
            // that had no elements.
            state.resumen = new List<MelmeBex.Models.Costos.ResumenElementos>();

            // Concreto (Partidas + Elementos)
            AddSummary(App.Resources.StringTable.GetStringSlot2942(), elementos.Where(IsSummarizedCategory).ToList(), e => e.Volumen, App.Resources.StringTable.CachedText3250(), SumPartidasByPrefix(new[] { App.Resources.StringTable.CachedText3344() }, ref state), ref state);

            // Acero
            AddSummary(App.Resources.StringTable.GetCachedString843(), elementos.Where(e => e.PesoAcero > 0).ToList(), e => e.PesoAcero, App.Resources.StringTable.GetCachedString844(), SumPartidasByPrefix(new[] { App.Resources.StringTable.CachedText3345() }, ref state), ref state);

            // Encofrado
            AddSummary(App.Resources.StringTable.CachedText3346(), elementos.Where(e => e.AreaEncofrado > 0).ToList(), e => e.AreaEncofrado, App.Resources.StringTable.GetStringSlot2786(), SumPartidasByPrefix(new[] { App.Resources.StringTable.CachedText3347() }, ref state), ref state);
            // Sums Area for the category that the level summary also totals as Albanileria; it
            // shares its unit value with the formwork, floor and window lines.
            AddSummary(App.Resources.StringTable.CachedText3348(), elementos.Where(e => e.CategoriaSimple == App.Resources.StringTable.GetStringSlot2787()).ToList(), e => e.Area, App.Resources.StringTable.GetStringSlot2786(), SumPartidasByPrefix(new[] { App.Resources.StringTable.CachedText3349() }, ref state), ref state);

            // Pisos
            AddSummary(App.Resources.StringTable.GetString1481(), elementos.Where(e => e.CategoriaSimple == App.Resources.StringTable.GetString1246()).ToList(), e => e.Area, App.Resources.StringTable.GetStringSlot2786(), SumPartidasByPrefix(new[] { App.Resources.StringTable.CachedText3350() }, ref state), ref state);
            // Doors are measured by Cantidad cast to decimal, not by area; a budget line matching
            // both prefixes is still added once, because the prefixes are tested with Any per
            // line.
            AddSummary(App.Resources.StringTable.GetString1484(), elementos.Where(e => e.CategoriaSimple == App.Resources.StringTable.GetStringSlot3009()).ToList(), e => (decimal)e.Cantidad, App.Resources.StringTable.GetCachedString1102(), SumPartidasByPrefix(new[] { App.Resources.StringTable.CachedText3351(), App.Resources.StringTable.GetStringSlot3011() }, ref state), ref state);
            // Uses the same category value that the level summary counts as Ventanas, but here the
            // quantity is summed Area rather than a count.
            AddSummary(App.Resources.StringTable.GetString1485(), elementos.Where(e => e.CategoriaSimple == App.Resources.StringTable.GetStringSlot3016()).ToList(), e => e.Area, App.Resources.StringTable.GetStringSlot2786(), SumPartidasByPrefix(new[] { App.Resources.StringTable.GetString2597(), App.Resources.StringTable.CachedText3352() }, ref state), ref state);

            return state.resumen;
        }

        /// <summary>
        /// Elements with a null or empty Nivel are dropped. Grouping uses the default
        /// case-sensitive key comparison, while sorting ignores case, so two names differing only
        /// by case give two adjacent rows. Acero and Encofrado sum over the whole group, where zero
        /// values add nothing. Doors and windows are counted: a level with three elements, two of
        /// them doors, gets Puertas = 2.
        /// </summary>
        public static List<MelmeBex.Models.Costos.ResumenNivel> BuildLevelSummaries(IEnumerable<MelmeBex.Models.Costos.ElementoRevit> elementos)
        {
            return elementos
                .Where(e => !string.IsNullOrEmpty(e.Nivel))
                .GroupBy(e => e.Nivel)
                .Select(g => new MelmeBex.Models.Costos.ResumenNivel
                {
                    Nivel = g.Key,
                    CantidadElementos = g.Count(),
                    Concreto = g.Where(IsSummarizedCategory).Sum(e => e.Volumen),
                    Acero = g.Sum(e => e.PesoAcero),
                    Encofrado = g.Sum(e => e.AreaEncofrado),
                    Albanileria = g.Where(e => e.CategoriaSimple == App.Resources.StringTable.GetStringSlot2787()).Sum(e => e.Area),
                    Pisos = g.Where(e => e.CategoriaSimple == App.Resources.StringTable.GetString1246()).Sum(e => e.Area),
                    Puertas = g.Count(e => e.CategoriaSimple == App.Resources.StringTable.GetStringSlot3009()),
                    Ventanas = g.Count(e => e.CategoriaSimple == App.Resources.StringTable.GetStringSlot3016()),
                    CostoTotal = g.Sum(e => e.CostoTotal)
                })
                .OrderBy(r => r.Nivel, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The prefix test is ordinal and ignores case, and each line's Total is counted at most
        /// once. For example, lines "AB1" = 100 and "AC2" = 50 with prefixes "A" and "AB" sum to
        /// 150, not 250. The state is only read here.
        /// </summary>
        private static decimal SumPartidasByPrefix(string[] prefijos, ref SummaryState state)
        {
            return state.partidas.Where(p => prefijos.Any(px => p.Codigo.StartsWith(px, System.StringComparison.OrdinalIgnoreCase))).Sum(p => p.Total);
        }

        /// <summary>
        /// An empty element list adds nothing, so matching budget lines are dropped too. For
        /// example, door lines totalling 500 with no door elements produce no door row. The element
        /// list itself is stored in the entry.
        /// </summary>
        private static void AddSummary(string categoria, List<MelmeBex.Models.Costos.ElementoRevit> elementos, Func<MelmeBex.Models.Costos.ElementoRevit, decimal> selector, string unidad, decimal costoEstimado, ref SummaryState state)
        {
            if (elementos.Count == 0) return;

            state.resumen.Add(new MelmeBex.Models.Costos.ResumenElementos
            {
                Categoria = categoria,
                CantidadElementos = elementos.Count,
                MetradoTotal = elementos.Sum(selector),
                Unidad = unidad,
                CostoEstimado = costoEstimado,
                Elementos = elementos
            });
        }

        /// <summary>
        /// Holds the flattened budget lines and the growing result list for a single
        /// BuildElementSummaries call.
        /// </summary>
        private struct SummaryState
        {
            public System.Collections.Generic.List<MelmeBex.Models.Costos.Partida> partidas;
            public System.Collections.Generic.List<MelmeBex.Models.Costos.ResumenElementos> resumen;
        }
    }
}

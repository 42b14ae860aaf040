/*
 * Walks a budget's tree of titles to write spreadsheet prices onto items and their analysis
 * resources by code, and builds code-keyed maps of current prices and quantities. FlattenPartidas
 * is the shared lazy traversal, going depth first with each title's own items before those of its
 * subtitles. Both apply methods skip negative prices and values that are already set. They count
 * what they write and stamp the budget's modification time only when something changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.Costos;

namespace ContractDocuments
{
    /// <summary>
    /// Aplica precios leídos de Excel a las partidas y recursos de un presupuesto, y extrae
    /// los precios y metrados de un presupuesto por código.
    /// </summary>
    public static class PriceImporter
    {
        /// <summary>
        /// Marks an item's price as coming from the spreadsheet; ApplyPrices also checks it to see
        /// whether the same price was already applied.
        /// </summary>
        public const string Fuente = "Excel";

        /// <summary>Todas las partidas de los títulos y, recursivamente, de sus subtítulos.</summary>
        public static IEnumerable<Partida> FlattenPartidas(
            IEnumerable<Titulo> titulos)
        {
            // Recursion follows SubTitulos to any depth; titulos and each title's Partidas and
            // SubTitulos must be non-null.
            foreach (Titulo titulo in titulos)
            {
                foreach (Partida partida in titulo.Partidas)
                    yield return partida;
                foreach (Partida partida in FlattenPartidas(titulo.SubTitulos))
                    yield return partida;
            }
        }

        /// <summary>Partida sin análisis de precio unitario con total positivo.</summary>
        public static bool LacksPrice(Partida partida)
        {
            AnalisisPrecioUnitario apu = partida.APU;
            // True when there is no analysis or its total is zero or negative; only such items get
            // their price overwritten by ApplyPrices.
            return !(apu != null && apu.PrecioUnitarioTotal > 0m);
        }

        /// <summary>Aplica por código los precios leídos a las partidas sin precio de análisis.</summary>
        public static int ApplyPrices(
            Presupuesto presupuesto,
            IReadOnlyDictionary<string, decimal> precios)
        {
            // A null or empty map writes nothing and returns 0, and the modification date is left
            // untouched.
            if (presupuesto == null || precios == null || precios.Count == 0) return 0;

            int aplicadas = 0;
            foreach (Partida partida in FlattenPartidas(presupuesto.Titulos))
            {
                decimal unitario;
                // An item is skipped when its code is not in the map, the price is negative, or a
                // positive analysis total already prices it.
                if (!precios.TryGetValue(partida.Codigo, out unitario) ||
                    unitario < 0m ||
                    !LacksPrice(partida))
                {
                    continue;
                }

                // Applying the same spreadsheet price again is not counted, so a second run with
                // an identical map returns 0.
                if (partida.PrecioUnitario == unitario && partida.FuentePrecio == Fuente)
                    continue;

                partida.PrecioUnitario = unitario;
                // A zero price is still written but labelled as having no price: 0 gives "Sin
                // precio", while 12.5 gives the spreadsheet source.
                partida.FuentePrecio = unitario > 0m ? Fuente : "Sin precio";
                aplicadas++;
            }
            if (aplicadas > 0) presupuesto.FechaModificacion = DateTime.Now;
            return aplicadas;
        }

        /// <summary>
        /// Aplica por código los precios leídos a los recursos de los análisis; un recurso cuyo
        /// precio ya coincide no se vuelve a escribir.
        /// </summary>
        public static int ApplyResourcePrices(
            Presupuesto presupuesto,
            IReadOnlyDictionary<string, decimal> precios)
        {
            if (presupuesto == null || precios == null || precios.Count == 0) return 0;

            int aplicadas = 0;
            foreach (Partida partida in FlattenPartidas(presupuesto.Titulos))
            {
                if (partida.APU == null) continue;
                // Unlike ApplyPrices, this updates resources whether or not the analysis total is
                // positive, and it records no price source.
                foreach (RecursoAPU recurso in partida.APU.Recursos)
                {
                    decimal unitario;
                    if (string.IsNullOrWhiteSpace(recurso.Codigo) ||
                        !precios.TryGetValue(recurso.Codigo, out unitario) ||
                        unitario < 0m)
                    {
                        continue;
                    }
                    // The equality check keeps unchanged resources out of the count; zero is a
                    // valid price to write here.
                    if (recurso.PrecioUnitario == unitario) continue;
                    recurso.PrecioUnitario = unitario;
                    aplicadas++;
                }
            }
            if (aplicadas > 0) presupuesto.FechaModificacion = DateTime.Now;
            return aplicadas;
        }

        /// <summary>
        /// Código de partida -> precio unitario efectivo de la primera partida con ese código.
        /// </summary>
        public static Dictionary<string, decimal> BuildPriceMap(
            Presupuesto presupuesto)
        {
            // Grouping ignores case, so A01 and a01 collapse into one entry keyed by the first
            // item in traversal order, and that item's effective price is the one used.
            return FlattenPartidas(presupuesto.Titulos)
                .Where(p => !string.IsNullOrWhiteSpace(p.Codigo))
                .GroupBy(p => p.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().PrecioUnitarioEfectivo,
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Código de partida -> metrado de la primera partida con ese código.
        /// </summary>
        public static Dictionary<string, decimal> BuildMetradoMap(
            Presupuesto presupuesto)
        {
            // Groups the same way as BuildPriceMap but takes Metrado of the first item per code;
            // the budget must be non-null here, unlike in the apply methods.
            return FlattenPartidas(presupuesto.Titulos)
                .Where(p => !string.IsNullOrWhiteSpace(p.Codigo))
                .GroupBy(p => p.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Metrado,
                    StringComparer.OrdinalIgnoreCase);
        }
    }
}

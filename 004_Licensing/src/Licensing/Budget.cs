/*
 * Holds what the workbook reader found: work item and supply prices keyed by code, plus path,
 * currency and write time. Both dictionaries ignore case and GetPrice trims its argument, so "
 * b-01 " finds the item stored as "B-01".
 */
using System;
using System.Collections.Generic;

namespace Licensing
{
    /// <summary>Contenido leido del libro de precios: partidas e insumos por codigo.</summary>
    public sealed class Budget
    {
        public string Ruta { get; set; } = string.Empty;

        public string Moneda { get; set; } = string.Empty;

        public DateTime Guardado { get; set; }

        public Dictionary<string, PriceItem> Partidas { get; } =
            new Dictionary<string, PriceItem>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, decimal> Insumos { get; } =
            new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        public bool Disponible => Partidas.Count > 0 || Insumos.Count > 0;

        /// <summary>Precio de la partida con ese codigo; null si no existe.</summary>
        public decimal? GetPrice(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo) || !Partidas.TryGetValue(codigo.Trim(), out PriceItem partida))
                return null;
            return partida.Precio;
        }

        /// <summary>
        /// Shared empty result for every caller with no workbook or a failed read; anything added
        /// to its dictionaries would show up for all of them.
        /// </summary>
        public static readonly Budget Vacio = new Budget();
    }
}

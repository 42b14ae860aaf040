/*
 * Keeps a case-insensitive map from resource codes to prices rounded to six decimals, and reports
 * which incoming prices differ from it. Registrar overwrites entries unconditionally, while
 * MergeChanged returns only new or changed entries and also records them. Calling it twice with
 * the same prices therefore returns an empty result the second time.
 */
using System;
using System.Collections.Generic;

namespace ContractDocuments
{
    /// <summary>Registro de precios de recursos, redondeados a seis decimales.</summary>
    public sealed class PriceCache
    {
        public IReadOnlyDictionary<string, decimal> Conocidos { get => _conocidos; }
        /// <summary>
        /// Codes that differ only in letter case share one entry.
        /// </summary>
        private readonly Dictionary<string, decimal> _conocidos =
            new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Anota los precios dados, pisando los ya registrados.</summary>
        public void Registrar(IEnumerable<KeyValuePair<string, decimal>> valores)
        {
            foreach (var valor in valores)
                _conocidos[valor.Key] = Redondear(valor.Value);
        }

        /// <summary>
        /// Compara contra el registro y devuelve sólo lo cambiado (o nuevo), anotándolo.
        /// </summary>
        public Dictionary<string, decimal> MergeChanged(
            IEnumerable<KeyValuePair<string, decimal>> valores)
        {
            var nuevos = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var valor in valores)
            {
                // Rounding happens before the comparison, so 1.2345674 and 1.2345671 both become
                // 1.234567 and count as unchanged.
                decimal precio = Redondear(valor.Value);
                decimal anterior;
                if (_conocidos.TryGetValue(valor.Key, out anterior) && anterior == precio)
                    continue;
                // The result uses the same case-insensitive comparer, so a code repeated in the
                // input keeps only its last changed price.
                nuevos[valor.Key] = precio;
                _conocidos[valor.Key] = precio;
            }
            return nuevos;
        }

        public bool IsKnown(string codigo) => _conocidos.ContainsKey(codigo);
        private static decimal Redondear(decimal valor) => Math.Round(valor, 6);
    }
}

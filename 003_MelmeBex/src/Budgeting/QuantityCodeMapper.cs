/*
 * Turns a stamped value from the quantity model into a cost item code. ExtractCode is the shared
 * first step: it keeps the first word and accepts it only when, past an optional recognized
 * prefix, it holds only digits and dots. MapToCostCode returns prefixed codes as they are and
 * looks up bare category codes in a fixed table. ResolveCategory and IsResolvedByCategory use two
 * further tables, one for categories resolved by technical variant and one for categories with no
 * equivalent. All tables are static and keyed by ordinal comparison, so letter case matters.
 */
using App.Resources;
using System;
using System.Collections.Generic;

namespace Budgeting
{
    /// <summary>
    /// Traductor de códigos del Modelador de Cantidad a partidas de la base de costos.
    ///
    /// Las categorías sin equivalencia se registran con su motivo y se omiten del costeo,
    /// nunca con un precio inventado.
    /// </summary>
    public static class QuantityCodeMapper
    {
        /// <summary>
        /// Keys are compared ordinally, so a lookup must match exactly. Several keys may share one
        /// target, as the last two entries do.
        /// </summary>
        private static readonly Dictionary<string, string> CuantificacionACostos =
            new(StringComparer.Ordinal)
            {
                // Estructura — concreto
                [StringTable.GetString2596()] = StringTable.GetCachedString1059(),
                [StringTable.GetString2597()] = StringTable.GetCachedString1061(),
                [StringTable.GetString2598()] = StringTable.GetCachedString1060(),
                [StringTable.GetString2599()] = StringTable.GetCachedString1064(),
                [StringTable.GetString2600()] = StringTable.GetCachedString1066(),
                [StringTable.GetString2601()] = StringTable.GetString2602(),
                [StringTable.GetString2603()] = StringTable.GetString2604(),
                [StringTable.GetString2605()] = StringTable.GetString2606(),
                // Mampostería
                [StringTable.GetString2607()] = StringTable.GetString2608(),
                [StringTable.GetString2609()] = StringTable.GetString2610(),
                // Acabados
                [StringTable.GetString2611()] = StringTable.GetString2612(),
                [StringTable.GetString2613()] = StringTable.GetString2614(),
                [StringTable.GetString2615()] = StringTable.GetString2616(),
                [StringTable.GetString2617()] = StringTable.GetString2616(),
            };

        /// <summary>
        /// Familias cuya partida depende de la variante técnica del plano —no de la
        /// categoría sola— y por eso se resuelven aparte.
        /// </summary>
        private static readonly Dictionary<string, string> ResueltaPorCategoria =
            new(StringComparer.Ordinal)
            {
                [StringTable.GetString2618()] = StringTable.GetString2619(),
                [StringTable.GetString2620()] = StringTable.GetString2621(),
                [StringTable.GetString2622()] = StringTable.GetString2623(),
                [StringTable.GetString2624()] = StringTable.GetString2625(),
                [StringTable.GetString2626()] = StringTable.GetString2627(),
                [StringTable.GetString2628()] = StringTable.GetString2629(),
                [StringTable.GetString2630()] = StringTable.GetString2631(),
                [StringTable.GetString2632()] = StringTable.GetString2633(),
            };

        /// <summary>
        /// Categorías del Modelador sin equivalente seguro en la base de costos, con su motivo.
        /// Se registran explícitas para distinguirlas de un prefijo desconocido o mal tipeado.
        /// </summary>
        private static readonly Dictionary<string, string> SinEquivalencia =
            new(StringComparer.Ordinal)
            {
                [StringTable.GetString2634()] = StringTable.GetString2635(),
                [StringTable.GetString2636()] = StringTable.GetString2637(),
                [StringTable.GetString2638()] = StringTable.GetString2639(),
                [StringTable.GetString2640()] = StringTable.GetString2641(),
                [StringTable.GetString2642()] = StringTable.GetString2643(),
                [StringTable.GetString2644()] = StringTable.GetString2645(),
                [StringTable.GetString2646()] = StringTable.GetString2647(),
                [StringTable.GetString2648()] = StringTable.GetString2649(),
                [StringTable.GetString2650()] = StringTable.GetString2651(),
                [StringTable.GetString2652()] = StringTable.GetString2653(),
                [StringTable.GetString2654()] = StringTable.GetString2655(),
                [StringTable.GetString2656()] = StringTable.GetString2657(),
                [StringTable.GetString2658()] = StringTable.GetString2659(),
                [StringTable.GetString2660()] = StringTable.GetString2661(),
                [StringTable.GetString2662()] = StringTable.GetString2663(),
            };

        /// <summary>Partida propia de una categoría resuelta por variante técnica; si la categoría
        /// no tiene equivalencia, su motivo; si no, el aviso genérico. Cadena vacía si el valor
        /// no trae código reconocible.</summary>
        public static string ResolveCategory(string valorSellado)
        {
            // Lookups use only the extracted code, so words after the first space never affect the
            // result.
            string categoria = QuantityCodeMapper.ExtractCode(valorSellado);
            if (categoria.Length == 0) return string.Empty;
            // Variant-resolved categories are checked before the table of categories with no
            // equivalent.
            if (QuantityCodeMapper.ResueltaPorCategoria.TryGetValue(categoria, out string propio)) return propio;
            // Any other recognizable code gets the generic notice, even one that has an entry in
            // CuantificacionACostos.
            return QuantityCodeMapper.SinEquivalencia.TryGetValue(categoria, out string motivo) ? motivo : StringTable.GetString2595();
        }
        /// <summary>True si el código lleva uno de los prefijos del Modelador.</summary>
        public static bool HasRecognizedPrefix(string a) => !string.IsNullOrEmpty(a) && (a.StartsWith(StringTable.GetString2593(), StringComparison.Ordinal) || a.StartsWith(StringTable.GetString2594(), StringComparison.Ordinal));

        /// <summary>Normaliza un valor sellado a su código: la primera palabra, que tras el prefijo
        /// del Modelador (si lo lleva) solo puede tener dígitos y puntos. Cadena vacía si no hay
        /// código reconocible.</summary>
        public static string ExtractCode(string valorSellado)
        {
            // Null, empty or blank input yields an empty string.
            if (string.IsNullOrWhiteSpace(valorSellado))
                return string.Empty;
            string crudo = valorSellado.Trim();
            // Example: " 12.05 Muro exterior " trims to "12.05 Muro exterior", and the text before
            // the first space, "12.05", is kept.
            int espacio = crudo.IndexOf(' ');
            string aislado = espacio > 0 ? crudo.Substring(0, espacio) : crudo;
            // With a recognized prefix, the first three characters are dropped for the character
            // check only; the returned code still includes the prefix.
            string sufijoFormato = QuantityCodeMapper.HasRecognizedPrefix(aislado) ? aislado.Substring(3) : aislado;
            // A prefix with nothing after it yields an empty string.
            if (sufijoFormato.Length == 0)
                return string.Empty;
            // Any character other than a digit or a dot rejects the whole word; for example,
            // "12A.3" yields an empty string. char.IsDigit also accepts non-ASCII Unicode decimal
            // digits.
            foreach (char c in sufijoFormato)
                if (!char.IsDigit(c) && c != '.')
                    return string.Empty;
            // A single character such as "7" is rejected, because a code needs at least two
            // characters.
            return aislado.Length >= 2 ? aislado : string.Empty;
        }
        /// <summary>Código de la base de costos para un valor sellado: el propio si lleva prefijo
        /// del Modelador; si no, su traducción, o cadena vacía si no hay equivalente.</summary>
        public static string MapToCostCode(string valorSellado)
        {
            string categoria = QuantityCodeMapper.ExtractCode(valorSellado);
            if (categoria.Length == 0)
                return string.Empty;
            // Codes that carry a model prefix are returned unchanged, without any table lookup.
            if (QuantityCodeMapper.HasRecognizedPrefix(categoria))
                return categoria;
            // Bare codes missing from the table yield an empty string, never a guessed code.
            return QuantityCodeMapper.CuantificacionACostos.TryGetValue(categoria, out string ide)
                ? ide : string.Empty;
        }
        /// <summary>True si la categoría tiene partida propia resuelta por variante técnica
        /// (ResueltaPorCategoria).</summary>
        public static bool IsResolvedByCategory(string a) {
            // Only ResueltaPorCategoria is consulted, so a code found only in the other tables
            // gives false.
            var b = ExtractCode(a);
            return b.Length > 0 && ResueltaPorCategoria.TryGetValue(b, out _); }
    }
}

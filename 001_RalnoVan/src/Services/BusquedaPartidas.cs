/*
 * Word search over the budget catalogue. The text is split into words, upper-cased and stripped of
 * accents (as the items' normalised heading chain is). An item matches when every word is found in
 * its code, in one of its normalised headings or as its unit. The score ranks matches, lower first:
 * per word, 0 when the code starts with it, 1 when the item's own line (the last heading) holds it,
 * 2 when only a parent heading or the unit does.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RalnoVan.Services
{
    public static class BusquedaPartidas
    {
        /// <summary>Palabras normalizadas del texto con al menos <paramref name="minimo"/> caracteres.</summary>
        public static string[] Palabras(string texto, int minimo)
            => (texto ?? string.Empty)
                .Split(new[] { ' ', '\t', ',', ';', '/', '-', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Normalizar)
                .Where(p => p.Length >= minimo)
                .Distinct()
                .ToArray();

        public static bool Coincide(string codigo, string[] rutaNorm, string unidad, string[] palabras)
            => palabras.All(p => Lugar(codigo, rutaNorm, unidad, p) < 3);

        public static int Puntaje(string codigo, string[] rutaNorm, string[] palabras)
            => palabras.Sum(p => Lugar(codigo, rutaNorm, string.Empty, p));

        /// <summary>0 código, 1 línea propia, 2 rótulo padre o unidad, 3 no está.</summary>
        private static int Lugar(string codigo, string[] rutaNorm, string unidad, string palabra)
        {
            if ((codigo ?? string.Empty).StartsWith(palabra, StringComparison.OrdinalIgnoreCase)) return 0;
            if (rutaNorm.Length > 0 && rutaNorm[rutaNorm.Length - 1].Contains(palabra)) return 1;
            if (rutaNorm.Any(r => r.Contains(palabra)) || Normalizar(unidad) == palabra) return 2;
            return (codigo ?? string.Empty).IndexOf(palabra, StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 3;
        }

        /// <summary>Mayúsculas sin tildes: «Encofrado de vigas» da «ENCOFRADO DE VIGAS».</summary>
        private static string Normalizar(string texto)
        {
            var sb = new StringBuilder();
            foreach (char c in (texto ?? string.Empty).Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant().Trim();
        }
    }
}

/*
 * Guesses which of a column type's length parameters holds each dimension (ColumnModelingWindow's
 * parameter combos): a name holding one of the role's words, case ignored, and not already taken;
 * the one-letter names b and h only match whole. Null when none fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers
{
    public static class FeelingParameter
    {
        public enum papel
        {
            Ancho,
            Alto,
            Diametro,
            BrazoAncho,
            BrazoAlto
        }

        private static readonly Dictionary<papel, (string[] Contiene, string[] Exacto)> Claves = new Dictionary<papel, (string[], string[])>
        {
            [papel.Ancho] = (new[] { "ancho", "width", "base" }, new[] { "b" }),
            [papel.Alto] = (new[] { "alto", "peralte", "height", "depth", "largo" }, new[] { "h" }),
            [papel.Diametro] = (new[] { "diam", "diám", "Ø" }, new[] { "d" }),
            [papel.BrazoAncho] = (new[] { "brazo ancho", "arm width", "espesor 1", "alma", "web" }, new[] { "e1", "t1", "tw" }),
            [papel.BrazoAlto] = (new[] { "brazo alto", "arm height", "espesor 2", "ala", "flange" }, new[] { "e2", "t2", "tf" }),
        };

        public static string? Elegir(List<string> nombres, papel rol, List<string> usados)
        {
            var (contiene, exacto) = Claves[rol];
            var libres = nombres.Where(n => !usados.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
            // Whole names win over names that merely hold a word ("Brazo ancho" holds "ancho").
            return libres.FirstOrDefault(n => exacto.Any(e => string.Equals(n.Trim(), e, StringComparison.OrdinalIgnoreCase)))
                ?? contiene.Select(k => libres.FirstOrDefault(n => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)).FirstOrDefault(n => n != null);
        }
    }
}

/*
 * Looks up welded mesh weight in kgf per m² from a type or family name. Both the stored keys and
 * the names are normalized by uppercasing and stripping spaces, hyphens and underscores. Resolve
 * checks the type name before the family name and returns the weight of the first key contained in
 * it, or null if none is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Peso (kgf/m²) por tipo de malla electrosoldada (T34).
    ///
    /// Claves normalizadas (sin espacios, en mayúsculas); se acepta tanto
    /// "Q-84" como "Q84".
    /// </summary>
    public static class MeshWeightTable
    {
        /// <summary>
        /// Each mesh is listed with and without the hyphen. Both forms normalize to the same text
        /// and carry the same weight, so whichever one is matched first gives the same result.
        /// </summary>
        public static readonly Dictionary<string, double> KgPorM2 =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "Q-84",  0.85 }, { "Q84",  0.85 },
            { "Q-92",  1.05 }, { "Q92",  1.05 },
            { "Q-106", 1.21 }, { "Q106", 1.21 },
            { "Q-131", 1.49 }, { "Q131", 1.49 },
            { "Q-158", 1.82 }, { "Q158", 1.82 },
            { "Q-188", 2.18 }, { "Q188", 2.18 },
            { "Q-196", 2.22 }, { "Q196", 2.22 },
            { "Q-221", 2.52 }, { "Q221", 2.52 },
            { "Q-257", 2.93 }, { "Q257", 2.93 },
            { "Q-295", 3.36 }, { "Q295", 3.36 },
            { "Q-335", 3.84 }, { "Q335", 3.84 },
            { "Q-378", 4.30 }, { "Q378", 4.30 },
            { "Q-424", 4.83 }, { "Q424", 4.83 },
            { "Q-503", 5.74 }, { "Q503", 5.74 },
            { "Q-636", 7.27 }, { "Q636", 7.27 },
        };

        internal static string NormalizeKey(string s)
        {
            string n = (s ?? "").ToUpperInvariant();
            return Regex.Replace(n, @"[\s\-_]", "");   // fuera espacios, guiones y barras
        }

        /// <summary>Busca el peso por m² por subcadena, de la clave más larga
        /// a la más corta (p. ej. "Malla Q84 5.0mm" contiene "Q-84"/"Q84").
        /// Si no hay coincidencia devuelve <c>null</c>.</summary>
        public static double? Resolve(string typeName, string familyName)
        {
            var candidatos = new[] { NormalizeKey(typeName), NormalizeKey(familyName) };

            foreach (string n in candidatos)
            {
                if (string.IsNullOrEmpty(n)) continue;

                // Keys are re-sorted and re-normalized on every call. The sort uses the raw key
                // length, so "Q-84" and "Q106" tie at four characters. Example: "Malla Q-84 5.0mm"
                // becomes "MALLAQ845.0MM", which contains "Q84" and returns 0.85.
                foreach (string clave in KgPorM2.Keys.OrderByDescending(k => k.Length))
                {
                    string kn = NormalizeKey(clave);
                    if (!string.IsNullOrEmpty(kn) && n.Contains(kn))
                        return KgPorM2[clave];
                }
            }
            return null;
        }
    }
}

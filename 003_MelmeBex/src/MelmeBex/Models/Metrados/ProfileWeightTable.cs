/*
 * Maps steel profile names to a weight in kgf per metre and finds that weight for a Revit symbol
 * and family name pair. Names are normalized to an uppercase form with no separators before
 * lookup, so differently written names collapse to the same key. Resolve tries four name
 * combinations in turn. For each one it first attempts an exact dictionary hit, then scans a
 * longest-first key list for a key contained in the name, and it returns the first weight found or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Peso (kgf/m) por tipo de perfil — para derivar el peso de una viga
    /// metálica cuando el parámetro "Peso" no viene o vale cero (T27, sugerencia
    /// opcional del usuario).
    ///
    /// Claves normalizadas: en mayúsculas, sin espacios, guiones ni guiones
    /// bajos, con "X" como separador (× y ✕ se convierten en X). Esto hace que
    /// nombres tipo "W8X18", "W 8 X 18", "HSS8X8X1/2" o "IPE 200" con formato
    /// de familia distinto produzcan la misma clave sin que el llamador tenga
    /// que normalizar nada.
    /// </summary>
    public static class ProfileWeightTable
    {
        /// <summary>
        /// Keys are stored already normalized: uppercase, no spaces or hyphens, X as the separator.
        /// The substring pass in Resolve uses a case-sensitive ordinal match, so a lowercase key would
        /// only be reachable by the case-insensitive exact lookup. ClavesPorLongitud is built from
        /// these keys once, when the type is first used, so entries added to this public dictionary
        /// afterwards are found only by exact match.
        /// </summary>
        public static readonly Dictionary<string, double> KgPorMetro =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            // ---------- AISC W-shapes (acero laminado americano) ----------
            { "W4X13",  19.3 },
            { "W5X16",  23.8 }, { "W5X19",  28.3 },
            { "W6X9",   13.4 }, { "W6X12",  17.9 }, { "W6X15",  22.3 }, { "W6X16",  23.8 }, { "W6X20",  29.8 }, { "W6X25",  37.2 },
            { "W8X10",  14.9 }, { "W8X13",  19.3 }, { "W8X15",  22.3 }, { "W8X18",  26.8 }, { "W8X21",  31.2 }, { "W8X24",  35.7 }, { "W8X28",  41.7 }, { "W8X31",  46.1 }, { "W8X35",  52.1 }, { "W8X40",  59.5 }, { "W8X48",  71.4 }, { "W8X58",  86.3 }, { "W8X67",  99.7 },
            { "W10X12", 17.9 }, { "W10X15", 22.3 }, { "W10X17", 25.3 }, { "W10X19", 28.3 }, { "W10X22", 32.7 }, { "W10X26", 38.7 }, { "W10X30", 44.6 }, { "W10X33", 49.1 }, { "W10X39", 58.0 }, { "W10X45", 67.0 }, { "W10X49", 72.9 }, { "W10X54", 80.4 }, { "W10X60", 89.3 }, { "W10X68", 101.2 }, { "W10X77", 114.6 }, { "W10X88", 131.0 }, { "W10X100", 148.8 }, { "W10X112", 166.7 },
            { "W12X14", 20.8 }, { "W12X16", 23.8 }, { "W12X19", 28.3 }, { "W12X22", 32.7 }, { "W12X26", 38.7 }, { "W12X30", 44.6 }, { "W12X35", 52.1 }, { "W12X40", 59.5 }, { "W12X45", 67.0 }, { "W12X50", 74.4 }, { "W12X53", 78.9 }, { "W12X58", 86.3 }, { "W12X65", 96.7 }, { "W12X72", 107.1 }, { "W12X79", 117.5 }, { "W12X87", 129.4 }, { "W12X96", 142.9 }, { "W12X106", 157.7 }, { "W12X120", 178.6 }, { "W12X136", 202.4 }, { "W12X152", 226.2 },
            { "W14X22", 32.7 }, { "W14X26", 38.7 }, { "W14X30", 44.6 }, { "W14X34", 50.6 }, { "W14X38", 56.5 }, { "W14X43", 64.0 }, { "W14X48", 71.4 }, { "W14X53", 78.9 }, { "W14X61", 90.8 }, { "W14X68", 101.2 }, { "W14X74", 110.1 }, { "W14X82", 122.0 }, { "W14X90", 133.9 }, { "W14X99", 147.3 }, { "W14X109", 162.2 }, { "W14X120", 178.6 }, { "W14X132", 196.4 },
            { "W16X26", 38.7 }, { "W16X31", 46.1 }, { "W16X36", 53.6 }, { "W16X40", 59.5 }, { "W16X45", 67.0 }, { "W16X50", 74.4 }, { "W16X57", 84.8 }, { "W16X67", 99.7 }, { "W16X77", 114.6 }, { "W16X89", 132.4 }, { "W16X100", 148.8 },
            { "W18X35", 52.1 }, { "W18X40", 59.5 }, { "W18X46", 68.5 }, { "W18X50", 74.4 }, { "W18X55", 81.8 }, { "W18X60", 89.3 }, { "W18X65", 96.7 }, { "W18X71", 105.7 }, { "W18X76", 113.1 }, { "W18X86", 128.0 }, { "W18X97", 144.4 }, { "W18X106", 157.7 }, { "W18X119", 177.1 }, { "W18X130", 193.4 },
            { "W21X44", 65.5 }, { "W21X50", 74.4 }, { "W21X57", 84.8 }, { "W21X62", 92.3 }, { "W21X68", 101.2 }, { "W21X73", 108.6 }, { "W21X83", 123.5 }, { "W21X93", 138.4 }, { "W21X101", 150.3 }, { "W21X111", 165.2 }, { "W21X122", 181.6 }, { "W21X132", 196.4 },
            { "W24X55", 81.8 }, { "W24X62", 92.3 }, { "W24X68", 101.2 }, { "W24X76", 113.1 }, { "W24X84", 125.0 }, { "W24X94", 139.9 }, { "W24X103", 153.3 }, { "W24X117", 174.1 }, { "W24X131", 195.0 }, { "W24X146", 217.3 }, { "W24X162", 241.1 },
            { "W27X84", 125.0 }, { "W27X94", 139.9 }, { "W27X102", 151.8 }, { "W27X114", 169.6 }, { "W27X129", 192.0 },
            { "W30X90", 133.9 }, { "W30X99", 147.3 }, { "W30X108", 160.7 }, { "W30X116", 172.6 }, { "W30X124", 184.5 }, { "W30X132", 196.4 },

            // ---------- HSS cuadrados/rectangulares ----------
            { "HSS3X3X1/4",  8.78 },
            { "HSS4X4X1/4", 12.05 }, { "HSS4X4X3/8", 17.27 },
            { "HSS5X5X1/4", 15.32 }, { "HSS5X5X3/8", 22.10 },
            { "HSS6X6X1/4", 18.60 }, { "HSS6X6X3/8", 26.94 }, { "HSS6X6X1/2", 34.71 },
            { "HSS8X8X1/4", 25.16 }, { "HSS8X8X3/8", 36.61 }, { "HSS8X8X1/2", 47.62 }, { "HSS8X8X5/8", 58.04 },
            { "HSS10X10X3/8", 46.27 }, { "HSS10X10X1/2", 60.42 },
            { "HSS12X12X3/8", 55.94 }, { "HSS12X12X1/2", 73.21 },

            // ---------- HSS redondos (tubería) ----------
            { "HSS3.500X0.250",  8.06 },
            { "HSS4.500X0.250", 10.49 },
            { "HSS5.563X0.258", 13.50 },
            { "HSS6.625X0.280", 17.46 },
            { "HSS8.625X0.322", 26.30 },
            { "HSS10.750X0.365", 37.31 },

            // ---------- Ángulos de lados iguales ----------
            { "L50X50X5",  3.77 }, { "L50X50X6",  4.47 }, { "L50X50X8",  5.82 },
            { "L60X60X5",  4.57 }, { "L60X60X6",  5.42 }, { "L60X60X8",  7.09 },
            { "L75X75X6",  6.85 }, { "L75X75X8",  9.00 }, { "L75X75X10", 11.10 },
            { "L100X100X8",  12.20 }, { "L100X100X10", 15.00 }, { "L100X100X12", 17.80 },
            { "L150X150X10", 22.80 }, { "L150X150X12", 27.30 }, { "L150X150X15", 33.80 },

            // ---------- IPE ----------
            { "IPE100", 8.1  }, { "IPE120", 10.4 }, { "IPE140", 12.9 }, { "IPE160", 15.8 },
            { "IPE180", 18.8 }, { "IPE200", 22.4 }, { "IPE220", 26.2 }, { "IPE240", 30.7 },
            { "IPE270", 36.1 }, { "IPE300", 42.2 }, { "IPE330", 49.1 }, { "IPE360", 57.1 },
            { "IPE400", 66.3 }, { "IPE450", 77.6 }, { "IPE500", 90.7 }, { "IPE550", 106.0 },
            { "IPE600", 122.0 },

            // ---------- HEB (DIN 1025-2) ----------
            { "HEB100", 20.4 }, { "HEB120", 26.7 }, { "HEB140", 33.7 }, { "HEB160", 42.6 },
            { "HEB180", 51.2 }, { "HEB200", 61.3 }, { "HEB220", 71.5 }, { "HEB240", 83.2 },
            { "HEB260", 93.0 }, { "HEB280", 103.0 }, { "HEB300", 117.0 },
        };

        // Claves ordenadas de la más larga a la más corta — al buscar una
        // coincidencia por subcadena dentro de un nombre largo de tipo/familia
        // gana la clave más específica (p. ej. "IPE 200 S275" contiene "IPE200")
        private static readonly string[] ClavesPorLongitud =
            KgPorMetro.Keys.OrderByDescending(k => k.Length).ToArray();

        /// <summary>
        /// Null becomes empty, so callers may pass null names. For example, "w 8 × 18" is
        /// uppercased, loses its spaces and gets X for ×, ending as "W8X18". Slashes and dots
        /// survive, which keeps keys like HSS8X8X1/2 and HSS3.500X0.250 intact.
        /// </summary>
        internal static string NormalizeKey(string s)
        {
            string n = (s ?? "").ToUpperInvariant();
            n = Regex.Replace(n, @"[\s\-_]", "");   // fuera espacios, guiones y barras bajas
            // Done after uppercasing, so a typed lowercase x is already X and the result matches
            // the uppercase keys.
            n = n.Replace("×", "X").Replace("✕", "X");
            return n;
        }

        // True when clave occurs in n and is not followed directly by another digit.
        private static bool ContieneClave(string n, string clave)
        {
            int i = n.IndexOf(clave, StringComparison.Ordinal);
            while (i >= 0)
            {
                int fin = i + clave.Length;
                if (fin >= n.Length || !char.IsDigit(n[fin])) return true;
                i = n.IndexOf(clave, i + 1, StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>Busca el peso por metro por coincidencia exacta primero y
        /// por subcadena después (p. ej. "IPE 200 S275" contiene "IPE200").
        /// Si no hay coincidencia devuelve <c>null</c>.</summary>
        public static double? Resolve(string symbolName, string familyName)
        {
            // Returns null only when both names are blank. If just one is blank, its candidate
            // normalizes to empty and is skipped below, while the concatenations still carry the
            // other name.
            if (string.IsNullOrWhiteSpace(symbolName) && string.IsNullOrWhiteSpace(familyName))
                return null;

            // Order matters: symbol alone is tried first, then family alone, then family+symbol,
            // then symbol+family. The concatenations cover a name split across the two; family
            // "IPE" with symbol "200" finds nothing alone but gives "IPE200" (22.4) on the third
            // candidate.
            var candidatos = new[]
            {
                NormalizeKey(symbolName),
                NormalizeKey(familyName),
                NormalizeKey(familyName + symbolName),
                NormalizeKey(symbolName + familyName),
            };

            // Each candidate is tried fully, exact match and then substring, before the next one,
            // so a substring hit on the symbol beats an exact hit on the family.
            foreach (string n in candidatos)
            {
                if (string.IsNullOrEmpty(n)) continue;

                // 1) Coincidencia exacta
                double v;
                // An exact hit skips the scan: "W 8 X 18" normalized to "W8X18" returns 26.8.
                if (KgPorMetro.TryGetValue(n, out v)) return v;

                // 2) Por subcadena, de la clave más larga a la más corta
                foreach (string clave in ClavesPorLongitud)
                {
                    // Longer keys are checked first so the most specific contained key wins. For
                    // example, "IPE 200 S275" becomes "IPE200S275" and matches "IPE200", returning
                    // 22.4.
                    if (ContieneClave(n, clave))
                        return KgPorMetro[clave];
                }
            }
            // Returns null when none of the four candidates produced an exact or substring hit,
            // meaning no weight can be derived.
            return null;
        }
    }
}

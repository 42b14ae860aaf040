/*
 * Builds FamilySymbol type names for new or edited columns, either from the section size in
 * centimetres or from an existing type name. Before returning, each name is checked against the
 * caller's set of existing names, and a numbered suffix is added when it is already taken. Names
 * are only produced here and never added to that set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalnoVan.Helpers.ColumnPlacer
{
    /// <summary>
    /// Genera nombres de tipo (FamilySymbol.Name) para las columnas que se añaden o editan,
    /// únicos frente a los nombres existentes.
    /// </summary>
    public static class TypeNameGenerator
    {
        /// <summary>Prefijo por defecto.</summary>
        public const string DefaultPrefix = "COL";

        /// <summary>
        /// Nombre a partir de la sección (en cm) y un prefijo por defecto: «COL-50x70».
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="existingNames"/> es nulo.</exception>
        public static string Generate(double sizeACm, double sizeBCm,
            ISet<string> existingNames, string prefix = DefaultPrefix)
        {
            if (existingNames is null) throw new ArgumentNullException(nameof(existingNames));
            // Example: 50 and 70 cm with the default prefix give "COL-50x70" when that name is not
            // already in the set.
            return MakeUnique($"{prefix}-{Fmt(sizeACm)}x{Fmt(sizeBCm)}", existingNames);
        }

        /// <summary>
        /// Nombre partiendo del nombre del tipo original, hecho único; sin nombre
        /// original, se genera a partir de la sección.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="existingNames"/> es nulo.</exception>
        public static string GenerateFrom(string? baseName, double sizeACm, double sizeBCm,
            ISet<string> existingNames, string prefix = DefaultPrefix)
        {
            if (existingNames is null) throw new ArgumentNullException(nameof(existingNames));
            // A name made only of spaces counts as missing, so the section-based name is used
            // instead.
            string b = baseName?.Trim() ?? string.Empty;
            return string.IsNullOrEmpty(b) ? Generate(sizeACm, sizeBCm, existingNames, prefix) : MakeUnique(b, existingNames);
        }

        private static string MakeUnique(string baseName, ISet<string> existing)
        {
            // Lookups follow the comparer of the set the caller supplies, so case sensitivity
            // depends on it.
            if (!existing.Contains(baseName)) return baseName;
            // Tries "name (2)" up to "name (999)" in order and returns the first free one.
            for (int i = 2; i < 1000; i++)
            {
                string n = $"{baseName} ({i})";
                if (!existing.Contains(n)) return n;
            }
            // Once all numbered forms are taken, it appends GUID hex characters and keeps at most
            // the base name, a space and eight of them, capped at 40 characters.
            return $"{baseName} {Guid.NewGuid():N}".Substring(0, Math.Min(40, baseName.Length + 9));
        }

        private static string Fmt(double cm)
        {
            double r = Math.Round(cm, 1);
            // The size is rounded to a tenth first; whole values print without decimals, with a
            // dot as separator in every culture: 50.04 gives "50" and 50.26 gives "50.3".
            return Math.Abs(r - Math.Round(r)) < 0.05
                ? Math.Round(r).ToString("0", CultureInfo.InvariantCulture)
                : r.ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
}

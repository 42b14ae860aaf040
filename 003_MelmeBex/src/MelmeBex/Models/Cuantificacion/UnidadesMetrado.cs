/*
 * Classifies the text of a quantity's unit as a physical magnitude (length, area, volume, count or
 * mass) so other code can choose a conversion. Every check treats null as empty, trims the text
 * and compares ordinally, ignoring case. MagnitudDe tries the checks in turn and returns null for
 * anything unrecognised.
 */
using System;

namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// Aritmética de unidades de metrado pura (sin dependencias de Revit ni UI) para que sea
    /// testeable en un runner. El redondeo de presentación lo hace exclusivamente la tabla de
    /// cuantificación sobre los campos de cantidad (CreateTableService.Fmt).
    ///
    /// Invariante: los totales de presupuesto y los subtotales de la partida se calculan con la
    /// cantidad en bruto. Este helper no se usa en ningún cómputo monetario.
    /// </summary>
    public static class UnidadesMetrado
    {
        // Unidades lineales reconocidas en el catálogo de metrado (EstructuraService).
        // "m²" y "m³" van aparte.
        public static readonly string[] Lineales = { "m", "ml", "m.", "mL" };

        public static bool EsLineal(string unidad)
        {
            // Example: " ML " trims to "ML" and matches "ml" ignoring case, so it is lineal; an
            // empty or null unit returns false before the loop.
            var u = (unidad ?? string.Empty).Trim();
            if (u.Length == 0) return false;
            foreach (var l in Lineales)
                if (string.Equals(u, l, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static bool EsArea(string unidad)
        {
            var u = (unidad ?? string.Empty).Trim();
            // Both the plain "m2" and the superscript "m²" spellings count as area; any other
            // spelling, such as "m^2", does not.
            return string.Equals(u, "m2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(u, "m²", StringComparison.OrdinalIgnoreCase);
        }

        public static bool EsVolumen(string unidad)
        {
            var u = (unidad ?? string.Empty).Trim();
            return string.Equals(u, "m3", StringComparison.OrdinalIgnoreCase)
                || string.Equals(u, "m³", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Partidas por unidad: "und" (metrado de conteo) y "pto" (de eléctricas/instalaciones).</summary>
        public static bool EsConteo(string unidad)
        {
            var u = (unidad ?? string.Empty).Trim();
            return string.Equals(u, "und", StringComparison.OrdinalIgnoreCase)
                || string.Equals(u, "pto", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only "kg" counts as mass; any other weight unit gives false.
        /// </summary>
        public static bool EsMasa(string unidad) => string.Equals((unidad ?? string.Empty).Trim(), "kg", StringComparison.OrdinalIgnoreCase);

        /// <summary>Magnitud que rige el metrado: por la unidad de su partida (un m² puede
        /// medirse por volumen, y entonces rige el volumen). Null si no es física.</summary>
        public static MagnitudTipo? MagnitudDe(string unidad)
        {
            if (EsVolumen(unidad)) return MagnitudTipo.Volumen;
            if (EsArea(unidad)) return MagnitudTipo.Area;
            if (EsLineal(unidad)) return MagnitudTipo.Longitud;
            if (EsConteo(unidad)) return MagnitudTipo.Conteo;
            if (EsMasa(unidad)) return MagnitudTipo.Masa;
            // The unit sets are disjoint, so the order of the checks above does not change the
            // result. MagnitudDe never returns Menor, so millimetres come back as null.
            return null;
        }
    }
}

/*
 * Material of a formwork piece of the drawing tool (DRAW_TIPO): timber is measured in board feet
 * (from its section "b x h" in inches and its length, or from its volume), steel in kilograms.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelmeBex.Helpers.Cuantificacion
{
    public static class MaterialEncofrado
    {
        /// <summary>Pies tablares en un metro cúbico (1 pie tablar = 144 in³).</summary>
        public const double PiesTablaresPorM3 = 423.776;

        /// <summary>Metros por pie.</summary>
        private const double M_POR_PIE = 0.3048;

        public static bool EsMadera(string? tipo) => Contiene(tipo, "MADERA") || Contiene(tipo, "WOOD") || Contiene(tipo, "TIMBER");

        public static bool EsAcero(string? tipo) => Contiene(tipo, "ACERO") || Contiene(tipo, "METAL") || Contiene(tipo, "STEEL");

        /// <summary>
        /// Pies tablares de una pieza de sección "b x h" (pulgadas) y longitud en metros:
        /// b·h·L(pies)/12. Null si la sección no se puede leer o la longitud no es positiva.
        /// </summary>
        public static double? PiesTablares(string? seccion, double longitudM)
        {
            if (string.IsNullOrWhiteSpace(seccion) || longitudM <= 0) return null;
            var m = Regex.Match(seccion!, @"(\d+(?:[.,]\d+)?)\s*[""]?\s*[xX×*]\s*(\d+(?:[.,]\d+)?)");
            if (!m.Success) return null;
            double b = double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            double h = double.Parse(m.Groups[2].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            return b * h * (longitudM / M_POR_PIE) / 12.0;
        }

        /// <summary>Pies tablares de un volumen de madera en m³.</summary>
        public static double PiesTablares(double volumenM3) => volumenM3 * PiesTablaresPorM3;

        /// <summary>Kilos de un volumen de acero en m³.</summary>
        public static double Kilos(double volumenM3) => volumenM3 * OrigenEvvilin.DensidadAceroKgM3;

        private static bool Contiene(string? texto, string clave) =>
            !string.IsNullOrEmpty(texto) && texto!.IndexOf(clave, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

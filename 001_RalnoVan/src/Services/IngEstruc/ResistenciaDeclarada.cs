/*
 * Parses a declared concrete strength from free text and returns it in MPa, rejecting values
 * outside 10–120 MPa; Discrepa then compares that value with another MPa value by relative
 * difference. A match with an explicit unit is tried first and, when found, decides the result
 * even if it is rejected. Only text with no unit match falls back to the f'c form.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Lee la resistencia que el diseñador declara en un texto — 4000 psi, 280 kg/cm²,
    /// 210kgf/cm2, 30 MPa, f'c = 4000 psi, fc=280.
    ///
    /// Si el texto trae unidad se convierte: kg·f/cm²→MPa, MPa, ksi→MPa, psi→MPa; sin unidad,
    /// cualquier valor ≥100 pasa por kg/cm² y uno menor por MPa.
    /// </summary>
    public static class ResistenciaDeclarada
    {
        private static readonly Regex ConUnidad = new Regex(
            @"(?<v>\d+(?:\.\d+)?)\s*(?<u>kgf?\s*/\s*cm\s*(?:2|²|\^2)|mpa|ksi|psi)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex SinUnidad = new Regex(
            @"f\s*'?\s*c\s*[=:]?\s*(?<v>\d+(?:\.\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private const double KgCm2AMPa = 0.0980665;
        private const double PsiAMPa = 0.00689476;

        /// <summary>Resistencia declarada f'c en MPa, o null si el texto no declara ninguna.</summary>
        public static double? FcMPa(string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) return null;
            // A thousands comma before psi is dropped first, so "4,000 psi" is read as 4000 psi.
            // Other commas become decimal points and accent or curly quotes become apostrophes, so
            // "f´c = 27,5" is read as f'c = 27.5.
            string t = Regex.Replace(nombre, @"(?<=\d),(?=\d{3}\s*psi)", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                .Replace(',', '.').Replace('´', '\'').Replace('’', '\'').Replace('`', '\'');

            Match m = ConUnidad.Match(t);
            if (m.Success && Numero(m.Groups["v"].Value) is double v)
            {
                string u = m.Groups["u"].Value.ToLowerInvariant();
                // For example, 280 kg/cm² gives 280 × 0.0980665 ≈ 27.46 MPa, and 4 ksi gives 4000
                // × 0.00689476 ≈ 27.58 MPa.
                double mpa = u.StartsWith("kg") ? v * KgCm2AMPa
                           : u == "mpa"         ? v
                           : u == "ksi"         ? v * 1000 * PsiAMPa
                                                : v * PsiAMPa;                 // psi
                return Razonable(mpa);
            }

            m = SinUnidad.Match(t);
            if (m.Success && Numero(m.Groups["v"].Value) is double x)
                return Razonable(x >= 100 ? x * KgCm2AMPa : x);                // ≥100 viene en kg/cm²
            return null;
        }

        /// <summary>
        /// The difference is taken relative to the declared value: 28 declared against 30 gives
        /// 2/28 ≈ 0.071 &gt; 0.05, so the result is true. A declared value of zero or less always
        /// returns false.
        /// </summary>
        public static bool Discrepa(double declaradoMPa, double recursoMPa, double tolerancia = 0.05) =>
            declaradoMPa > 0 && Math.Abs(recursoMPa - declaradoMPa) / declaradoMPa > tolerancia;

        private static double? Numero(string texto) =>
            double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out double valor) ? valor : (double?)null;

        private static double? Razonable(double mpa) => mpa >= 10 && mpa <= 120 ? mpa : (double?)null;
    }
}

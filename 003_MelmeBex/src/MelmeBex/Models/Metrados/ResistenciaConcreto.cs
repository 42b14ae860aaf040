/*
 * Reads a concrete compressive strength from free text and returns it in kgf/cm². Interpretar
 * tries a fixed sequence of regular expressions, each tied to one unit or notation, and the first
 * match decides both the number and its conversion. InterpretarValor adds a bare-number fallback,
 * and DesdeNumero guesses the unit of a unitless number from its magnitude. Leer turns every
 * captured digit string into a double.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Resistencia a la compresión del concreto (f'c) — T49.
    ///
    /// Los nombres de material la expresan con múltiples notaciones y
    /// unidades: "C25/30", "F'C=250 KGF/CM2 GUNITADO", "21 MPa",
    /// "28 N/mm²", "4,000 psi", "3 ksi" o "25 KN/m2". En vez de capturar cada
    /// presentación se lee el número que la acompaña y se identifica la
    /// unidad; la clase europea «C25/30» se lee como probeta cilíndrica de
    /// 25 MPa sobre cubo de 30 MPa.
    ///
    /// Todo termina expresado en kgf/cm²:
    ///   1 MPa = 10,19716 kgf/cm²   ·   1 psi ≈ 1/14,22334 kgf/cm²
    /// </summary>
    public static class ResistenciaConcreto
    {
        public const double KgfCm2PorMPa = 10.19716;
        public const double PsiPorKgfCm2 = 14.22334;

        private const RegexOptions Opciones =
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private const string Numero = @"(\d+(?:[.,]\d+)?)";

        // Ordenados de lo más explícito a lo más frágil: la clase europea se
        // interpreta primero y la notación f'c, última. Si el texto no encaja
        // en ninguno, se devuelve null.
        private static readonly Regex ClaseEuro =
            new Regex(@"\bC\s?(\d{2,3})\s*/\s*\d{2,3}\b", Opciones);

        private static readonly Regex ClaseEhe =
            new Regex(@"\bH[AMP]-\s?(\d{2,3})\b", Opciones);

        private static readonly Regex Ksi =
            new Regex(@"(\d+(?:[.,]\d+)?)\s*ksi\b", Opciones);

        /// <summary>
        /// Captures the two parts of a thousands separator: "4,000 psi" gives "4" and "000". It
        /// runs before Psi, which would otherwise find "000 psi" and read zero, while Leer alone
        /// would read "4,000" as 4.
        /// </summary>
        private static readonly Regex PsiConMiles =
            new Regex(@"(\d{1,2})[.,](\d{3})\s*psi\b", Opciones);

        private static readonly Regex Psi =
            new Regex(@"(\d{3,5})\s*psi\b", Opciones);

        // La presión de compresión se publica a veces como KPa
        private static readonly Regex KPa =
            new Regex(@"(\d+(?:[.,]\d+)?)\s*(?:kpa|kn/m2|kn/m²)", Opciones);

        private static readonly Regex MPa =
            new Regex(@"(\d+(?:[.,]\d+)?)\s*(?:mpa|n/mm2|n/mm²)", Opciones);

        private static readonly Regex Kgf =
            new Regex(@"(\d+(?:[.,]\d+)?)\s*kg(?:f)?\s*/\s*cm", Opciones);

        // Notación clásica f'c / F'C / fc, con o sin unidad; el sufijo
        // ("f'c 250 FL") también se tolera.
        private static readonly Regex Fc =
            new Regex(@"f\s?['’´]?\s?c[a-z]?\s*[=:]?\s*(\d+(?:[.,]\d+)?)", Opciones);

        // Cifra suelta, solo para InterpretarValor
        private static readonly Regex Suelto =
            new Regex(@"(\d+(?:[.,]\d+)?)", Opciones);

        /// <summary>
        /// Interpreta la resistencia siempre que figure la unidad con la que
        /// viene expresada o la notación f'c. Devuelve <c>null</c> si no la
        /// contiene: ante la duda, es mejor pedir el dato al especialista que
        /// suplantarlo por uno inventado.
        /// </summary>
        public static double? Interpretar(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            string s = texto;

            Match m; // si el patrón encaja, la cifra se interpreta a su manera

            // Only the first class number is kept: "C25/30" gives 25 × 10.19716 ≈ 254.9. The
            // leading C is required, so a prism size such as "15/30" is not taken.
            m = ClaseEuro.Match(s);   // «C25/30» → 25 MPa
            if (m.Success) return Leer(m.Groups[1].Value) * KgfCm2PorMPa;

            m = ClaseEhe.Match(s);    // «HA-20» → 20 MPa
            if (m.Success) return Leer(m.Groups[1].Value) * KgfCm2PorMPa;

            // Ksi is multiplied by 1000 to get psi before dividing: "3 ksi" gives 3000 / 14.22334
            // ≈ 210.9.
            m = Ksi.Match(s);         // «3 ksi» → 3000 psi
            if (m.Success) return Leer(m.Groups[1].Value) * 1000d / PsiPorKgfCm2;

            m = PsiConMiles.Match(s); // «4,000 psi»
            if (m.Success) return Leer(m.Groups[1].Value + m.Groups[2].Value) / PsiPorKgfCm2;

            m = Psi.Match(s);         // «4000 psi»
            if (m.Success) return Leer(m.Groups[1].Value) / PsiPorKgfCm2;

            m = KPa.Match(s);         // «25 KPa» → 25 KN/m2
            // Divides by 1000 to reach MPa before converting: "25 KN/m2" gives 0.025 × 10.19716 ≈
            // 0.255.
            if (m.Success) return Leer(m.Groups[1].Value) / 1000d * KgfCm2PorMPa;

            m = MPa.Match(s);         // «21 MPa» → 21 N/mm2
            if (m.Success) return Leer(m.Groups[1].Value) * KgfCm2PorMPa;

            // Checked before Fc, so "F'C=400 kgf/cm2" takes 400 as written, with no magnitude
            // guess.
            m = Kgf.Match(s);         // ya está en la unidad de destino
            if (m.Success) return Leer(m.Groups[1].Value);

            m = Fc.Match(s);          // notación explícita f'c / F'C / fc
            // The number goes through DesdeNumero, so "f'c 280" stays 280 and "fck 25" (one letter
            // after c is allowed) becomes about 254.9. "F'C 280 KGF 15/30" yields 280 because no
            // earlier pattern matches it.
            if (m.Success) return DesdeNumero(Leer(m.Groups[1].Value));

            // Sin unidad ni notación reconocible no se adivina la cifra.
            return null;
        }

        /// <summary>
        /// Como Interpretar, pero si no reconoce ninguna notación toma la
        /// primera cifra del texto (p. ej. "25") y decide su unidad por el
        /// orden de magnitud.
        /// </summary>
        public static double? InterpretarValor(string texto)
        {
            double? f = Interpretar(texto);
            if (f.HasValue) return f;
            if (string.IsNullOrWhiteSpace(texto)) return null;

            // Takes the first number anywhere in the text; "25" alone becomes about 254.9.
            Match m = Suelto.Match(texto);
            return m.Success ? DesdeNumero(Leer(m.Groups[1].Value)) : null;
        }

        /// <summary>
        /// Un número sin unidad: puede ser un f'c en kgf/cm², en MPa o en psi.
        /// Se decide por orden de magnitud, que es como lo escribe quien no va a
        /// poner la unidad: los 21 MPa (21), los 280 kgf/cm² (280) y los
        /// 4000 psi (4000) quedan al descubierto enseguida.
        /// </summary>
        public static double? DesdeNumero(double valor)
        {
            // Rejects zero, negatives, NaN and infinity. Values of 1000 and above are psi (4000 ≈
            // 281.2, and exactly 1000 ≈ 70.3). Values from 100 to below 1000 are kgf/cm², and
            // values below 100 are MPa (21 ≈ 214.1).
            if (!(valor > 0) || double.IsNaN(valor) || double.IsInfinity(valor))
                return null;

            if (valor >= 1000) return valor / PsiPorKgfCm2;      // psi
            if (valor >= 100) return valor;                      // kgf/cm²
            return valor * KgfCm2PorMPa;                          // MPa
        }

        /// <summary>
        /// Commas become dots so "3,5" reads as 3.5. A captured "0" reads as 0; the unit patterns
        /// return that 0 as is, while paths through DesdeNumero turn it into null.
        /// </summary>
        private static double Leer(string numero) =>
            double.TryParse(numero.Replace(',', '.'), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double r) ? r : 0;
    }
}

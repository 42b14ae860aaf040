/*
 * Computes the lateral pressure of fresh concrete on formwork from metric pour conditions.
 * Calcular converts density, pour rate, temperature and height to pcf, ft/h, °F and ft, derives
 * the Cw and Cc coefficients, and passes everything to PsfDesde. PsfDesde picks the column or wall
 * formula and clamps the result. The psf value and the liquid-head bound come back as kPa in a
 * ResultadoPresion, together with both coefficients, the formula text and a label for the limit
 * that governed. All members are static and share no state.
 */
using System;

namespace MelmeBex.Models.Encofra.Diseno
{
    // ═══════════════════════════════════════════════════════════════════════
    // Presión lateral del concreto fresco sobre el encofrado (ACI 347).
    //
    // El núcleo (PsfDesde) trabaja en unidades de código:
    //   presión     → psf
    //   temperatura → °F
    //   altura      → ft
    //   velocidad   → ft/h
    // Calcular() convierte las condiciones métricas del proyecto a esas
    // unidades y devuelve el resultado en kPa.
    // ═══════════════════════════════════════════════════════════════════════
    public sealed class ResultadoPresion
    {
        /// <summary>Presión de diseño en kPa.</summary>
        public double PresionKPa { get; set; }

        /// <summary>Carga líquida equivalente ρ·g·h en kPa: cota superior de la presión plástica.</summary>
        public double PresionHidrostaticaKPa { get; set; }

        /// <summary>Coeficiente de peso unitario del concreto.</summary>
        public double Cw { get; set; }

        /// <summary>Coeficiente de retardo/química del concreto.</summary>
        public double Cc { get; set; }

        /// <summary>Valor que gobierna: la fórmula y/o las cotas inferior (psf mínimo) y superior (carga líquida).</summary>
        public string Gobierna { get; set; } = "";

        /// <summary>Fórmula aplicada, ya evaluada con los valores de entrada.</summary>
        public string FormulaAplicada { get; set; } = "";

        /// <summary>Presión en tf/m² (1 tf/m² = 9.80665 kPa).</summary>
        public double PresionTfM2 => PresionKPa / 9.80665;
    }

    public static class PresionConcreto
    {
        #region CONFIGURATION

        /// <summary>
        /// These factors are applied in Calcular, and KPaPorPsf only at the very end, so every
        /// comparison against the 600, 2000 and 3000 psf limits happens in psf.
        /// </summary>
        private const double PcfPorKgM3 = 0.062427962033560894;   // kg/m³ → lb/ft³
        private const double FthPorMh = 3.2808399;                 // m/h → ft/h
        private const double KPaPorPsf = 0.047880259;              // psf → kPa

        private static double CtoF(double c) => c * 9d / 5d + 32d;

        #endregion

        #region COEFICIENTES BASE EN EL FLUIDO

        /// <summary>
        /// Cw — coeficiente por peso unitario del concreto. Entre 140 y 150 lb/ft³
        /// vale 1; debajo de 140 se reduce (mín. 0.8); sobre 150 se multiplica
        /// proporcionalmente.
        /// </summary>
        public static double CoefDensidad(double wPcf)
        {
            // Below 140 pcf the factor is half of (1 + w/145), floored at 0.8. At 120 pcf it gives
            // 0.5·1.828 ≈ 0.914, and below about 87 pcf the floor takes over.
            if (wPcf < 140d) return Math.Max(0.8, 0.5 * (1d + wPcf / 145d));
            if (wPcf <= 150d) return 1d;
            // Above 150 pcf the factor grows linearly. For example, 160 pcf gives about 1.10,
            // which raises both the formula value and the 600·Cw floor.
            return wPcf / 145d;
        }

        /// <summary>
        /// Cc — coeficiente por química del concreto (cemento y retardantes).
        /// </summary>
        public static double CoefQuimica(QuimicaConcreto q) => q switch
        {
            QuimicaConcreto.TipoIaIIISinRetardante => 1.0,
            QuimicaConcreto.ConRetardanteOMezclaLigera => 1.2,
            QuimicaConcreto.MezclaPesadaOConRetardante => 1.4,
            _ => 1.0
        };

        #endregion

        #region CÁLCULO DE LA PRESIÓN

        /// <summary>Calcula a partir de las condiciones en unidades métricas del proyecto.</summary>
        public static ResultadoPresion Calcular(CondicionesVaciado c)
        {
            // Validar runs before any field is read or converted.
            c.Validar();

            // The default 2400 kg/m³ becomes about 149.8 pcf, inside the 140–150 band, so Cw is 1.
            double wPcf = c.DensidadKgM3 * PcfPorKgM3;   // densidad → lb/ft³
            double rFth = c.VelocidadVaciadoMH * FthPorMh;   // velocidad → ft/h
            double tF = CtoF(c.TemperaturaC);              // °C → °F
            // Height enters through the liquid-head value ρ·g·h and, for walls, through the
            // choice of rate formula.
            double hFt = c.AlturaVaciadoM / 0.3048;          // m → ft

            double cw = CoefDensidad(wPcf);
            double cc = CoefQuimica(c.Quimica);

            // With 2 m/h (6.56 ft/h), 20 °C (68 °F), Cw = Cc = 1 and a wall, the R≤7 branch gives
            // 150 + 9000·6.56/68 ≈ 1018 psf, about 48.8 kPa.
            var (psf, formula, gobierna) = PsfDesde(c.Forma, rFth, tF, wPcf, hFt, cw, cc);

            // This is the same product PsfDesde uses as its cap, so the reported bound matches the
            // one applied. For a 3 m pour at 149.8 pcf it is about 1475 psf.
            double hidro = wPcf * hFt;   // ρ·g·h en psf — cota superior de la presión plástica

            return new ResultadoPresion
            {
                PresionKPa = psf * KPaPorPsf,
                PresionHidrostaticaKPa = hidro * KPaPorPsf,
                Cw = cw,
                Cc = cc,
                Gobierna = gobierna,
                FormulaAplicada = formula,
            };
        }

        /// <summary>
        /// Núcleo en unidades de código (psf, °F, ft, ft/h, pcf), con la escalera
        /// muro/columna y el tope.
        /// </summary>
        public static (double psf, string formula, string gobierna) PsfDesde(
            TipoFormaVaciado forma, double rFth, double tF, double wPcf, double hFt, double cw, double cc)
        {
            double hidro = wPcf * hFt;
            // The floor scales with Cw and is applied before the liquid-head cap, which it never
            // exceeds. A 1 m pour at 149.8 pcf has a liquid head of about 492 psf, so the method
            // returns that value.
            double minimo = 600.0 * cw;
            double presion;
            string formula;

            // Columns use the rate-over-temperature formula at every pour rate; only walls switch
            // formula by rate and height.
            if (forma == TipoFormaVaciado.Columna)
            {
                presion = cw * cc * (150 + 9000 * rFth / tF);
                formula = FormattableString.Invariant(
                    $"p = Cw·Cc·(150 + 9000·R/T) = {cw:0.##}·{cc:0.##}·(150 + 9000·{rFth:0.##}/{tF:0.#})");
            }
            else
            {
                if (rFth <= 7.0 && hFt <= 14.0)
                {
                    presion = cw * cc * (150 + 9000 * rFth / tF);
                    formula = FormattableString.Invariant(
                        $"p = Cw·Cc·(150 + 9000·R/T) [muro, R≤7] = {cw:0.##}·{cc:0.##}·(150 + 9000·{rFth:0.##}/{tF:0.#})");
                }
                else if (rFth <= 15.0)
                {
                    // Unlike the other branches, this formula text is not filled in with the input
                    // values.
                    presion = cw * cc * (150 + 43400 / tF + 2800 * rFth / tF);
                    formula = "p = Cw·Cc·(150 + 43400/T + 2800·R/T) [muro, 7<R≤15]";
                }
                else
                {
                    presion = hidro;   // R>15 ft/h ⇒ carga líquida plena
                    formula = "p = ρ·g·h (carga líquida, R>15 ft/h)";
                }
            }

            // The caps run in the order code maximum, minimum, liquid head. Each cap that fires
            // overwrites gobierna, so the label names the last limit applied.
            double maximo = forma == TipoFormaVaciado.Columna ? 3000.0 : 2000.0;  // tope del código
            double psf = presion;
            string gobierna = "fórmula";
            if (psf > maximo) { psf = maximo; gobierna = FormattableString.Invariant($"tope código ({maximo:0} psf)"); }
            if (psf < minimo) { psf = minimo; gobierna = "mínimo 600·Cw"; }
            if (psf > hidro) { psf = hidro; gobierna = "carga líquida ρgh"; }

            return (psf, formula, gobierna);
        }

        #endregion
    }
}

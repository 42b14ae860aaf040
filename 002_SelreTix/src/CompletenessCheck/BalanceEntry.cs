/*
 * Holds one space's air balance: supply flow compared with the sum of return and extraction flows.
 * It derives the difference in L/s and in percent and a capped deviation. It also formats each
 * figure for display in the current culture, using a placeholder where a value is missing.
 * Veredicto is assigned from outside, and VeredictoTexto only turns it into localized text.
 */
using System;
using System.Globalization;
using App.Text;
using Autodesk.Revit.DB;
using SelreTix.Localization;

namespace CompletenessCheck
{
    public sealed class BalanceEntry
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Nombre { get; set; } = StringTable.GetString56();
        public string Nivel { get; set; } = StringTable.GetString56();
        public double ImpulsionLs { get; set; }
        public double RetornoLs { get; set; }
        public double ExtraccionLs { get; set; }
        public int Difusores { get; set; }
        public double ToleranciaPct { get; set; } = 10.0;
        /// <summary>
        /// Everything that leaves the space: return plus extraction.
        /// </summary>
        public double SalidaLs
        {
            get => RetornoLs + ExtraccionLs;
        }
        /// <summary>
        /// Positive when supply exceeds what leaves the space, negative otherwise.
        /// </summary>
        public double DiferenciaLs
        {
            get => ImpulsionLs - SalidaLs;
        }
        public double DiferenciaPct
        {
            // Measured against the larger of supply and outflow. Example: supply 100, return 80
            // and extraction 10 give outflow 90, a difference of 10 and 10%. With both flows zero,
            // the result is 0 instead of a division by zero.
            get
            {
                double referencia = Math.Max(ImpulsionLs, SalidaLs);
                if (!(referencia > 0.0))
                {
                    return 0.0;
                }
                return DiferenciaLs / referencia * 100.0;
            }
        }
        public AirVerdict Veredicto { get; set; }
        public string ImpulsionTexto
        {
            get => FormatFlow(ImpulsionLs);
        }
        public string RetornoTexto
        {
            get => FormatFlow(RetornoLs);
        }
        public string ExtraccionTexto
        {
            get => FormatFlow(ExtraccionLs);
        }
        public string DifusoresTexto
        {
            get => Difusores.ToString(CultureInfo.CurrentCulture);
        }
        public string DiferenciaTexto
        {
            get
            {
                // With no supply and no outflow, no difference is shown; a placeholder text
                // appears instead.
                if (ImpulsionLs <= 0.0 && SalidaLs <= 0.0)
                {
                    return StringTable.GetString268();
                }
                // A prefix string is picked by sign: one for zero or positive differences, another
                // for negative ones.
                string signo = ((DiferenciaLs >= 0.0) ? StringTable.GetString284() : StringTable.GetString56());
                return signo + DiferenciaLs.ToString(StringTable.GetString285(), CultureInfo.CurrentCulture);
            }
        }
        public string PorcentajeTexto
        {
            get
            {
                // Same placeholder rule as DiferenciaTexto, applied to the percentage.
                if (ImpulsionLs <= 0.0 && SalidaLs <= 0.0)
                {
                    return StringTable.GetString268();
                }
                string signo = ((DiferenciaPct >= 0.0) ? StringTable.GetString284() : StringTable.GetString56());
                return signo + DiferenciaPct.ToString(StringTable.GetString271(), CultureInfo.CurrentCulture) + StringTable.GetString286();
            }
        }
        /// <summary>
        /// Zero or negative flows display the placeholder instead of a number.
        /// </summary>
        private static string FormatFlow(double caudal) => (caudal <= 0.0) ? StringTable.GetString268() : caudal.ToString(StringTable.GetString285(), CultureInfo.CurrentCulture);
        public double Desvio
        {
            // Fraction from 0 to 1: the absolute percentage divided by 100, capped at 1. Example:
            // −25% gives 0.25.
            get => Math.Min(1.0, Math.Abs(DiferenciaPct) / 100.0);
        }
        public string VeredictoTexto
        {
            get
            {
                // Each verdict maps to its own localized string. Any other value falls back to the
                // default text.
                switch (Veredicto)
                {
                    case AirVerdict.Equilibrado:
                        return Lang.Get(StringTable.GetString287());
                    case AirVerdict.EnPresion:
                        return Lang.Get(StringTable.GetString288());
                    case AirVerdict.EnDepresion:
                        return Lang.Get(StringTable.GetString289());
                    default:
                        return Lang.Get(StringTable.GetString290());
                }
            }
        }
    }
}

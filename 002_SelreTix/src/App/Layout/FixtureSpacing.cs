/*
 * FixtureSpacing holds one fixture's measured layout: spacing along X and Y, distance to its
 * nearest neighbor, covered area and allowed area, all in meters and square meters, together with
 * a verdict. The text properties format these values in the current culture for display. A value
 * of zero or less stands for nothing measured and is shown with a fixed placeholder text.
 * Ocupacion gives how full the allowed area is, capped, and VeredictoTexto localizes the verdict.
 */
using App.Text;
using Autodesk.Revit.DB;
using SelreTix.Localization;

namespace App.Layout {

    /// <summary>Propuesta de escuadra de una aparato.</summary>
    public sealed class FixtureSpacing {

        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Nombre { get; set; } = StringTable.GetString56();
        public string Nivel { get; set; } = StringTable.GetString56();
        public double SpacingXM { get; set; }
        public double SpacingYM { get; set; }
        public double VecinoMasCercanoM { get; set; }
        public double AreaM2 { get; set; }
        public double AreaMaxM2 { get; set; }
        public FixtureVerdict Veredicto { get; set; }

        /// <summary>
        /// Zero means no neighbor was found along that axis, because the measurement writes 0 in
        /// that case.
        /// </summary>
        public string SxTexto => SpacingXM <= 0 ? StringTable.GetString268() : SpacingXM.ToString(StringTable.GetString267(), System.Globalization.CultureInfo.CurrentCulture);
        public string SyTexto => SpacingYM <= 0 ? StringTable.GetString268() : SpacingYM.ToString(StringTable.GetString267(), System.Globalization.CultureInfo.CurrentCulture);
        public string AreaTexto => AreaM2 <= 0 ? StringTable.GetString268() : AreaM2.ToString(StringTable.GetString271(), System.Globalization.CultureInfo.CurrentCulture);
        /// <summary>
        /// Unlike the other texts, the maximum is always formatted, even when it is zero.
        /// </summary>
        public string MaxTexto => AreaMaxM2.ToString(StringTable.GetString271(), System.Globalization.CultureInfo.CurrentCulture);
        public string CercanoTexto => VecinoMasCercanoM <= 0 ? StringTable.GetString268() : VecinoMasCercanoM.ToString(StringTable.GetString267(), System.Globalization.CultureInfo.CurrentCulture);
        /// <summary>
        /// For example, 10 m² against 12 m² gives 0.83, while 20 against 12 would give 1.67 and is
        /// capped at 1.35. A maximum of zero returns 0 rather than dividing by zero.
        /// </summary>
        public double Ocupacion => AreaMaxM2 <= 0 ? 0 : System.Math.Min(1.35, AreaM2 / AreaMaxM2);

        public string VeredictoTexto {
            get {
                switch (Veredicto) {
                    case FixtureVerdict.Correcto: return Lang.Get(StringTable.CachedString691());
                    case FixtureVerdict.AreaExcedida: return Lang.Get(StringTable.CachedString692());
                    case FixtureVerdict.SeparacionExcesiva: return Lang.Get(StringTable.CachedString693());
                    case FixtureVerdict.DemasiadoJuntos: return Lang.Get(StringTable.CachedString694());
                    // The default branch is reached for SinVecinos and for any other verdict.
                    default: return Lang.Get(StringTable.CachedString695());
                }
            }
        }
    }
}

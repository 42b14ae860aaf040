/*
 * Converts between metres and feet with one fixed factor, so ToMeters(ToFeet(x)) returns x up to
 * rounding.
 */
namespace App.BrickEdges
{
    /// <summary>Conversion entre metros y pies (unidad interna de Revit).</summary>
    internal static class UnitConversion2
    {
        /// <summary>
        /// Equal to 1 / 0.3048, since one foot is exactly 0.3048 m.
        /// </summary>
        internal const double PiesPorMetro = 3.280839895013123;

        internal static double ToFeet(double metros) => metros * PiesPorMetro;

        internal static double ToMeters(double pies) => pies / PiesPorMetro;
    }
}

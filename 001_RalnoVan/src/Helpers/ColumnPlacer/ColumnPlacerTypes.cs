/*
 * Value sets and fixed numbers for the column placer, with no logic of their own.
 */
using RalnoVan.Services.IngEstruc;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers.ColumnPlacer
{
    public enum EstadoColumna
    {
        Marcada,
        Colocada,
        Fallida,
        Existente,
        Modificada,
    }

    public enum FormaColumna
    {
        Rectangular,
        Circular,
        Irregular,
        Parametrica,
    }

    public enum ResizeAnchor
    {
        Center,
        KeepMin,
        KeepMax,
    }

    public enum AnchorZone
    {

        Interior,

        Edge,

        Corner,
    }

    public static class ColumnPlacerConstants
    {
        public const double TolFt = 1e-7;
        /// <summary>
        /// Both tolerances are in feet, and ContainmentTolFt is a thousand times TolFt.
        /// </summary>
        public const double ContainmentTolFt = 0.0001;
        /// <summary>
        /// The default cover is zero and given in centimetres, unlike the millimetre covers in
        /// RebarConstants.
        /// </summary>
        public const double DefaultCoverCm = 0.0;
        /// <summary>
        /// These two values are plain fractions, not lengths.
        /// </summary>
        public const double CornerZoneFraction = 0.33;
        public const double EdgeZoneFraction = 0.20;
    }
}

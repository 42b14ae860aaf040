/*
 * Holds unit conversion factors for beam rebar work, with no Revit dependency.
 */
namespace Evvilin.Structural.Models.Viga
{
    /// <summary>
    /// Structural constants for beam rebar calculation.
    /// Pure managed code - no Revit API dependencies.
    /// </summary>
    public static class Constants
    {
        public const double METERS_TO_FEET = 3.28084;
        /// <summary>
        /// Equals METERS_TO_FEET divided by 100, so 30 cm times this gives about 0.984 ft.
        /// </summary>
        public const double CM_TO_FEET = 0.0328084;
        public const double FEET_TO_METERS = 0.3048;
    }
}

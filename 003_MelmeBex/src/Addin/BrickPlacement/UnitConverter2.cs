/*
 * Pure multiplication helpers that convert lengths and areas between metric or inch units and the
 * decimal feet Revit uses internally.
 */
namespace Addin.BrickPlacement
{
    /// <summary>
    /// Conversor de unidades: métrico ↔ imperial
    /// Revit trabaja internamente en pies decimales
    /// </summary>
    public static class UnitConverter2
    {
        /// <summary>
        /// This is 1 / 0.3048, so MetersToFeet(1) gives about 3.2808 ft and FeetToMeters on that
        /// result returns about 1 m.
        /// </summary>
        private const double METERS_TO_FEET = 3.280839895013123;
        /// <summary>
        /// The international foot is exactly 0.3048 m, which makes FeetToMeters exact up to
        /// floating-point rounding.
        /// </summary>
        private const double FEET_TO_METERS = 0.3048;
        /// <summary>
        /// Dividing at compile time keeps full precision: InchesToFeet(6) gives exactly 0.5 ft.
        /// </summary>
        private const double INCHES_TO_FEET = 1.0 / 12.0;  // ~0.08333
        private const double FEET_TO_INCHES = 12.0;
        
        /// <summary>
        /// Convierte metros a pies (Revit interno)
        /// </summary>
        public static double MetersToFeet(double meters) => meters * METERS_TO_FEET;
        
        /// <summary>
        /// Convierte pies (Revit interno) a metros
        /// </summary>
        public static double FeetToMeters(double feet) => feet * FEET_TO_METERS;
        
        /// <summary>
        /// Convierte pulgadas a pies (Revit interno)
        /// </summary>
        public static double InchesToFeet(double inches) => inches * INCHES_TO_FEET;
        
        /// <summary>
        /// Convierte pies (Revit interno) a pulgadas
        /// </summary>
        public static double FeetToInches(double feet) => feet * FEET_TO_INCHES;
        
        /// <summary>
        /// Convierte m² a ft²
        /// </summary>
        public static double SquareMetersToSquareFeet(double m2) => m2 * 10.76391041670972;
        
        /// <summary>
        /// Convierte ft² a m²
        /// </summary>
        public static double SquareFeetToSquareMeters(double ft2) => ft2 * 0.09290304;
    }
}

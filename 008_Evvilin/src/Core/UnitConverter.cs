/*
 * Provides fixed-factor length conversions: 3.28084 feet per meter, exactly 0.3048 meters per
 * foot, 0.0328084 feet per centimeter and 0.001 meters per millimeter. A meters-to-feet-to-meters
 * round trip is only approximate.
 */
namespace Core
{
    /// <summary>
    /// Conversiones bidireccionales entre sistemas de unidades.
    /// </summary>
    public static class UnitConverter
    {
        // --- LONGITUD ---
        public static double MetersToFeet(double meters) => meters * 3.28084;
        public static double FeetToMeters(double feet) => feet * 0.3048;

        public static double CentimetersToFeet(double centimeters) => centimeters * 0.0328084;
        public static double MillimetersToMeters(double mm) => mm * 0.001;
    }
}

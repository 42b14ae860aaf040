/*
 * Holds foot-based conversion factors for metres, millimetres and inches, and converts metres in
 * both directions; for example, 10 feet gives 3.048 metres.
 */
namespace App.BrickEdges
{
    internal static class UnitConversion
    {
        public const double MetersPerFoot = 0.3048;
        public const double MillimetersPerFoot = 304.8;
        public const double PIES_POR_METRO = 3.280839895013123;
        public const double PIES_POR_MM = 0.0032808398950131233;
        public const double M_POR_PULGADA = 0.0254;
        public const double MM_POR_PULGADA = 25.4;
        public static double FeetToMeters(double a)
        {
            return a * MetersPerFoot;
        }
        public static double MetersToFeet(double a)
        {
            // Multiplies by the reciprocal of 0.3048, so 1 metre gives about 3.2808 feet.
            return a * PIES_POR_METRO;
        }
    }
}

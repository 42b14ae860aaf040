/*
 * Converts feet, square feet and cubic feet to meters, square meters and cubic meters using 0.3048
 * and its square and cube.
 */
namespace MelmeBex.Helpers.Cuantificacion
{
    public static class UnitConverter
    {
        public static double FeetToMeters(double feet) => feet * 0.3048;
        public static double SqFeetToSqMeters(double sqft) => sqft * 0.09290304;
        public static double CubFeetToCubMeters(double cuft) => cuft * 0.028316846592;
    }
}

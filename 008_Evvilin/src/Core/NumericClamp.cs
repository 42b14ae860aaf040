/*
 * Clamps a value into the inclusive range min..max for int, long, float and double; for example,
 * ClampInt(12, 0, 10) gives 10 and ClampInt(-3, 0, 10) gives 0.
 */
namespace Core
{
    internal static class NumericClamp
    {
        public static int ClampInt(int value, int min, int max)
        {
            return (value < min) ? min : ((value > max) ? max : value);
        }

        public static long ClampLong(long value, long min, long max)
        {
            return (value < min) ? min : ((value > max) ? max : value);
        }

        public static float ClampFloat(float value, float min, float max)
        {
            // A NaN value fails both comparisons and is returned unchanged.
            return (value < min) ? min : ((value > max) ? max : value);
        }

        public static double ClampDouble(double value, double min, double max)
        {
            return (value < min) ? min : ((value > max) ? max : value);
        }
    }
}

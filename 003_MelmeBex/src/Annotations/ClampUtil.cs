/*
 * Limits value to the range min to max: Clamp(15, 0, 10) gives 10 and Clamp(-3, 0, 10) gives 0.
 */
namespace Annotations
{
    internal static class ClampUtil
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }
}

/*
 * Limits a to the range b to c: Clamp(15, 0, 10) gives 10 and Clamp(-3, 0, 10) gives 0.
 */
namespace Annotations
{
    internal static class ClampUtil
    {
        public static int Clamp(int a, int b, int c) => a < b ? b : a > c ? c : a;
        public static long Clamp(long a, long b, long c) => a < b ? b : a > c ? c : a;
        public static float Clamp(float a, float b, float c) => a < b ? b : a > c ? c : a;
        public static double Clamp(double a, double b, double c) => a < b ? b : a > c ? c : a;
    }
}

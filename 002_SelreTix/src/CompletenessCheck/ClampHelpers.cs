/*
 * Clamps a value into the range cMin to cMax for int, long, float and double. For example,
 * ClampInt(12, 0, 10) gives 10 and ClampInt(-3, 0, 10) gives 0.
 */
namespace CompletenessCheck
{
    static class ClampHelpers
    {
        public static int ClampInt(int c, int cMin, int cMax) => c < cMin ? cMin : c > cMax ? cMax : c;

        public static long ClampLong(long c, long cMin, long cMax) => c < cMin ? cMin : c > cMax ? cMax : c;

        public static float ClampFloat(float c, float cMin, float cMax) => c < cMin ? cMin : c > cMax ? cMax : c;

        public static double ClampDouble(double c, double cMin, double cMax) => c < cMin ? cMin : c > cMax ? cMax : c;
    }
}

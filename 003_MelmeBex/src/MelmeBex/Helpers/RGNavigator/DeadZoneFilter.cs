/*
 * Pure math helpers that the poller applies to each raw sample: radial and single-axis dead zones
 * that rescale the remaining travel to 0–1, and exponential smoothing between ticks.
 */
using System;

namespace MelmeBex.Helpers.RGNavigator
{
public static class DeadZoneFilter {
        public static (float x, float y) ApplyRadial(float x, float y, float dz) {
            if (dz <= 0f) { return (Clamp(x), Clamp(y)); }

            double magnitude = Math.Sqrt(x * x + y * y);
            if (magnitude < dz) { return (0f, 0f); }

            // Rescales so the dead-zone edge maps to 0 and full deflection to 1, keeping
            // direction: dz 0.12 and x 0.56 give 0.5.
            double scaled = (magnitude - dz) / (1.0 - dz);
            if (scaled > 1.0) { scaled = 1.0; }

            double factor = scaled / magnitude;
            return ((float)(x * factor), (float)(y * factor));
        }

        public static float ApplyScalar(float v, float dz) {
            if (v < dz) { return 0f; }

            if (v > 1f) { return 1f; }

            float scaled = (v - dz) / (1f - dz);
            return (!(scaled > 1f)) ? scaled : 1f;
        }

        public static float Smooth(float prev, float value, float alpha) {
            if (alpha <= 0f) { return prev; }

            if (alpha >= 1f) { return value; }

            return prev * (1f - alpha) + value * alpha;
        }

        private static float Clamp(float v) { return (v < -1f) ? -1f : ((v > 1f) ? 1f : v); }
    }
}

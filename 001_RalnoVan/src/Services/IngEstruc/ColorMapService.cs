/*
 * Maps a value within a range to a colour for result scales, first normalizing it to t in 0..1 and
 * then passing t to one of three palette functions.
 */
using System;
using System.Windows.Media;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Mapeador valor→color.
    /// Paletas: Jet, CoolWarm, Grayscale.
    /// </summary>
    public static class ColorMapService
    {
        public static Color GetColor(double value, double min, double max, ColorMap map)
        {
            // A range narrower than 1e-12 places every value at the middle colour.
            double t = (max - min) > 1e-12 ? (value - min) / (max - min) : 0.5;
            // Values outside min..max take the end colours.
            t = Math.Max(0.0, Math.Min(1.0, t));
            switch (map)
            {
                case ColorMap.CoolWarm: return CoolWarm(t);
                case ColorMap.Grayscale: return Gray(t);
                // Any palette other than CoolWarm or Grayscale is drawn as Jet.
                default: return Jet(t);
            }
        }

        private static Color Jet(double t)
        {
            // Three overlapping ramps centred at t = 0.75, 0.5 and 0.25; t = 0.5 gives (127, 255,
            // 127).
            double r = Math.Min(Math.Max(1.5 - Math.Abs(4.0 * t - 3.0), 0.0), 1.0);
            double g = Math.Min(Math.Max(1.5 - Math.Abs(4.0 * t - 2.0), 0.0), 1.0);
            double b = Math.Min(Math.Max(1.5 - Math.Abs(4.0 * t - 1.0), 0.0), 1.0);
            return Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
        }

        private static Color CoolWarm(double t)
        {
            var blue = Color.FromRgb(59, 76, 192);
            var white = Color.FromRgb(242, 242, 242);
            var red = Color.FromRgb(180, 4, 38);
            // Goes from blue to near-white up to t = 0.5, then from near-white to red.
            if (t < 0.5)
            {
                double f = t * 2.0;
                return Color.FromRgb(Lerp(blue.R, white.R, f), Lerp(blue.G, white.G, f), Lerp(blue.B, white.B, f));
            }
            else
            {
                double f = (t - 0.5) * 2.0;
                return Color.FromRgb(Lerp(white.R, red.R, f), Lerp(white.G, red.G, f), Lerp(white.B, red.B, f));
            }
        }

        private static Color Gray(double t)
        {
            // Grey levels run from 40 at t = 0 to 240 at t = 1, never reaching pure black or
            // white.
            byte l = (byte)(40 + t * 200);
            return Color.FromRgb(l, l, l);
        }

        /// <summary>
        /// The byte cast truncates the result; the callers here pass f in 0..1.
        /// </summary>
        internal static byte Lerp(byte a, byte b, double f) => (byte)(a + (b - a) * f);
    }
}

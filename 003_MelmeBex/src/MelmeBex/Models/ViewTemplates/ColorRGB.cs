/*
 * Defines an immutable red-green-blue color with value equality, used by the line, fill and
 * background presets. Two instances are equal when all three channels match, and the hash combines
 * the same three bytes, so a color can serve as a key in a dictionary or set.
 */
namespace MelmeBex.Models.ViewTemplates
{
    /// <summary>
    /// Represents an RGB color for Revit graphics overrides
    /// </summary>
    public sealed class ColorRGB : System.IEquatable<ColorRGB>
    {
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public ColorRGB() : this(0, 0, 0)
        {
        }

        public ColorRGB(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        /// <summary>
        /// Compares channel by channel, and a null argument gives false. Equals(object) routes
        /// through here with as, so any object that is not a ColorRGB also gives false.
        /// </summary>
        public bool Equals(ColorRGB other)
        {
            if (other == null) return false;
            return R == other.R && G == other.G && B == other.B;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ColorRGB);
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(R, G, B);
        }

        public override string ToString()
        {
            // Formats each channel as two uppercase hex digits; for example, Orange (255, 165, 0)
            // prints as #FFA500.
            return $"#{R:X2}{G:X2}{B:X2}";
        }

        // Predefined colors - Basic
        public static ColorRGB Black => new ColorRGB(0, 0, 0);
        /// <summary>
        /// Each named color returns a new instance on every read, and == is not overloaded, so
        /// compare colors with Equals. Several names share the same values, such as Red, FireRed
        /// and FireProtectionRed, and those compare as equal.
        /// </summary>
        public static ColorRGB White => new ColorRGB(255, 255, 255);
        public static ColorRGB Red => new ColorRGB(255, 0, 0);
        public static ColorRGB Green => new ColorRGB(0, 255, 0);
        public static ColorRGB Blue => new ColorRGB(0, 0, 255);
        public static ColorRGB Gray => new ColorRGB(128, 128, 128);
        public static ColorRGB LightGray => new ColorRGB(192, 192, 192);
        public static ColorRGB Yellow => new ColorRGB(255, 255, 0);
        public static ColorRGB Orange => new ColorRGB(255, 165, 0);
        public static ColorRGB Cyan => new ColorRGB(0, 255, 255);
        public static ColorRGB Magenta => new ColorRGB(255, 0, 255);

        // Construction colors
        public static ColorRGB StructureRed => new ColorRGB(192, 0, 0);
        public static ColorRGB StructureBrown => new ColorRGB(139, 90, 43);
        public static ColorRGB MechanicalGreen => new ColorRGB(0, 128, 0);
        public static ColorRGB MechanicalCyan => new ColorRGB(0, 192, 192);
        public static ColorRGB MechanicalOrange => new ColorRGB(255, 140, 0);
        public static ColorRGB ElectricalYellow => new ColorRGB(255, 200, 0);
        public static ColorRGB ElectricalOrange => new ColorRGB(255, 128, 0);
        public static ColorRGB ElectricalPurple => new ColorRGB(148, 0, 211);
        public static ColorRGB PlumbingBlue => new ColorRGB(0, 128, 255);
        public static ColorRGB PlumbingRed => new ColorRGB(220, 20, 60);
        public static ColorRGB PlumbingBrown => new ColorRGB(139, 69, 19);
        public static ColorRGB FireRed => new ColorRGB(255, 0, 0);
        public static ColorRGB FireProtectionRed => new ColorRGB(255, 0, 0);
        public static ColorRGB GasYellow => new ColorRGB(255, 230, 0);
        public static ColorRGB ArchitectureGray => new ColorRGB(160, 160, 160);
        public static ColorRGB ConcreteGray => new ColorRGB(180, 180, 180);
        public static ColorRGB WoodBrown => new ColorRGB(139, 90, 43);
        public static ColorRGB MetalSilver => new ColorRGB(192, 192, 192);
        public static ColorRGB GlassBlue => new ColorRGB(173, 216, 230);
        public static ColorRGB BrickRed => new ColorRGB(178, 34, 34);
    }
}

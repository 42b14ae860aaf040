// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        private Color() { _valid = false; }
        /// <summary>Stand-in: the unset colour (IsValid false), as settings hold before one is set.</summary>
        public static Color InvalidColorValue => new Color();
        public bool IsValid => _valid;
        private readonly bool _valid = true;
    }
}

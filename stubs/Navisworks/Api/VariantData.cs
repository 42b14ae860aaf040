// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api
{
    /// <summary>A property value, kept as the text the host would display.</summary>
    public class VariantData
    {
        private readonly string _display;

        private VariantData(string display) { _display = display ?? string.Empty; }

        public static VariantData FromDisplayString(string value) => new VariantData(value);

        public string ToDisplayString() => _display;
    }
}

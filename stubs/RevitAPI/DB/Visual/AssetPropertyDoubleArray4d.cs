// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Visual
{
    /// <summary>A four-value asset property such as a colour (red, green, blue, alpha from 0 to 1).</summary>
    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        public System.Collections.Generic.IList<double> Values { get; private set; } = new double[] { 0, 0, 0, 1 };
        public System.Collections.Generic.IList<double> GetValueAsDoubles() => Values;
        public void SetValueAsColor(Color color) => Values = new double[] { color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0, 1 };
        public Color GetValueAsColor() => new Color((byte)(Values[0] * 255), (byte)(Values[1] * 255), (byte)(Values[2] * 255));
        public void SetValueAsDoubles(System.Collections.Generic.IList<double> value) => Values = new System.Collections.Generic.List<double>(value);
        public bool IsValidValue(Color value) => value != null;
    }
}

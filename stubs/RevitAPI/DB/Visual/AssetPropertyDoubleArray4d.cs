// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Visual
{
    /// <summary>A four-value asset property such as a colour (red, green, blue, alpha from 0 to 1).</summary>
    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        public System.Collections.Generic.IList<double> Values { get; private set; } = new double[] { 0, 0, 0, 1 };
        public System.Collections.Generic.IList<double> GetValueAsDoubles() => Values;
        public void SetValueAsColor(Color color) => Values = new double[] { color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0, 1 };
    }
}

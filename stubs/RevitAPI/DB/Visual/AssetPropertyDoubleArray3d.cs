// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Visual
{
    public class AssetPropertyDoubleArray3d : AssetProperty
    {
        public System.Collections.Generic.IList<double> Values { get; private set; } = new double[] { 0, 0, 0 };
        public System.Collections.Generic.IList<double> GetValueAsDoubles() => Values;
        public void SetValueAsXYZ(XYZ value) => Values = new[] { value.X, value.Y, value.Z };
    }
}

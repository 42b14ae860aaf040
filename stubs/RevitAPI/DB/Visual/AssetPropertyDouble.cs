// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Visual
{
    public class AssetPropertyDouble : AssetProperty
    {
        public double Value { get; set; }
    }
}

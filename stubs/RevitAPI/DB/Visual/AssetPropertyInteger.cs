// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Visual
{
    public class AssetPropertyInteger : AssetProperty
    {
        public int Value { get; set; }
    }
}

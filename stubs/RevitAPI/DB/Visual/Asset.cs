// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Visual
{
    public class Asset : AssetProperty
    {
        public System.Collections.Generic.List<AssetProperty> Properties { get; } = new System.Collections.Generic.List<AssetProperty>();
        public AssetProperty FindByName(string name) => Properties.Find(p => p.Name == name);
    }
}

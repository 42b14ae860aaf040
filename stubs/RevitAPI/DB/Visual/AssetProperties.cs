// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Visual
{
    /// <summary>A set of asset properties, read by index or by name.</summary>
    public class AssetProperties : AssetProperty
    {
        public System.Collections.Generic.List<AssetProperty> Properties { get; } = new System.Collections.Generic.List<AssetProperty>();
        public int Size => Properties.Count;
        public AssetProperty Get(int index) => Properties[index];
        public AssetProperty this[int index] => Properties[index];
        public AssetProperty FindByName(string name) => Properties.Find(p => p.Name == name);
    }
}

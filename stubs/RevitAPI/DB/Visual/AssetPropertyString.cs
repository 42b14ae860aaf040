// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Visual
{
    public class AssetPropertyString : AssetProperty
    {
        public string Value { get; set; } = string.Empty;
        public bool IsValidValue(string value) => value != null;
    }
}

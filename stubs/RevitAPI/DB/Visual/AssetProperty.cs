// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty
    {
        public string Name { get; set; } = string.Empty;
        public bool IsReadOnly { get; set; }
        public Asset ConnectedAsset { get; set; }
        public Asset GetSingleConnectedAsset() => ConnectedAsset;
        public int NumberOfConnectedProperties => ConnectedAsset == null ? 0 : 1;
        public System.Collections.Generic.IList<AssetProperty> GetAllConnectedProperties() =>
            ConnectedAsset == null ? new System.Collections.Generic.List<AssetProperty>() : new System.Collections.Generic.List<AssetProperty> { ConnectedAsset };
        public void RemoveConnectedAsset() => ConnectedAsset = null;
        /// <summary>
        /// Any non-empty string passes here; Revit accepts only known schema identifiers.
        /// </summary>
        public bool IsValidSchemaIdentifier(string schemaId) => !string.IsNullOrEmpty(schemaId);
        public void AddConnectedAsset(string schemaId) => ConnectedAsset = new Asset { Name = schemaId };
    }
}

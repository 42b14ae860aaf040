// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ColorFillSchemeEntry
    {
        public ColorFillSchemeEntry(StorageType storageType) { StorageType = storageType; }
        public StorageType StorageType { get; }
        private string _value = string.Empty;
        public string GetStringValue() => _value;
        public void SetStringValue(string value) => _value = value;
        public Color Color { get; set; } = new Color(0, 0, 0);
        public ElementId FillPatternId { get; set; } = ElementId.InvalidElementId;
        public bool IsVisible { get; set; } = true;
        public string Caption { get; set; } = string.Empty;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        public Color Color { get; set; }
        public string MaterialClass { get; set; } = string.Empty;
        public ElementId StructuralAssetId { get; set; } = ElementId.InvalidElementId;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A form of a family document (extrusion, blend, sweep, revolution, free form).</summary>
    public class GenericForm : Element
    {
        public bool IsSolid { get; set; } = true;
        public Category Subcategory { get; set; }
        public FamilyElementVisibility Visibility { get; set; } = new FamilyElementVisibility();
        public FamilyElementVisibility GetVisibility() => Visibility;
        public void SetVisibility(FamilyElementVisibility visibility) => Visibility = visibility;
    }
}

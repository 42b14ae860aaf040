// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Category
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Name { get; set; } = string.Empty;
        public BuiltInCategory BuiltInCategory => (BuiltInCategory)Id.Value;
        public Material Material { get; set; }
        public CategoryType CategoryType { get; set; } = CategoryType.Model;
        public bool AllowsBoundParameters { get; set; } = true;
        public static Category GetCategory(Document document, BuiltInCategory category) => document?.Settings.Categories.get_Item(category);
    }
}

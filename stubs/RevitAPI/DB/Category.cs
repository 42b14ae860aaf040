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
        public bool IsTagCategory { get; set; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public Color LineColor { get; set; }
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) => null;
        /// <summary>Stand-in: the category with that built-in id (the host holds one per document).</summary>
        public static Category GetCategory(Document document, BuiltInCategory categoryId) => new Category { Id = new ElementId((long)categoryId), Name = categoryId.ToString() };
        public static Category GetCategory(Document document, ElementId categoryId) => new Category { Id = categoryId, Name = categoryId.ToString() };
        public bool AllowsBoundParameters { get; set; } = true;
        public bool IsCuttable { get; set; }
        public bool IsVisibleInUI { get; set; } = true;
        public bool get_AllowsVisibilityControl(View view) => CategoryType == CategoryType.Model || CategoryType == CategoryType.Annotation;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Categories : System.Collections.Generic.List<Category>
    {
        public Category get_Item(BuiltInCategory categoryId) => Find(c => c.Id.Value == (long)categoryId) ?? Category.GetCategory(null, categoryId);
        public Category NewSubcategory(Category parentCategory, string name) { var c = new Category { Name = name }; parentCategory.SubCategories.Add(c); return c; }
        [System.Runtime.CompilerServices.IndexerName("Entry")] public Category this[BuiltInCategory categoryId] => get_Item(categoryId);
    }
}

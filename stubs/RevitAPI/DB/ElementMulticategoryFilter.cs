// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly System.Collections.Generic.ICollection<BuiltInCategory> _categories;
        public ElementMulticategoryFilter(System.Collections.Generic.ICollection<BuiltInCategory> categories) { _categories = categories; }
        public ElementMulticategoryFilter(System.Collections.Generic.ICollection<ElementId> categoryIds)
        {
            _categories = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(categoryIds, id => (BuiltInCategory)id.Value));
        }
        public override bool PassesFilter(Element element) =>
            element?.Category != null && System.Linq.Enumerable.Any(_categories, c => (long)c == element.Category.Id.Value);
    }
}

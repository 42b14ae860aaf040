// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class LogicalOrFilter : ElementFilter
    {
        private readonly System.Collections.Generic.List<ElementFilter> _filters;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : this(new System.Collections.Generic.List<ElementFilter> { filter1, filter2 }) { }
        public LogicalOrFilter(System.Collections.Generic.IList<ElementFilter> filters) { _filters = new System.Collections.Generic.List<ElementFilter>(filters); }
        public System.Collections.Generic.IList<ElementFilter> GetFilters() => _filters;
        public override bool PassesFilter(Element element) => _filters.Exists(f => f.PassesFilter(element));
    }
}

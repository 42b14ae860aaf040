// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class LogicalAndFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;
        public LogicalAndFilter(IList<ElementFilter> filters) { _filters = new List<ElementFilter>(filters); }
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) : this(new List<ElementFilter> { filter1, filter2 }) { }
        public IList<ElementFilter> GetFilters() => _filters;
        public override bool PassesFilter(Element element) => _filters.TrueForAll(f => f.PassesFilter(element));
    }
}

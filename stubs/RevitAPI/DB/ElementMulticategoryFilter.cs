// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _categories;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = new HashSet<long>(categories.Select(c => (long)c)); }

        public override bool PassesElement(Element element) => element.Category != null && _categories.Contains(element.Category.Id.Value);
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ParameterFilterElement : FilterElement
    {
        public ICollection<ElementId> GetCategories() => _categories;
        private ICollection<ElementId> _categories = new List<ElementId>();
        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories) =>
            document.Add(new ParameterFilterElement { Name = name, _categories = new List<ElementId>(categories) });
        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            ParameterFilterElement filter = Create(document, name, categories);
            filter._filter = elementFilter;
            return filter;
        }
        public void SetCategories(ICollection<ElementId> categories) => _categories = new List<ElementId>(categories);
        /// <summary>
        /// This and the instance overload accept any non-null filter, while Revit also checks the
        /// filter's kind against the categories.
        /// </summary>
        public static bool ElementFilterIsAcceptableForParameterFilterElement(Document document, ISet<ElementId> categories, ElementFilter elementFilter) => elementFilter != null;
        private ElementFilter _filter;
        public ElementFilter GetElementFilter() => _filter;
        public bool ElementFilterIsAcceptableForParameterFilterElement(ElementFilter elementFilter) => elementFilter != null;
        public bool SetElementFilter(ElementFilter elementFilter) { _filter = elementFilter; return true; }
    }
}

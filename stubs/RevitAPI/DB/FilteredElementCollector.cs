// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Filters the elements the stand-in Document holds in memory.</summary>
    public class FilteredElementCollector : IEnumerable<Element>, System.IDisposable
    {
        /// <summary>
        /// Each filter is chained lazily onto the document's element sequence and runs only when
        /// results are read; each read runs every filter again over the current elements.
        /// </summary>
        private IEnumerable<Element> _items;
    
        public FilteredElementCollector(Document document) { _items = document.Elements; }
        /// <summary>
        /// The view id is ignored, so this holds the whole document, unlike Revit, which keeps only
        /// the elements visible in that view.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId) { _items = document.Elements; }
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            _items = document.Elements.Where(e => elementIds.Contains(e.Id));
        }
    
        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            _items = _items.Where(e => e.Category != null && e.Category.Id.Value == (long)category);
            return this;
        }
        public FilteredElementCollector OfCategoryId(ElementId categoryId)
        {
            _items = _items.Where(e => e.Category != null && e.Category.Id.Value == categoryId.Value);
            return this;
        }
        public FilteredElementCollector OfClass(Type type)
        {
            _items = _items.Where(e => type.IsInstanceOfType(e));
            return this;
        }
        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _items = _items.Where(e => !(e is ElementType));
            return this;
        }
        public FilteredElementCollector WhereElementIsElementType()
        {
            _items = _items.Where(e => e is ElementType);
            return this;
        }
    
        public IList<Element> ToElements() => _items.ToList();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public int GetElementCount() => _items.Count();
        public void Dispose() { }
        public Element FirstElement() => _items.FirstOrDefault();
        public ElementId FirstElementId() => _items.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _items = _items.Where(filter.PassesFilter);
            return this;
        }
    
        public IEnumerator<Element> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

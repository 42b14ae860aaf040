// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Worksets come from the document's workset table, and OfKind narrows them lazily until they
    /// are read.
    /// </summary>
    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> _items;
        public FilteredWorksetCollector(Document document) { _items = document.GetWorksetTable().Worksets; }
        public FilteredWorksetCollector OfKind(WorksetKind worksetKind) { _items = _items.Where(w => w.Kind == worksetKind); return this; }
        public IList<Workset> ToWorksets() => _items.ToList();
        public IEnumerator<Workset> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

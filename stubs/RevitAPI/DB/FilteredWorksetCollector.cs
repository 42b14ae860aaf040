// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: worksets belong to shared models the host opens; a document here has none.</summary>
    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        public FilteredWorksetCollector(Document document) { }
        public FilteredWorksetCollector OfKind(WorksetKind kind) => this;
        public IEnumerator<Workset> GetEnumerator() => new List<Workset>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

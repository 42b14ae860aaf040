// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class IndependentTag : Element
    {
        public List<ElementId> TaggedIds { get; set; } = new List<ElementId>();
        public ICollection<ElementId> GetTaggedLocalElementIds() => TaggedIds;
        public ISet<LinkElementId> GetTaggedElementIds() => new HashSet<LinkElementId>(TaggedIds.Select(i => new LinkElementId(i)));
    }
}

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
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool HasLeader { get; set; }

        /// <summary>Puts a tag of the type on the referenced element in the view.</summary>
        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagOrientation tagOrientation, XYZ pnt) =>
            document.Add(new IndependentTag { TypeId = symbolId, OwnerViewId = ownerDBViewId, HasLeader = addLeader, TaggedIds = new List<ElementId> { referenceToTag.ElementId } });
    }
}

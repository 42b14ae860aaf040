// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class IndependentTag : Element
    {
        public List<ElementId> TaggedIds { get; set; } = new List<ElementId>();
        public ICollection<ElementId> GetTaggedLocalElementIds() => TaggedIds;
        /// <summary>The older API's single tagged element (the first one).</summary>
        public ElementId TaggedLocalElementId => TaggedIds.FirstOrDefault() ?? ElementId.InvalidElementId;
        public LinkElementId TaggedElementId => TaggedIds.Count == 0 ? null : new LinkElementId(TaggedIds[0]);
        public ISet<LinkElementId> GetTaggedElementIds() => new HashSet<LinkElementId>(TaggedIds.Select(i => new LinkElementId(i)));
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public XYZ TagHeadPosition { get; set; } = XYZ.Zero;
        public TagOrientation TagOrientation { get; set; }
        public bool HasLeader { get; set; }
        public string TagText { get; set; } = string.Empty;
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt) => document.Add(new IndependentTag { OwnerViewId = ownerDBViewId, HasLeader = addLeader, TagOrientation = tagOrientation, TagHeadPosition = pnt, TaggedIds = new List<ElementId> { referenceToTag.ElementId } });
        public static IndependentTag Create(Document document, ElementId tagTypeId, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ pnt) => document.Add(new IndependentTag { TypeId = tagTypeId, OwnerViewId = ownerDBViewId, HasLeader = addLeader, TagOrientation = tagOrientation, TagHeadPosition = pnt, TaggedIds = new List<ElementId> { referenceToTag.ElementId } });
    }
}

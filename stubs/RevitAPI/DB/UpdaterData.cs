// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>What changed in the document when an updater's trigger fired.</summary>
    public class UpdaterData
    {
        public UpdaterData(Document document) { Document = document; }
        public Document Document { get; }
        public List<ElementId> AddedElementIds { get; } = new List<ElementId>();
        public List<ElementId> ModifiedElementIds { get; } = new List<ElementId>();
        public List<ElementId> DeletedElementIds { get; } = new List<ElementId>();
        public Document GetDocument() => Document;
        public ICollection<ElementId> GetAddedElementIds() => AddedElementIds;
        public ICollection<ElementId> GetModifiedElementIds() => ModifiedElementIds;
        public ICollection<ElementId> GetDeletedElementIds() => DeletedElementIds;
    }
}

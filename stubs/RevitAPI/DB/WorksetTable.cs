// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The document's worksets, held in memory.</summary>
    public class WorksetTable
    {
        public List<Workset> Worksets { get; } = new List<Workset>();
        private WorksetId _active = new WorksetId(0);
        public WorksetId GetActiveWorksetId() => _active;
        public void SetActiveWorksetId(WorksetId worksetId) => _active = worksetId;
        public Workset GetWorkset(WorksetId id) => id == null ? null : Worksets.Find(w => w.Id.IntegerValue == id.IntegerValue);
    }
}

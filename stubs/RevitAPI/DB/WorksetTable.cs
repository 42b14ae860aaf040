// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class WorksetTable
    {
        public System.Collections.Generic.List<Workset> Worksets { get; } = new System.Collections.Generic.List<Workset>();
        public Workset GetWorkset(WorksetId id) => Worksets.Find(w => id != null && w.Id?.IntegerValue == id.IntegerValue);
    }
}

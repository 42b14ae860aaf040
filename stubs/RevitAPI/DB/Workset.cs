// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Workset
    {
        public WorksetId Id { get; set; } = new WorksetId(0);
        public string Name { get; set; } = string.Empty;
        public bool IsOpen { get; set; } = true;
        public string Owner { get; set; } = string.Empty;
        public WorksetKind Kind { get; set; } = WorksetKind.UserWorkset;
    }
}

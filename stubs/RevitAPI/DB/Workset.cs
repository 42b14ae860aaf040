// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Workset
    {
        public string Name { get; set; } = string.Empty;
        public WorksetId Id { get; set; } = new WorksetId(0);
        public bool IsOpen { get; set; } = true;
    }
}

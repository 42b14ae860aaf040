// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class KeyBasedTreeEntry
    {
        public string Key { get; set; } = string.Empty;
        public string ParentKey { get; set; } = string.Empty;
    }
}

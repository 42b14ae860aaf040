// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class WorksharingTooltipInfo
    {
        public string Creator { get; set; } = string.Empty;
        public string Owner { get; set; } = string.Empty;
        public string LastChangedBy { get; set; } = string.Empty;
    }
}

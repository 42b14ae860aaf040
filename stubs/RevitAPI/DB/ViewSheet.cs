// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        public bool IsPlaceholder { get; set; }
        public string SheetNumber { get; set; } = string.Empty;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public ElementId PreviewViewId { get; set; } = ElementId.InvalidElementId;
    }
}

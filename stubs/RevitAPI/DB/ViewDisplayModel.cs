// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewDisplayModel
    {
        public ShowHiddenLinesValues ShowHiddenLines { get; set; }
        public bool SmoothEdges { get; set; }
        public bool EnableSilhouettes { get; set; }
        public ElementId SilhouetteEdgesGStyleId { get; set; } = ElementId.InvalidElementId;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ImagePlacementOptions
    {
        public ImagePlacementOptions(XYZ location, BoxPlacement alignment) { Location = location; PlacementPoint = alignment; }
        public XYZ Location { get; set; }
        public BoxPlacement PlacementPoint { get; set; }
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ImageInstance : Element
    {
        public double Width { get; set; }
        public static ImageInstance Create(Document document, View view, ElementId typeId, ImagePlacementOptions options) =>
            document.Add(new ImageInstance { TypeId = typeId, OwnerViewId = view.Id });
    }
}

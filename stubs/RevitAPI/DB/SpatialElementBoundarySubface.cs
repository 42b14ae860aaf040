// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class SpatialElementBoundarySubface
    {
        public SubfaceType SubfaceType { get; set; }
        public LinkElementId SpatialBoundaryElement { get; set; }
        public Face BoundingElementFace { get; set; }
        public Face GetBoundingElementFace() => BoundingElementFace;
    }
}

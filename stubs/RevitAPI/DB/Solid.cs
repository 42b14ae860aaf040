// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Solid : GeometryObject
    {
        public double Volume { get; set; }
        public double SurfaceArea { get; set; }
        public FaceArray Faces { get; } = new FaceArray();
        public BoundingBoxXYZ BoundingBox { get; set; } = new BoundingBoxXYZ();
        public BoundingBoxXYZ GetBoundingBox() => BoundingBox;
    }
}

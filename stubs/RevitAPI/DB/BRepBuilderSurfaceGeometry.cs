// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class BRepBuilderSurfaceGeometry
    {
        public static BRepBuilderSurfaceGeometry Create(Surface surface, BoundingBoxUV boundingBox) => new BRepBuilderSurfaceGeometry();
    }
}

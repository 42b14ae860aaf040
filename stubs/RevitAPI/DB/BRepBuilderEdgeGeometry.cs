// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class BRepBuilderEdgeGeometry
    {
        public static BRepBuilderEdgeGeometry Create(Curve curve) => new BRepBuilderEdgeGeometry();
    }
}

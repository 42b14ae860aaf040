// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class GeometryInstance : GeometryObject
    {
        public GeometryElement SymbolGeometry { get; set; } = new GeometryElement();
        public Transform Transform { get; set; } = Transform.Identity;
        public GeometryElement GetInstanceGeometry() => SymbolGeometry;
        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Mesh : GeometryObject
    {
        public IList<XYZ> Vertices { get; } = new List<XYZ>();
        public MeshTriangle get_Triangle(int index) => null;
        public int NumTriangles => 0;
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
    }
}

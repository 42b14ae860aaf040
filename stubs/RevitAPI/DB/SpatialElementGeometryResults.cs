// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class SpatialElementGeometryResults
    {
        public Solid Geometry { get; set; } = new Solid();
        public Solid GetGeometry() => Geometry;
        public IList<SpatialElementBoundarySubface> GetBoundaryFaceInfo(Face face) => new List<SpatialElementBoundarySubface>();
    }
}

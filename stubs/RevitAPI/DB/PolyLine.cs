// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A polyline of an imported drawing: its vertices in order.</summary>
    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> _puntos;
        private PolyLine(IEnumerable<XYZ> puntos) { _puntos = new List<XYZ>(puntos); }
        public static PolyLine Create(IList<XYZ> coordinates) => new PolyLine(coordinates);
        public IList<XYZ> GetCoordinates() => new List<XYZ>(_puntos);
    }
}

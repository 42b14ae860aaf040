// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Architecture
{
    public class TopographySurface : Element
    {
        public IList<XYZ> Points { get; } = new List<XYZ>();
        public IList<XYZ> GetPoints() => Points;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A wire drawn through its vertices.</summary>
    public class Wire : MEPCurve
    {
        public List<XYZ> Vertices { get; } = new List<XYZ>();
        public int NumberOfVertices => Vertices.Count;
        public XYZ GetVertex(int index) => Vertices[index];
    }
}

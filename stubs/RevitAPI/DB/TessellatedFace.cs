// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId) { Vertices = outerLoopVertices; MaterialId = materialId; }
        /// <summary>A face with holes: the first loop is the outer one; the stand-in keeps the loops.</summary>
        public TessellatedFace(IList<IList<XYZ>> loopVertices, ElementId materialId)
        {
            Loops = loopVertices;
            Vertices = loopVertices.Count > 0 ? loopVertices[0] : new List<XYZ>();
            MaterialId = materialId;
        }
        public IList<IList<XYZ>> Loops { get; }
        public IList<XYZ> Vertices { get; }
        public ElementId MaterialId { get; }
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class SlabShapeEditor
    {
        public bool IsEnabled { get; set; }
        public SlabShapeVertexArray SlabShapeVertices { get; } = new SlabShapeVertexArray();
        public void Enable() => IsEnabled = true;
        public void ResetSlabShape() { }
        /// <summary>Adds a shape point at the location (stand-in: kept in the vertex list).</summary>
        public SlabShapeVertex DrawPoint(XYZ location) { var v = new SlabShapeVertex { Position = location }; SlabShapeVertices.Add(v); return v; }
        /// <summary>Moves a vertex by the offset (stand-in: along Z).</summary>
        public void ModifySubElement(SlabShapeVertex vertex, double offset) => vertex.Position = new XYZ(vertex.Position.X, vertex.Position.Y, vertex.Position.Z + offset);
    }
}

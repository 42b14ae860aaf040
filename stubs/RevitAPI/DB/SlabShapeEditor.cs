// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class SlabShapeEditor
    {
        public bool IsEnabled { get; set; }
        public SlabShapeVertexArray SlabShapeVertices { get; } = new SlabShapeVertexArray();
        public void Enable() => IsEnabled = true;
        public void ResetSlabShape() { }
        /// <summary>Moves a vertex by the offset (stand-in: along Z).</summary>
        public void ModifySubElement(SlabShapeVertex vertex, double offset) => vertex.Position = new XYZ(vertex.Position.X, vertex.Position.Y, vertex.Position.Z + offset);
    }
}

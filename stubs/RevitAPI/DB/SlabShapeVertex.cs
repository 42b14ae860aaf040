// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class SlabShapeVertex
    {
        public XYZ Position { get; set; }
        public SlabShapeVertexType VertexType { get; set; } = SlabShapeVertexType.Interior;
    }
}

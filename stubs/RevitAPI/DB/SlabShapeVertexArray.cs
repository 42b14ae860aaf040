// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class SlabShapeVertexArray : System.Collections.Generic.List<SlabShapeVertex>
    {
        public int Size => Count;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum SlabShapeVertexType
    {
        Invalid = 0,
        Corner = 1,
        Edge = 2,
        Interior = 3,
    }
}

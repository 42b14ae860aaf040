// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum DisplayStyle { Undefined = -1, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6, FlatColors = 7, RealisticWithEdges = 8 }
}

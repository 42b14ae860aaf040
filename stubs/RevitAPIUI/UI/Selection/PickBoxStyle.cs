// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.UI.Selection
{
    public enum PickBoxStyle
    {
        Directional = 2
    }
}

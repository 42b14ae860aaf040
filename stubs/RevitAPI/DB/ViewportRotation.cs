// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum ViewportRotation { None = 0, Clockwise = 1, Counterclockwise = 2 }
}

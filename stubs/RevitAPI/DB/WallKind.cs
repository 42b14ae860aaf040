// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum WallKind
    {
        Unknown = -1,
        Basic = 0,
        Curtain = 1,
        Stacked = 2,
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel
    {
        Undefined = 0,
        Coarse = 1,
        Medium = 2,
        Fine = 3,
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum CurveIntersectResultOption
    {
        Simple = 0,
        Detailed = 1,
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralWallUsage
    {
        NonBearing = 0,
        Bearing = 1,
        Shear = 2,
        Combined = 3,
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>The older API's display units.</summary>
    public enum DisplayUnitType { DUT_METERS }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>The older API's parameter groups; some callers pass raw group numbers.</summary>
    public enum BuiltInParameterGroup { INVALID = -1, PG_DATA = -5000215 }
}

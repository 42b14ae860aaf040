// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>The older API's parameter groups; callers pass raw group numbers.</summary>
    public enum BuiltInParameterGroup { }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum FailureSeverity
    {
        None = 0,
        Warning = 1,
        Error = 2,
        DocumentCorruption = 3,
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum ExternalResourceLoadStatus { Uninitialized = 0, Success = 1, Failure = 2, ResourceAlreadyCurrent = 3 }
}

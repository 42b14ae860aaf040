// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum DatumExtentType { Model = 0, ViewSpecific = 1 }
}

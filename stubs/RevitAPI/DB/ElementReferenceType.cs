// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum ElementReferenceType
    {
        REFERENCE_TYPE_NONE,
        REFERENCE_TYPE_LINEAR,
        REFERENCE_TYPE_SURFACE,
    }
}

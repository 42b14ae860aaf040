// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum StructuralAssetClass
    {
        Undefined = 0,
        Metal = 3,
        Concrete = 4,
        Wood = 5,
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralMaterialType { Undefined = 0, Steel = 1, Concrete = 2, PrecastConcrete = 3, Wood = 4, Other = 5, Aluminum = 7 }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
        public Element Host { get; set; }
        public Structure.StructuralType StructuralType { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTransform() => Transform;
    }
}

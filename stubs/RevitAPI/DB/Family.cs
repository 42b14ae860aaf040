// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        public bool IsInPlace { get; set; }
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.OneLevelBased;
    }
}

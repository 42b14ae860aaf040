// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FamilySymbol : ElementType
    {
        public bool IsActive { get; set; } = true;
        public Family Family { get; set; } = new Family();
        public string FamilyName => Family?.Name ?? string.Empty;
        public void Activate() { IsActive = true; }
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The parameterless constructor leaves VisibilityType at its first value, Model.
    /// </summary>
    public class FamilyElementVisibility
    {
        public bool IsShownInCoarse { get; set; } = true;
        public bool IsShownInMedium { get; set; } = true;
        public bool IsShownInFine { get; set; } = true;
        public bool IsShownInTopBottom { get; set; } = true;
        public bool IsShownInFrontBack { get; set; } = true;
        public bool IsShownInLeftRight { get; set; } = true;
        public bool IsShownOnlyWhenCut { get; set; }
        public FamilyElementVisibility() { }
        public FamilyElementVisibility(FamilyElementVisibilityType type) { VisibilityType = type; }
        public FamilyElementVisibilityType VisibilityType { get; }
    }
}

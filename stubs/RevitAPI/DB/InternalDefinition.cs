// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class InternalDefinition : Definition
    {
        public bool VariesAcrossGroups { get; private set; }
        public void SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups) => VariesAcrossGroups = allowVaryBetweenGroups;
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
    }
}

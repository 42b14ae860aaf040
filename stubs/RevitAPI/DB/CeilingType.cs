// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class CeilingType : ElementType
    {
        public CompoundStructure CompoundStructure { get; set; }
        public CompoundStructure GetCompoundStructure() => CompoundStructure;
        public void SetCompoundStructure(CompoundStructure structure) => CompoundStructure = structure;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A wall, floor, roof or ceiling type: the type that carries a compound structure.</summary>
    public class HostObjAttributes : ElementType
    {
        public CompoundStructure CompoundStructure { get; set; }
        public CompoundStructure GetCompoundStructure() => CompoundStructure;
        public void SetCompoundStructure(CompoundStructure structure) => CompoundStructure = structure;
    }
}

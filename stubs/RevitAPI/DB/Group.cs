// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Group : Element
    {
        public System.Collections.Generic.List<ElementId> MemberIds { get; } = new System.Collections.Generic.List<ElementId>();
        public System.Collections.Generic.IList<ElementId> GetMemberIds() => MemberIds;
        public GroupType GroupType { get; set; }
    }
}

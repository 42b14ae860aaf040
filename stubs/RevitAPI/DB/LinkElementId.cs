// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }
        public ElementId HostElementId { get; }
        public ElementId LinkedElementId { get; set; } = ElementId.InvalidElementId;
        public ElementId LinkInstanceId { get; set; } = ElementId.InvalidElementId;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Structure
{
    public class RebarInSystem : Element
    {
        public ElementId SystemId { get; set; } = ElementId.InvalidElementId;
        public int Quantity { get; set; } = 1;
        public double TotalLength { get; set; }
        public ElementId GetHostId() => HostId;
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
    }
}

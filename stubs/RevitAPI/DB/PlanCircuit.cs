// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class PlanCircuit
    {
        public bool IsRoomLocated { get; set; }
        public UV GetPointInside() => new UV(0, 0);
    }
}

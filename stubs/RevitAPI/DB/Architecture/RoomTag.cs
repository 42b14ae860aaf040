// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Architecture
{
    public class RoomTag : Element
    {
        public Room Room { get; set; }
    }
}

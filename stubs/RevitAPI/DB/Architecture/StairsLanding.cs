// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Architecture
{
    public class StairsLanding : Element
    {
        public Stairs Stairs { get; set; }
        public Stairs GetStairs() => Stairs;
    }
}

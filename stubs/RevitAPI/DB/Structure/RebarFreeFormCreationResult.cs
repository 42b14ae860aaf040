// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Structure
{
    public class RebarFreeFormCreationResult
    {
        public Rebar Rebar { get; set; }
    }
}

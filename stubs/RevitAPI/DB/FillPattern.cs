// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FillPattern
    {
        public bool IsSolidFill { get; set; }
        public FillPatternTarget Target { get; set; }
    }
}

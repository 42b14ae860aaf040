// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class AreaScheme : Element
    {
        public bool IsGrossBuildingArea { get; set; }
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public class PickedBox
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }
}

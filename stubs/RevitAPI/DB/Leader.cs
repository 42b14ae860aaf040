// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Leader
    {
        public XYZ End { get; set; } = XYZ.Zero;
        public XYZ Elbow { get; set; } = XYZ.Zero;
        public XYZ Anchor { get; set; } = XYZ.Zero;
    }
}

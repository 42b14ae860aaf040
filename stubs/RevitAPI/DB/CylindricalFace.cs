// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class CylindricalFace : Face
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ Axis { get; set; } = XYZ.BasisZ;
        public XYZ get_Radius(int index) => index == 0 ? XYZ.BasisX : XYZ.BasisY;
    }
}

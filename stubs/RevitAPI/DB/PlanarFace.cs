// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class PlanarFace : Face
    {
        public XYZ FaceNormal { get; set; } = XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ XVector { get; set; } = XYZ.BasisX;
        public XYZ YVector { get; set; } = XYZ.BasisY;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Plane : Surface
    {
        public XYZ Origin { get; private set; } = XYZ.Zero;
        public XYZ Normal { get; private set; } = XYZ.BasisZ;
        public XYZ XVec { get; private set; } = XYZ.BasisX;
        public XYZ YVec { get; private set; } = XYZ.BasisY;
        public static Plane Create(Frame frame) => new Plane { Origin = frame.Origin, XVec = frame.BasisX, YVec = frame.BasisY, Normal = frame.BasisZ };
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
        var n = normal.Normalize();
        var x = (System.Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(n).Normalize();
        return new Plane { Origin = origin, Normal = n, XVec = x, YVec = n.CrossProduct(x) };
        }
        /// <summary>
        /// Normalizes whatever basis it is given, while Revit throws when the vectors are not unit
        /// length and orthogonal.
        /// </summary>
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) =>
            new Plane { Origin = origin, XVec = basisX.Normalize(), YVec = basisY.Normalize(), Normal = basisX.CrossProduct(basisY).Normalize() };
    }
}

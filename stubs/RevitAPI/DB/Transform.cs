// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A rigid transform (origin plus three basis vectors); applies itself to points and vectors.</summary>
    public class Transform
    {
        public Transform() { }
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }
    
        public static Transform Identity => new Transform();
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
    
        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };
        /// <summary>Rotation about an axis through the origin (Rodrigues' formula).</summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var k = axis.Normalize();
            XYZ Rot(XYZ v) => v * System.Math.Cos(angle) + k.CrossProduct(v) * System.Math.Sin(angle) + k * (k.DotProduct(v) * (1 - System.Math.Cos(angle)));
            return new Transform { BasisX = Rot(XYZ.BasisX), BasisY = Rot(XYZ.BasisY), BasisZ = Rot(XYZ.BasisZ) };
        }

    /// <summary>Rotation about an axis through a point (only the Z axis is worked out; other axes give the identity rotation).</summary>
    public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
    {
        var t = new Transform();
        if (axis.Normalize().IsAlmostEqualTo(XYZ.BasisZ, 1e-9))
        {
            t.BasisX = new XYZ(System.Math.Cos(angle), System.Math.Sin(angle), 0);
            t.BasisY = new XYZ(-System.Math.Sin(angle), System.Math.Cos(angle), 0);
        }
        t.Origin = origin - t.OfVector(origin);
        return t;
    }
    
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public Transform Inverse
        {
            get
            {
                // Orthonormal basis: the inverse rotation is the transpose.
                var bx = new XYZ(BasisX.X, BasisY.X, BasisZ.X);
                var by = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y);
                var bz = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z);
                var t = new Transform { BasisX = bx, BasisY = by, BasisZ = bz };
                t.Origin = t.OfVector(Origin).Negate();
                return t;
            }
        }
        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ)
        };
        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);
        public Transform ScaleBasis(double scale) => new Transform { Origin = Origin, BasisX = BasisX * scale, BasisY = BasisY * scale, BasisZ = BasisZ * scale };
        public double Determinant =>
            BasisX.X * (BasisY.Y * BasisZ.Z - BasisZ.Y * BasisY.Z) - BasisY.X * (BasisX.Y * BasisZ.Z - BasisZ.Y * BasisX.Z) + BasisZ.X * (BasisX.Y * BasisY.Z - BasisY.Y * BasisX.Z);
    }
}

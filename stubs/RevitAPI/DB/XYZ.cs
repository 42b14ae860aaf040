// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A point or vector in feet; does its arithmetic like the host's.</summary>
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);
    
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        /// <summary>
        /// Any index other than 0 or 1 gives Z here; Revit throws for an index outside 0 to 2.
        /// </summary>
        public double this[int idx] => idx == 0 ? X : idx == 1 ? Y : Z;
    
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? new XYZ(0, 0, 0) : new XYZ(X / l, Y / l, Z / l); }
        public double DistanceTo(XYZ p) => (this - p).GetLength();
        public double DotProduct(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;
        public XYZ CrossProduct(XYZ v) => new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public XYZ Add(XYZ v) => this + v;
        public XYZ Subtract(XYZ v) => this - v;
        public XYZ Multiply(double f) => this * f;
        /// <summary>
        /// A zero divisor gives infinite or NaN components here; Revit throws when the value is
        /// almost zero.
        /// </summary>
        public XYZ Divide(double f) => new XYZ(X / f, Y / f, Z / f);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public bool IsAlmostEqualTo(XYZ p) => IsAlmostEqualTo(p, 1e-9);
        public bool IsAlmostEqualTo(XYZ p, double tolerance) => DistanceTo(p) <= tolerance;
        public double AngleTo(XYZ v)
        {
            var d = GetLength() * v.GetLength();
            return d < 1e-12 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / d)));
        }
    
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => new XYZ(a.X * f, a.Y * f, a.Z * f);
        public static XYZ operator *(double f, XYZ a) => a * f;
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);
    
        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}

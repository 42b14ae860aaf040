/*
 * A point or direction in 3D for the lightening grid: MallaAligerante builds its bottom plane and
 * axes with it, and BrickLayout copies Revit points in and out of it unchanged. The SketchUp
 * mesh services (Services/Skp) use it for their vertex arithmetic.
 */
using System;
using Autodesk.Revit.DB;

namespace MelmeBex.Models.Ladrillo
{
    public readonly struct Vec3
    {
        public Vec3(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator -(Vec3 a) => new Vec3(-a.X, -a.Y, -a.Z);
        public static Vec3 operator *(Vec3 a, double s) => new Vec3(a.X * s, a.Y * s, a.Z * s);

        public static Vec3 From(XYZ p) => new Vec3(p.X, p.Y, p.Z);

        public XYZ ToXYZ() => new XYZ(X, Y, Z);

        public double Length => Math.Sqrt(Dot(this));

        public double Dot(Vec3 b) => X * b.X + Y * b.Y + Z * b.Z;

        public Vec3 Cross(Vec3 b) => new Vec3(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);

        /// <summary>The unit vector along this one; a zero vector stays zero.</summary>
        public Vec3 Unitario()
        {
            double largo = Math.Sqrt(Dot(this));
            return largo < 1e-12 ? this : this * (1.0 / largo);
        }
    }
}

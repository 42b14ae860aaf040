// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api
{
    /// <summary>A rotation as a quaternion (A, B, C imaginary; D real); the default is no rotation.</summary>
    public class Rotation3D
    {
        public Rotation3D(double a, double b, double c, double d) { A = a; B = b; C = c; D = d; }

        public double A { get; }
        public double B { get; }
        public double C { get; }
        public double D { get; }
    }
}

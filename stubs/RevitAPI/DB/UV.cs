// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A 2D parameter pair; does its arithmetic (stand-in).</summary>
    public class UV
    {
        public static readonly UV Zero = new UV(0, 0);
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator -(UV a, UV b) => new UV(a.U - b.U, a.V - b.V);
        public static UV operator *(UV a, double s) => new UV(a.U * s, a.V * s);
        public static UV operator /(UV a, double s) => new UV(a.U / s, a.V / s);
        public double DistanceTo(UV o) => Math.Sqrt((U - o.U) * (U - o.U) + (V - o.V) * (V - o.V));
    }
}

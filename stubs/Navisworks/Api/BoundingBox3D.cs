// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api
{
    public class BoundingBox3D
    {
        /// <summary>An empty box.</summary>
        public BoundingBox3D() { IsEmpty = true; Min = Max = new Point3D(0, 0, 0); }

        public BoundingBox3D(Point3D min, Point3D max) { Min = min; Max = max; }

        public Point3D Min { get; }
        public Point3D Max { get; }
        public bool IsEmpty { get; }
    }
}

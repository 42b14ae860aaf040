// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api
{
    /// <summary>A camera: position, rotation, projection and an optional focal distance.</summary>
    public class Viewpoint
    {
        public Point3D Position { get; set; } = new Point3D(0, 0, 0);
        public Rotation3D Rotation { get; set; } = new Rotation3D(0, 0, 0, 1);
        public ViewpointProjection Projection { get; set; } = ViewpointProjection.Perspective;
        public bool HasFocalDistance { get; set; }
        public double FocalDistance { get; set; }
    }
}

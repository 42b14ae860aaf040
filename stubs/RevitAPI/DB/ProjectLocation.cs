// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ProjectLocation : Element
    {
        /// <summary>Stand-in: the project sits at the shared origin, so the transform is the identity.</summary>
        public Transform GetTotalTransform() => Transform.Identity;
        public ProjectPosition Position { get; set; } = new ProjectPosition(0, 0, 0, 0);
        public ProjectPosition GetProjectPosition(XYZ point) => Position;
        public void SetProjectPosition(XYZ point, ProjectPosition position) => Position = position;
    }
}

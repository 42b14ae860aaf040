// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A work plane: the plane points are picked on.</summary>
    public class SketchPlane : Element
    {
        public Plane GetPlane() => _plane;
        private Plane _plane;
        public static SketchPlane Create(Document document, ElementId levelId) =>
            Create(document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, (document.GetElement(levelId) as Level)?.Elevation ?? 0)));
        public static SketchPlane Create(Document document, Plane plane) => document.Add(new SketchPlane { _plane = plane });
    }
}

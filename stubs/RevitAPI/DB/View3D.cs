// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class View3D : View
    {
        public bool IsPerspective { get; set; }
        public bool IsLocked { get; set; }
        public bool IsSectionBoxActive { get; set; }
        private ViewOrientation3D _orientation;
        private BoundingBoxXYZ _sectionBox;
        public ViewOrientation3D GetOrientation() => _orientation ?? new ViewOrientation3D(XYZ.Zero, XYZ.BasisZ, XYZ.BasisY);
        public void SetOrientation(ViewOrientation3D newViewOrientation3D) => _orientation = newViewOrientation3D;
        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ) { _sectionBox = boundingBoxXYZ; IsSectionBoxActive = true; }
        public BoundingBoxXYZ GetSectionBox() => _sectionBox;
        public void Unlock() => IsLocked = false;
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => document.Add(new View3D { TypeId = viewFamilyTypeId, ViewType = ViewType.ThreeD });
        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId) => document.Add(new View3D { TypeId = viewFamilyTypeId, ViewType = ViewType.ThreeD, IsPerspective = true });
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class View3D : View
    {
        public bool IsPerspective { get; set; }
        public RenderingSettings GetRenderingSettings() => _renderingSettings;
        private RenderingSettings _renderingSettings = new RenderingSettings();
        public void SetRenderingSettings(RenderingSettings settings) => _renderingSettings = settings;
        public bool IsLocked { get; set; }
        public bool SaveOrientationAndLock() { IsLocked = true; return true; }
        public bool IsSectionBoxActive { get; set; }
        private BoundingBoxXYZ _sectionBox;
        public void ToggleToPerspective() => IsPerspective = true;
        public void ToggleToIsometric() => IsPerspective = false;
        /// <summary>The camera; a new view looks along -Z from 10 ft above the origin.</summary>
        public ViewOrientation3D Orientation { get; set; } = new ViewOrientation3D(new XYZ(0, 0, 10), XYZ.BasisY, -XYZ.BasisZ);
        public ViewOrientation3D GetOrientation() => Orientation;
        public void SetOrientation(ViewOrientation3D newViewOrientation3D) => Orientation = newViewOrientation3D;
        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ) { _sectionBox = boundingBoxXYZ; IsSectionBoxActive = true; }
        public BoundingBoxXYZ GetSectionBox() => _sectionBox;
        public void Unlock() => IsLocked = false;
        /// <summary>
        /// The new view keeps the top-down default orientation here, while Revit gives it an
        /// isometric view direction.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => document.Add(new View3D { TypeId = viewFamilyTypeId, ViewType = ViewType.ThreeD });
        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId) => document.Add(new View3D { TypeId = viewFamilyTypeId, ViewType = ViewType.ThreeD, IsPerspective = true });
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class DWGExportOptions : ACADExportOptions
    {
        public bool MergedViews { get; set; }
        public SolidGeometry ExportOfSolids { get; set; } = SolidGeometry.Polymesh;
        public bool SharedCoords { get; set; }
        public PropOverrideMode PropOverrides { get; set; } = PropOverrideMode.ByEntity;
        public bool HideReferencePlane { get; set; }
        public bool HideScopeBox { get; set; }
        public bool HideUnreferenceViewTags { get; set; }
    }
}

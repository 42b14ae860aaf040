// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Settings shared by the DWG and DXF exports.</summary>
    public class ACADExportOptions
    {
        public ACADVersion FileVersion { get; set; } = ACADVersion.Default;
        public bool ExportingAreas { get; set; }
        public ExportUnit TargetUnit { get; set; } = ExportUnit.Default;
        public ExportColorMode Colors { get; set; } = ExportColorMode.IndexColors;
        public string LayerMapping { get; set; } = string.Empty;
    }
}

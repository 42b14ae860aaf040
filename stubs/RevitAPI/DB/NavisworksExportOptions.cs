// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class NavisworksExportOptions
    {
        public NavisworksExportScope ExportScope { get; set; }
        public NavisworksCoordinates Coordinates { get; set; }
        public bool ExportLinks { get; set; }
        public bool ExportElementIds { get; set; }
        public bool ConvertElementProperties { get; set; }
        public bool ExportRoomGeometry { get; set; }
        public bool ExportRoomAsAttribute { get; set; }
        public bool ExportUrls { get; set; }
        public bool ExportParts { get; set; }
        public bool ConvertLights { get; set; }
        public bool FindMissingMaterials { get; set; }
        public bool DivideFileIntoLevels { get; set; }
        public NavisworksParameters Parameters { get; set; }
    }
}

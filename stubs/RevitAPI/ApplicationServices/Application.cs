// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The host application session.</summary>
    public class Application
    {
        public string VersionNumber { get; set; } = "2024";
        public string VersionName { get; set; } = "Autodesk Revit 2024";
        public string Username { get; set; } = string.Empty;
        public LanguageType Language { get; set; } = LanguageType.English_USA;
        public string SharedParametersFilename { get; set; } = string.Empty;
        public event System.EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;
        public event System.EventHandler<Autodesk.Revit.DB.Events.DocumentClosedEventArgs> DocumentClosed;
        /// <summary>The appearance library; the stand-in has none.</summary>
        public System.Collections.Generic.IList<Autodesk.Revit.DB.Visual.Asset> GetAssets(Autodesk.Revit.DB.Visual.AssetType assetType) => new System.Collections.Generic.List<Autodesk.Revit.DB.Visual.Asset>();
    }
}

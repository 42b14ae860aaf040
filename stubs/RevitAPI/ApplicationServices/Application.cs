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
        public string VersionBuild { get; set; } = string.Empty;
        /// <summary>Stand-in: the documents open in the session; callers and tests add them.</summary>
        public Autodesk.Revit.DB.DocumentSet Documents { get; } = new Autodesk.Revit.DB.DocumentSet();
        public string SharedParametersFilename { get; set; } = string.Empty;
    }
}

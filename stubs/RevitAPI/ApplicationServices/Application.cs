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
        public Autodesk.Revit.DB.AddInId ActiveAddInId { get; set; } = new Autodesk.Revit.DB.AddInId(System.Guid.Empty);
        /// <summary>Stand-in: the documents open in the session; callers and tests add them.</summary>
        public Autodesk.Revit.DB.DocumentSet Documents { get; } = new Autodesk.Revit.DB.DocumentSet();
        public string SharedParametersFilename { get; set; } = string.Empty;
        /// <summary>The shortest curve the host accepts (1/256 ft).</summary>
        public double ShortCurveTolerance => 0.00256026455729167;
        public event System.EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;
        public event System.EventHandler<Autodesk.Revit.DB.Events.DocumentClosedEventArgs> DocumentClosed;
        public event System.EventHandler<Autodesk.Revit.DB.Events.DocumentClosingEventArgs> DocumentClosing;
        /// <summary>The appearance library; the stand-in has none.</summary>
        public System.Collections.Generic.IList<Autodesk.Revit.DB.Visual.Asset> GetAssets(Autodesk.Revit.DB.Visual.AssetType assetType) => new System.Collections.Generic.List<Autodesk.Revit.DB.Visual.Asset>();
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        private Autodesk.Revit.DB.DefinitionFile _sharedParameters;
        /// <summary>The shared-parameter file named by SharedParametersFilename, held in memory; null when none is named.</summary>
        public Autodesk.Revit.DB.DefinitionFile OpenSharedParameterFile()
        {
        if (string.IsNullOrEmpty(SharedParametersFilename)) return null;
        if (_sharedParameters == null || _sharedParameters.Filename != SharedParametersFilename)
        _sharedParameters = new Autodesk.Revit.DB.DefinitionFile { Filename = SharedParametersFilename };
        return _sharedParameters;
        }
        public string FamilyTemplatePath { get; set; } = string.Empty;
        /// <summary>Stand-in: a new family document in memory, owning an empty family.</summary>
        public Autodesk.Revit.DB.Document NewFamilyDocument(string templateFileName) =>
            new Autodesk.Revit.DB.Document { IsFamilyDocument = true, OwnerFamily = new Autodesk.Revit.DB.Family() };
        public string DefaultProjectTemplate { get; set; } = string.Empty;
        public Autodesk.Revit.DB.Document NewProjectDocument(string templateFileName) => new Autodesk.Revit.DB.Document();
        public Autodesk.Revit.DB.Document NewProjectDocument(Autodesk.Revit.DB.UnitSystem unitSystem) => new Autodesk.Revit.DB.Document();
        public System.Collections.Generic.IDictionary<string, string> GetLibraryPaths() => new System.Collections.Generic.Dictionary<string, string>();
    }
}

// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// An open document held in memory: its models (each with a tree of items), the current
    /// selection and viewpoint. Files are not read: appending one adds an empty model for it.
    /// </summary>
    public class Document
    {
        public string FileName { get; set; } = string.Empty;
        public Units Units { get; set; } = Units.Meters;
        public DocumentModels Models { get; } = new DocumentModels();
        public Selection CurrentSelection { get; } = new Selection();
        public DocumentCurrentViewpoint CurrentViewpoint { get; } = new DocumentCurrentViewpoint();
        public DocumentSavedViewpoints SavedViewpoints { get; } = new DocumentSavedViewpoints();
        public View ActiveView { get; } = new View();

        public bool AppendFile(string fileName)
        {
            Models.Add(new Model { FileName = fileName, SourceFileName = fileName });
            return true;
        }

        /// <summary>Reloading changed files is the host's work: nothing to do here.</summary>
        public void UpdateFiles()
        {
        }
    }
}

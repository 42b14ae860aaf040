// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Reading a model file's header is the host's work: the stand-in reads no file and refuses a missing one.</summary>
    public class BasicFileInfo
    {
        public string Format { get; set; } = string.Empty;
        public DocumentVersion GetDocumentVersion() => null;
        public static BasicFileInfo Extract(string file)
        {
            if (!System.IO.File.Exists(file)) throw new System.IO.FileNotFoundException(file);
            return new BasicFileInfo();
        }
    }
}

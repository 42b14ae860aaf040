// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ImageTypeOptions
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType) { Path = path; UseRelativePath = useRelativePath; SourceType = sourceType; }
        public string Path { get; set; }
        public bool UseRelativePath { get; set; }
        public ImageTypeSource SourceType { get; set; }
    }
}

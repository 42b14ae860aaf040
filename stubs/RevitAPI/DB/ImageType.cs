// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ImageType : ElementType
    {
        public string Path { get; private set; } = string.Empty;
        public static ImageType Create(Document document, ImageTypeOptions options)
            => document.Add(new ImageType { Path = options?.Path ?? string.Empty, Name = System.IO.Path.GetFileName(options?.Path ?? string.Empty) });
    }
}

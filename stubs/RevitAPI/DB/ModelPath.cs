// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ModelPath
    {
        public ModelPath(string path) { Path = path; }
        public string Path { get; }
    }
}

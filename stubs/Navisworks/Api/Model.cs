// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api
{
    /// <summary>One loaded file: its names and the root of its item tree.</summary>
    public class Model
    {
        public string FileName { get; set; } = string.Empty;
        public string SourceFileName { get; set; } = string.Empty;
        public ModelItem RootItem { get; } = new ModelItem();
    }
}

// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api
{
    /// <summary>The running host: its active document (null while none is open) and its version.</summary>
    public static class Application
    {
        /// <summary>Set by the host when it opens a document.</summary>
        public static Document ActiveDocument { get; set; }

        public static ApplicationVersion Version { get; } = new ApplicationVersion();
    }
}

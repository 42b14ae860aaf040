// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api
{
    public class DocumentSavedViewpoints
    {
        /// <summary>The saved viewpoint in use, or null when the camera is not one of them.</summary>
        public SavedItem CurrentSavedViewpoint { get; set; }
    }
}

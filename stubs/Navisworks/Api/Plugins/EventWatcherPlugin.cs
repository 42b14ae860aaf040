// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api.Plugins
{
    /// <summary>A plug-in the host loads at start (OnLoaded) and unloads on exit (OnUnloading).</summary>
    public abstract class EventWatcherPlugin : Plugin
    {
        public abstract void OnLoaded();

        public abstract void OnUnloading();
    }
}

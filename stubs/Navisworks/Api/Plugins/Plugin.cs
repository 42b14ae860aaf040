// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api.Plugins
{
    /// <summary>Base of every plug-in the host creates from a [Plugin] class.</summary>
    public abstract class Plugin
    {
    }
}

// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api.Plugins
{
    /// <summary>How the ribbon shows a command: enabled, checked, and an optional caption.</summary>
    public class CommandState
    {
        public CommandState(bool isEnabled) { IsEnabled = isEnabled; }

        public bool IsEnabled { get; set; }
        public bool IsChecked { get; set; }
        public string OverrideDisplayName { get; set; }
    }
}

// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api.Plugins
{
    /// <summary>A plug-in whose [Command] ids the host puts on the ribbon and routes to ExecuteCommand.</summary>
    public abstract class CommandHandlerPlugin : Plugin
    {
        public abstract int ExecuteCommand(string name, params string[] parameters);

        /// <summary>The host asks this on each ribbon refresh; by default every command is enabled.</summary>
        public virtual CommandState CanExecuteCommand(string name) => new CommandState(true);
    }
}

// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    /// <summary>A command of a CommandHandlerPlugin, by the id its layout file and ExecuteCommand use.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string id) { Id = id; }

        public string Id { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
        public bool CanToggle { get; set; }
    }
}

// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    /// <summary>Marks a class the host creates as a plug-in, named by its name and developer id.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId)
        {
            Name = name;
            DeveloperId = developerId;
        }

        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
    }
}

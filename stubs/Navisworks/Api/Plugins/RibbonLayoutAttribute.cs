// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    /// <summary>Names the ribbon layout file (XAML) shipped beside the plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RibbonLayoutAttribute : Attribute
    {
        public RibbonLayoutAttribute(string resourceName) { ResourceName = resourceName; }

        public string ResourceName { get; }
    }
}

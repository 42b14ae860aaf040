// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    /// <summary>A ribbon tab of the plug-in, by the id its layout file uses.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RibbonTabAttribute : Attribute
    {
        public RibbonTabAttribute(string id) { Id = id; }

        public string Id { get; }
        public string DisplayName { get; set; }
    }
}

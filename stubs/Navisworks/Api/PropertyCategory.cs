// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api
{
    /// <summary>A named group of an item's properties (for example the ids a Revit export writes).</summary>
    public class PropertyCategory
    {
        public PropertyCategory(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public List<DataProperty> Properties { get; } = new List<DataProperty>();
    }
}

// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public class PropertyCategoryCollection : Collection<PropertyCategory>
    {
        /// <summary>The property with these internal names, or null.</summary>
        public DataProperty FindPropertyByName(string categoryName, string propertyName)
            => this.Where(c => c.Name == categoryName).SelectMany(c => c.Properties).FirstOrDefault(p => p.Name == propertyName);

        /// <summary>The property with these display names, or null.</summary>
        public DataProperty FindPropertyByDisplayName(string categoryDisplayName, string propertyDisplayName)
            => this.Where(c => c.DisplayName == categoryDisplayName).SelectMany(c => c.Properties).FirstOrDefault(p => p.DisplayName == propertyDisplayName);
    }
}

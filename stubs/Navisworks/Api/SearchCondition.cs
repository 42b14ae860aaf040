// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
using System;

namespace Autodesk.Navisworks.Api
{
    public class SearchCondition
    {
        private readonly Func<ModelItem, bool> _test;

        private SearchCondition(Func<ModelItem, bool> test) { _test = test; }

        internal bool Matches(ModelItem item) => _test(item);

        public static SearchCondition HasPropertyByName(string categoryName, string propertyName)
            => new SearchCondition(i => i.PropertyCategories.FindPropertyByName(categoryName, propertyName) != null);

        public static SearchCondition HasPropertyByDisplayName(string categoryDisplayName, string propertyDisplayName)
            => new SearchCondition(i => i.PropertyCategories.FindPropertyByDisplayName(categoryDisplayName, propertyDisplayName) != null);
    }
}

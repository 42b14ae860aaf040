// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    /// <summary>Finds the items of a selection (or of the whole document) that meet every condition.</summary>
    public class Search
    {
        public Selection Selection { get; } = new Selection();
        public SearchConditionCollection SearchConditions { get; } = new SearchConditionCollection();

        public ModelItemCollection FindAll(Document document, bool searchHiddenItems)
        {
            var items = Selection.All
                ? document.Models.SelectMany(m => m.RootItem.DescendantsAndSelf)
                : Selection.SelectedItems.SelectMany(i => i.DescendantsAndSelf);
            var result = new ModelItemCollection();
            foreach (var i in items.Where(i => SearchConditions.All(c => c.Matches(i)))) result.Add(i);
            return result;
        }
    }
}

// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api
{
    /// <summary>A set of items; SelectAll stands for every item of the document searched.</summary>
    public class Selection
    {
        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();

        internal bool All { get; private set; }

        public void SelectAll()
        {
            All = true;
            SelectedItems.Clear();
        }

        public void CopyFrom(IEnumerable<ModelItem> items)
        {
            All = false;
            SelectedItems.Clear();
            foreach (var i in items) SelectedItems.Add(i);
        }
    }
}

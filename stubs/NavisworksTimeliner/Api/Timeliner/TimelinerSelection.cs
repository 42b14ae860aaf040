// Stand-in for the Navisworks host API, TimeLiner (see README, 'Stand-ins'): only what the plug-in calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.Navisworks.Api.Timeliner
{
    /// <summary>The items a task builds (or demolishes) in the simulation.</summary>
    public class TimelinerSelection
    {
        private readonly List<ModelItem> _items = new List<ModelItem>();

        public ReadOnlyCollection<ModelItem> Items => _items.AsReadOnly();

        public void CopyFrom(ModelItemCollection items)
        {
            _items.Clear();
            _items.AddRange(items);
        }
    }
}

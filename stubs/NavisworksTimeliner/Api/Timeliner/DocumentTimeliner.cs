// Stand-in for the Navisworks host API, TimeLiner (see README, 'Stand-ins'): only what the plug-in calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.Navisworks.Api.Timeliner
{
    /// <summary>The document's task list.</summary>
    public class DocumentTimeliner
    {
        private readonly List<TimelinerTask> _tasks = new List<TimelinerTask>();

        public ReadOnlyCollection<TimelinerTask> Tasks => _tasks.AsReadOnly();

        /// <summary>Replaces the whole task list.</summary>
        public void TasksCopyFrom(IEnumerable<TimelinerTask> tasks)
        {
            _tasks.Clear();
            _tasks.AddRange(tasks);
        }
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class KeyBasedTreeEntries : IEnumerable<KeyBasedTreeEntry>
    {
        public List<KeyBasedTreeEntry> Entries { get; } = new List<KeyBasedTreeEntry>();
        public IEnumerator<KeyBasedTreeEntry> GetEnumerator() => Entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

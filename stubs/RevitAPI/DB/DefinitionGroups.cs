// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public DefinitionGroup this[string name] => _groups.Find(g => g.Name == name);
        public DefinitionGroup get_Item(string name) => this[name];
        public DefinitionGroup Create(string name) { var g = new DefinitionGroup { Name = name }; _groups.Add(g); return g; }
        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

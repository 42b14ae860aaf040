// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _index = -1;
        public DefinitionBindingMapIterator(IEnumerable<KeyValuePair<Definition, Binding>> items) { _items = new List<KeyValuePair<Definition, Binding>>(items); }
        public void Reset() => _index = -1;
        public bool MoveNext() => ++_index < _items.Count;
        public Definition Key => _items[_index].Key;
        public object Current => _items[_index].Value;
    }
}

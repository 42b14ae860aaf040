// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The document's parameter bindings, by definition.</summary>
    public class BindingMap
    {
        private readonly Dictionary<Definition, Binding> _map = new Dictionary<Definition, Binding>();
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Binding this[Definition key] => key != null && _map.TryGetValue(key, out var b) ? b : null;
        public Binding get_Item(Definition key) => this[key];
        public bool Insert(Definition key, Binding item) => Insert(key, item, null);
        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, null);
        /// <summary>
        /// Every Insert and ReInsert overload drops the group argument, so no grouping is kept,
        /// while Revit files the bound parameter under that group.
        /// </summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId) { if (key == null || _map.ContainsKey(key)) return false; _map[key] = item; return true; }
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId) { if (key == null) return false; _map[key] = item; return true; }
        public bool Insert(Definition key, Binding item, BuiltInParameterGroup parameterGroup) => Insert(key, item, (ForgeTypeId)null);
        public bool ReInsert(Definition key, Binding item, BuiltInParameterGroup parameterGroup) => ReInsert(key, item, (ForgeTypeId)null);
        public bool Remove(Definition key) => key != null && _map.Remove(key);
        public bool Contains(Definition key) => key != null && _map.ContainsKey(key);
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_map);
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> _items = new List<Definition>();
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Definition this[string name] => _items.Find(d => d.Name == name);
        public Definition get_Item(string name) => this[name];
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            // Only the name and GUID are copied, and the data type stays empty; Revit's definition
            // takes its data type from the options.
            var d = new ExternalDefinition { Name = options.Name, GUID = options.GUID };
            _items.Add(d);
            return d;
        }
        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

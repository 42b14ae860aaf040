// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> _items = new List<Connector>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Connector connector) => _items.Contains(connector);
        public bool Insert(Connector connector) { if (_items.Contains(connector)) return false; _items.Add(connector); return true; }
        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

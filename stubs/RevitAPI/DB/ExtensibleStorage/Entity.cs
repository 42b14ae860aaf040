// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Data of one schema attached to an element; the stand-in keeps the values by field name.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(Field field, T value) => _values[field.FieldName] = value;
        public void Set<T>(string fieldName, T value) => _values[fieldName] = value;
        public T Get<T>(string fieldName) => _values.TryGetValue(fieldName, out var v) ? (T)v : default;
        public T Get<T>(Field field) => _values.TryGetValue(field.FieldName, out var v) ? (T)v : default;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// Vendor id and access levels are ignored here, though Revit stores and enforces them.
    /// </summary>
    public class SchemaBuilder
    {
        private readonly Schema _schema;
        public SchemaBuilder(System.Guid guid) { _schema = new Schema(guid); }
        public SchemaBuilder SetSchemaName(string name) { _schema.SchemaName = name; return this; }
        public SchemaBuilder SetVendorId(string vendorId) => this;
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public SchemaBuilder AddSimpleField(string fieldName, System.Type fieldType) { _schema.Fields.Add(new Field(fieldName, fieldType)); return this; }
        public SchemaBuilder AddArrayField(string fieldName, System.Type fieldType) { _schema.Fields.Add(new Field(fieldName, typeof(System.Collections.Generic.IList<>).MakeGenericType(fieldType))); return this; }
        public SchemaBuilder AddMapField(string fieldName, System.Type keyType, System.Type valueType) { _schema.Fields.Add(new Field(fieldName, typeof(System.Collections.Generic.IDictionary<,>).MakeGenericType(keyType, valueType))); return this; }
        /// <summary>Registers the schema for the session, so Schema.Lookup finds it.</summary>
        public Schema Finish() { Schema.Register(_schema); return _schema; }
    }
}

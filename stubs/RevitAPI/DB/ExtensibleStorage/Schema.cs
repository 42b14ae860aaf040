// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>A schema registered for the session; Lookup finds it by GUID.</summary>
    public class Schema
    {
        private static readonly System.Collections.Generic.Dictionary<System.Guid, Schema> Registered = new System.Collections.Generic.Dictionary<System.Guid, Schema>();
        internal Schema(System.Guid guid) { GUID = guid; }
        public System.Guid GUID { get; }
        public string SchemaName { get; internal set; } = string.Empty;
        internal System.Collections.Generic.List<Field> Fields { get; } = new System.Collections.Generic.List<Field>();
        internal static void Register(Schema schema) => Registered[schema.GUID] = schema;
        public static Schema Lookup(System.Guid guid) => Registered.TryGetValue(guid, out var s) ? s : null;
        public Field GetField(string fieldName) => Fields.Find(f => f.FieldName == fieldName);
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Field
    {
        public Field(string name, System.Type valueType) { FieldName = name; ValueType = valueType; }
        public string FieldName { get; }
        public System.Type ValueType { get; }
    }
}

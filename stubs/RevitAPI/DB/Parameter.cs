// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A named value of an element; holds what was last set.</summary>
    public class Parameter
    {
        public Parameter() { }
        public Parameter(string name, StorageType storageType) { Definition = new Definition { Name = name }; StorageType = storageType; }
    
        public Definition Definition { get; set; } = new Definition();
        public StorageType StorageType { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsShared { get; set; }
        public bool HasValue => _value != null;
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
    
        private object _value;

    internal Parameter Copy() => new Parameter { Definition = Definition, StorageType = StorageType, IsReadOnly = IsReadOnly, Id = Id, _value = _value };
    
        public double AsDouble() => _value is double d ? d : 0.0;
        public int AsInteger() => _value is int i ? i : 0;
        public string AsString() => _value as string;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        public string AsValueString() => _value?.ToString();
    
        /// <summary>
        /// Stores the value whatever the StorageType, so the matching As method then reads 0 or
        /// null; Revit returns false on a type mismatch.
        /// </summary>
        public bool Set(double value) { if (IsReadOnly) return false; _value = value; return true; }
        public bool Set(int value) { if (IsReadOnly) return false; _value = value; return true; }
        public bool Set(string value) { if (IsReadOnly) return false; _value = value; return true; }
        public bool Set(ElementId value) { if (IsReadOnly) return false; _value = value; return true; }
        /// <summary>
        /// Keeps the raw text rather than parsing it in the parameter's units, so AsDouble
        /// afterwards gives 0.
        /// </summary>
        public bool SetValueString(string valueString) { if (IsReadOnly) return false; _value = valueString; return true; }
        public ForgeTypeId UnitType { get; set; } = new ForgeTypeId(string.Empty);
        public ForgeTypeId GetUnitTypeId() => UnitType;
        public System.Guid GUID { get; set; }
    }
}

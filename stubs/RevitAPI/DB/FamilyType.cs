// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A type of the family being edited; the stand-in keeps its values by parameter name.</summary>
    public class FamilyType
    {
        public FamilyType(string name) { Name = name; }
        public string Name { get; set; }
        public System.Collections.Generic.Dictionary<string, object> Values { get; } = new System.Collections.Generic.Dictionary<string, object>();
        public bool HasValue(FamilyParameter familyParameter) => Values.ContainsKey(familyParameter.Definition.Name);
        public double? AsDouble(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter.Definition.Name, out var v) && v is double d ? d : (double?)null;
        public int? AsInteger(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter.Definition.Name, out var v) && v is int i ? i : (int?)null;
        public string AsString(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter.Definition.Name, out var v) ? v as string : null;
        public ElementId AsElementId(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter.Definition.Name, out var v) ? v as ElementId : null;
    }
}

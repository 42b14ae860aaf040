// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A type of the family being edited; the stand-in keeps its values by parameter name.</summary>
    public class FamilyType
    {
        public FamilyType(string name) { Name = name; }
        public string Name { get; }
        public System.Collections.Generic.Dictionary<string, object> Values { get; } = new System.Collections.Generic.Dictionary<string, object>();
    }
}

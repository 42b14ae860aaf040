// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {
        public string FamilyName { get; set; } = string.Empty;
        /// <summary>Stand-in: a copy of the type put into the same document.</summary>
        public ElementType Duplicate(string name) { var copy = (ElementType)MemberwiseClone(); copy.Name = name; copy.Parameters = new ParameterSet(); foreach (var p in Parameters) copy.Parameters.Add(p.Copy()); return Document.Add(copy); }
    }
}

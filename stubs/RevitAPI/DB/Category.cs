// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Category
    {
        public Category(BuiltInCategory builtInCategory, string name) { BuiltInCategory = builtInCategory; Name = name; Id = new ElementId(builtInCategory); }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
    }
}

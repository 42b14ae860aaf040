// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class CategoryNameMap : System.Collections.Generic.List<Category>
    {
        public Category get_Item(string name) => Find(c => c.Name == name);
    }
}

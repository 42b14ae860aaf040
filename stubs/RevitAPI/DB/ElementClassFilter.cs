// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ElementClassFilter : ElementFilter
    {
        private readonly System.Type _type;
        public ElementClassFilter(System.Type type) { _type = type; }
        public override bool PassesFilter(Element element) => element != null && _type.IsInstanceOfType(element);
    }
}

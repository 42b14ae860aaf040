// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter _first, _second;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { _first = filter1; _second = filter2; }
        public override bool PassesFilter(Element element) => _first.PassesFilter(element) || _second.PassesFilter(element);
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ElementParameterFilter : ElementFilter
    {
        public ElementParameterFilter(FilterRule rule) { Rule = rule; }
        public FilterRule Rule { get; }

        /// <summary>Equals rules compare the parameter's text; other rule kinds are not evaluated here.</summary>
        public override bool PassesFilter(Element element)
        {
            foreach (var p in element.Parameters)
                if (p.Id == Rule.ParameterId)
                    return Rule.Kind == "Equals" && (p.AsString() ?? p.AsValueString()) == Rule.Value;
            return false;
        }
    }
}

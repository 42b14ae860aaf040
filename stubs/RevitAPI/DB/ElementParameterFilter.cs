// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: the rules are kept, not evaluated (that is the host's work), so no element passes.</summary>
    public class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule) { _rules = new List<FilterRule> { rule }; }
        public ElementParameterFilter(IList<FilterRule> rules) { _rules = new List<FilterRule>(rules); }
        public IList<FilterRule> GetRules() => _rules;
        public override bool PassesFilter(Element element) => false;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FilterInverseRule : FilterRule
    {
        private readonly FilterRule _inner;
        public FilterInverseRule(FilterRule innerRule) : base(innerRule.ParameterId, "Not" + innerRule.Kind, innerRule.Value) { _inner = innerRule; }
        public FilterRule GetInnerRule() => _inner;
    }
}

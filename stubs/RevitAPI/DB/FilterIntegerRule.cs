// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FilterIntegerRule : FilterRule
    {
        private readonly FilterNumericRuleEvaluator _evaluator;
        public FilterIntegerRule(ElementId parameter, FilterNumericRuleEvaluator evaluator, int ruleValue)
            : base(parameter, evaluator?.GetType().Name, ruleValue.ToString(System.Globalization.CultureInfo.InvariantCulture))
        { _evaluator = evaluator; RuleValue = ruleValue; }
        public int RuleValue { get; }
        public FilterNumericRuleEvaluator GetEvaluator() => _evaluator;
    }
}

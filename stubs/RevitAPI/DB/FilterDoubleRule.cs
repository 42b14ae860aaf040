// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FilterDoubleRule : FilterRule
    {
        private readonly FilterNumericRuleEvaluator _evaluator;
        public FilterDoubleRule(ElementId parameter, FilterNumericRuleEvaluator evaluator, double ruleValue, double epsilon)
            : base(parameter, evaluator?.GetType().Name, ruleValue.ToString(System.Globalization.CultureInfo.InvariantCulture))
        { _evaluator = evaluator; RuleValue = ruleValue; Epsilon = epsilon; }
        public double RuleValue { get; }
        public double Epsilon { get; }
        public FilterNumericRuleEvaluator GetEvaluator() => _evaluator;
    }
}

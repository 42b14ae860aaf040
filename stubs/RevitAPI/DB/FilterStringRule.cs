// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FilterStringRule : FilterRule
    {
        private readonly FilterStringRuleEvaluator _evaluator;
        public FilterStringRule(ElementId parameter, FilterStringRuleEvaluator evaluator, string ruleString) : base(parameter, evaluator?.GetType().Name, ruleString)
        { _evaluator = evaluator; RuleString = ruleString; }
        public string RuleString { get; }
        public FilterStringRuleEvaluator GetEvaluator() => _evaluator;
    }
}

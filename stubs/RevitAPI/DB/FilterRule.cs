// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FilterRule
    {
        public FilterRule(ElementId parameterId, string kind, string value) { ParameterId = parameterId; Kind = kind; Value = value; }
        public ElementId ParameterId { get; }
        public string Kind { get; }
        public string Value { get; }
        public ElementId GetRuleParameter() => ParameterId;
    }
}

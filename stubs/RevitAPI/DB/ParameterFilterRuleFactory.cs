// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateBeginsWithRule(ElementId parameter, string value) => new FilterRule(parameter, "BeginsWith", value);
        public static FilterRule CreateNotBeginsWithRule(ElementId parameter, string value) => new FilterRule(parameter, "NotBeginsWith", value);
        public static FilterRule CreateEndsWithRule(ElementId parameter, string value) => new FilterRule(parameter, "EndsWith", value);
        public static FilterRule CreateContainsRule(ElementId parameter, string value) => new FilterRule(parameter, "Contains", value);
        public static FilterRule CreateNotContainsRule(ElementId parameter, string value) => new FilterRule(parameter, "NotContains", value);
        public static FilterRule CreateEqualsRule(ElementId parameter, string value) => new FilterRule(parameter, "Equals", value);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, string value) => new FilterRule(parameter, "NotEquals", value);
        public static FilterRule CreateBeginsWithRule(ElementId parameter, string value, bool caseSensitive) => CreateBeginsWithRule(parameter, value);
        public static FilterRule CreateNotBeginsWithRule(ElementId parameter, string value, bool caseSensitive) => CreateNotBeginsWithRule(parameter, value);
        public static FilterRule CreateEndsWithRule(ElementId parameter, string value, bool caseSensitive) => CreateEndsWithRule(parameter, value);
        public static FilterRule CreateContainsRule(ElementId parameter, string value, bool caseSensitive) => CreateContainsRule(parameter, value);
        public static FilterRule CreateNotContainsRule(ElementId parameter, string value, bool caseSensitive) => CreateNotContainsRule(parameter, value);
        public static FilterRule CreateEqualsRule(ElementId parameter, string value, bool caseSensitive) => CreateEqualsRule(parameter, value);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, string value, bool caseSensitive) => CreateNotEqualsRule(parameter, value);
    }
}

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
        /// <summary>
        /// These overloads drop caseSensitive and forward to the two-argument forms, so all of them
        /// match one way, while Revit honours the flag.
        /// </summary>
        public static FilterRule CreateBeginsWithRule(ElementId parameter, string value, bool caseSensitive) => CreateBeginsWithRule(parameter, value);
        public static FilterRule CreateNotBeginsWithRule(ElementId parameter, string value, bool caseSensitive) => CreateNotBeginsWithRule(parameter, value);
        public static FilterRule CreateEndsWithRule(ElementId parameter, string value, bool caseSensitive) => CreateEndsWithRule(parameter, value);
        public static FilterRule CreateContainsRule(ElementId parameter, string value, bool caseSensitive) => CreateContainsRule(parameter, value);
        public static FilterRule CreateNotContainsRule(ElementId parameter, string value, bool caseSensitive) => CreateNotContainsRule(parameter, value);
        public static FilterRule CreateEqualsRule(ElementId parameter, string value, bool caseSensitive) => CreateEqualsRule(parameter, value);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, string value, bool caseSensitive) => CreateNotEqualsRule(parameter, value);
        /// <summary>
        /// caseSensitive is ignored here and in the four string comparison rules below, unlike
        /// Revit, where it sets how text is compared.
        /// </summary>
        public static FilterRule CreateNotEndsWithRule(ElementId parameter, string value, bool caseSensitive) => new FilterInverseRule(new FilterStringRule(parameter, new FilterStringEndsWith(), value));
        public static FilterRule CreateGreaterRule(ElementId parameter, string value, bool caseSensitive) => new FilterStringRule(parameter, new FilterStringGreater(), value);
        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, string value, bool caseSensitive) => new FilterStringRule(parameter, new FilterStringGreaterOrEqual(), value);
        public static FilterRule CreateLessRule(ElementId parameter, string value, bool caseSensitive) => new FilterStringRule(parameter, new FilterStringLess(), value);
        public static FilterRule CreateLessOrEqualRule(ElementId parameter, string value, bool caseSensitive) => new FilterStringRule(parameter, new FilterStringLessOrEqual(), value);
        public static FilterRule CreateHasValueParameterRule(ElementId parameter) => new HasValueFilterRule(parameter);
        public static FilterRule CreateHasNoValueParameterRule(ElementId parameter) => new HasNoValueFilterRule(parameter);
        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(parameter, new FilterNumericEquals(), value, epsilon);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, double value, double epsilon) => new FilterInverseRule(new FilterDoubleRule(parameter, new FilterNumericEquals(), value, epsilon));
        public static FilterRule CreateGreaterRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(parameter, new FilterNumericGreater(), value, epsilon);
        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(parameter, new FilterNumericGreaterOrEqual(), value, epsilon);
        public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(parameter, new FilterNumericLess(), value, epsilon);
        public static FilterRule CreateLessOrEqualRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(parameter, new FilterNumericLessOrEqual(), value, epsilon);
        /// <summary>
        /// The id is turned into its integer value in an integer rule, while Revit builds an
        /// element-id rule for this overload.
        /// </summary>
        public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) => CreateEqualsRule(parameter, value.IntegerValue);
        public static FilterRule CreateEqualsRule(ElementId parameter, int value) => new FilterIntegerRule(parameter, new FilterNumericEquals(), value);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, int value) => new FilterInverseRule(new FilterIntegerRule(parameter, new FilterNumericEquals(), value));
        public static FilterRule CreateGreaterRule(ElementId parameter, int value) => new FilterIntegerRule(parameter, new FilterNumericGreater(), value);
        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, int value) => new FilterIntegerRule(parameter, new FilterNumericGreaterOrEqual(), value);
        public static FilterRule CreateLessRule(ElementId parameter, int value) => new FilterIntegerRule(parameter, new FilterNumericLess(), value);
        public static FilterRule CreateLessOrEqualRule(ElementId parameter, int value) => new FilterIntegerRule(parameter, new FilterNumericLessOrEqual(), value);
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.ParameterFilterRuleFactory, the rules of view filters.
namespace Autodesk.Revit.DB
{
    public static class ParameterFilterRuleFactory
    {
        private static ParameterValueProvider P(ElementId parameter) => new ParameterValueProvider(parameter);

        public static FilterRule CreateEqualsRule(ElementId parameter, string value) => new FilterStringRule(P(parameter), new FilterStringEquals(), value);
        public static FilterRule CreateEqualsRule(ElementId parameter, int value) => new FilterIntegerRule(P(parameter), new FilterNumericEquals(), value);
        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(P(parameter), new FilterNumericEquals(), value, epsilon);
        public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) => new FilterElementIdRule(P(parameter), new FilterNumericEquals(), value);

        public static FilterRule CreateNotEqualsRule(ElementId parameter, string value) => new FilterInverseRule(CreateEqualsRule(parameter, value));
        public static FilterRule CreateNotEqualsRule(ElementId parameter, int value) => new FilterInverseRule(CreateEqualsRule(parameter, value));
        public static FilterRule CreateNotEqualsRule(ElementId parameter, double value, double epsilon) => new FilterInverseRule(CreateEqualsRule(parameter, value, epsilon));
        public static FilterRule CreateNotEqualsRule(ElementId parameter, ElementId value) => new FilterInverseRule(CreateEqualsRule(parameter, value));

        public static FilterRule CreateContainsRule(ElementId parameter, string value) => new FilterStringRule(P(parameter), new FilterStringContains(), value);
        public static FilterRule CreateNotContainsRule(ElementId parameter, string value) => new FilterInverseRule(CreateContainsRule(parameter, value));

        public static FilterRule CreateHasValueParameterRule(ElementId parameter) => new HasValueFilterRule(parameter);
        public static FilterRule CreateHasNoValueParameterRule(ElementId parameter) => new HasNoValueFilterRule(parameter);
    }
}

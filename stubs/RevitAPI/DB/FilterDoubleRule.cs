// Stand-in for Revit's API: Autodesk.Revit.DB.FilterDoubleRule, a double parameter against a value within Epsilon.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A difference within Epsilon counts as equal. Parameters that are not doubles or have no
    /// value never pass.
    /// </summary>
    public class FilterDoubleRule : FilterNumericValueRule
    {
        public FilterDoubleRule(ParameterValueProvider valueProvider, FilterNumericRuleEvaluator evaluator, double ruleValue, double epsilon)
            : base(valueProvider, evaluator)
        {
            RuleValue = ruleValue;
            Epsilon = epsilon;
        }

        public double RuleValue { get; set; }
        public double Epsilon { get; set; }

        internal override bool ElementPasses(Element element)
        {
            var p = ValueProvider.Find(element);
            if (p == null || p.StorageType != StorageType.Double || !p.HasValue) return false;
            double d = p.AsDouble() - RuleValue;
            return Compare(Math.Abs(d) <= Epsilon ? 0 : Math.Sign(d));
        }
    }
}

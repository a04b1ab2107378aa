// Stand-in for Revit's API: Autodesk.Revit.DB.FilterIntegerRule, an integer parameter against a value.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A missing, non-integer or valueless parameter never passes.
    /// </summary>
    public class FilterIntegerRule : FilterNumericValueRule
    {
        public FilterIntegerRule(ParameterValueProvider valueProvider, FilterNumericRuleEvaluator evaluator, int ruleValue)
            : base(valueProvider, evaluator)
        {
            RuleValue = ruleValue;
        }

        public int RuleValue { get; set; }

        internal override bool ElementPasses(Element element)
        {
            var p = ValueProvider.Find(element);
            return p != null && p.StorageType == StorageType.Integer && p.HasValue && Compare(p.AsInteger().CompareTo(RuleValue));
        }
    }
}

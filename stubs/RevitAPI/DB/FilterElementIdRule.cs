// Stand-in for Revit's API: Autodesk.Revit.DB.FilterElementIdRule, an element id parameter against an id.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Compares the ids' values. A missing, non-id or valueless parameter never passes.
    /// </summary>
    public class FilterElementIdRule : FilterNumericValueRule
    {
        public FilterElementIdRule(ParameterValueProvider valueProvider, FilterNumericRuleEvaluator evaluator, ElementId ruleValue)
            : base(valueProvider, evaluator)
        {
            RuleValue = ruleValue;
        }

        public ElementId RuleValue { get; set; }

        internal override bool ElementPasses(Element element)
        {
            var p = ValueProvider.Find(element);
            return p != null && p.StorageType == StorageType.ElementId && p.HasValue && Compare(p.AsElementId().Value.CompareTo(RuleValue.Value));
        }
    }
}

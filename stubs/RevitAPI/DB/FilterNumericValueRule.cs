// Stand-in for Revit's API: Autodesk.Revit.DB.FilterNumericValueRule, a rule comparing a number with an evaluator.
namespace Autodesk.Revit.DB
{
    public abstract class FilterNumericValueRule : FilterValueRule
    {
        private readonly FilterNumericRuleEvaluator _evaluator;

        protected FilterNumericValueRule(ParameterValueProvider valueProvider, FilterNumericRuleEvaluator evaluator) : base(valueProvider)
        {
            _evaluator = evaluator;
        }

        public FilterNumericRuleEvaluator GetEvaluator() => _evaluator;

        internal bool Compare(int sign) => _evaluator.Accepts(sign);
    }
}

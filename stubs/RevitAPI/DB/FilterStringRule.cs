// Stand-in for Revit's API: Autodesk.Revit.DB.FilterStringRule, a string parameter against text (case-insensitive, as Revit 2023+).
namespace Autodesk.Revit.DB
{
    public class FilterStringRule : FilterValueRule
    {
        private readonly FilterStringRuleEvaluator _evaluator;

        /// <summary>
        /// Null arguments are accepted here, unlike Revit, which throws ArgumentNullException.
        /// </summary>
        public FilterStringRule(ParameterValueProvider valueProvider, FilterStringRuleEvaluator evaluator, string ruleString) : base(valueProvider)
        {
            _evaluator = evaluator;
            RuleString = ruleString;
        }

        public string RuleString { get; set; }

        public FilterStringRuleEvaluator GetEvaluator() => _evaluator;

        internal override bool ElementPasses(Element element)
        {
            var p = ValueProvider.Find(element);
            if (p == null || p.StorageType != StorageType.String) return false;
            return _evaluator.Accepts(p.AsString() ?? string.Empty, RuleString ?? string.Empty);
        }
    }
}

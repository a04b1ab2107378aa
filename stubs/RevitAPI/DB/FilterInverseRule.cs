// Stand-in for Revit's API: Autodesk.Revit.DB.FilterInverseRule, the opposite of another rule.
namespace Autodesk.Revit.DB
{
    public class FilterInverseRule : FilterRule
    {
        private readonly FilterRule _inner;

        public FilterInverseRule(FilterRule innerRule) { _inner = innerRule; }

        public FilterRule GetInnerRule() => _inner;

        internal override ElementId RuleParameter => _inner.RuleParameter;

        internal override bool ElementPasses(Element element) => !_inner.ElementPasses(element);
    }
}

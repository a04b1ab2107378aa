// Stand-in for Revit's API: Autodesk.Revit.DB.ElementParameterFilter, elements whose parameters pass every rule.
namespace Autodesk.Revit.DB
{
    public class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> _rules;

        public ElementParameterFilter(FilterRule rule, bool inverted = false) : this(new List<FilterRule> { rule }, inverted) { }

        public ElementParameterFilter(IList<FilterRule> rules, bool inverted = false) : base(inverted) { _rules = rules.ToList(); }

        public IList<FilterRule> GetRules() => _rules.ToList();

        internal override bool Matches(Element element) => _rules.All(r => r.ElementPasses(element));
    }
}

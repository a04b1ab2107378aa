// Stand-in for Revit's API: Autodesk.Revit.DB.FilterValueRule, the base of rules that compare a parameter's value.
namespace Autodesk.Revit.DB
{
    public abstract class FilterValueRule : FilterRule
    {
        protected FilterValueRule(ParameterValueProvider valueProvider) { ValueProvider = valueProvider; }

        internal ParameterValueProvider ValueProvider { get; }

        internal override ElementId RuleParameter => ValueProvider.Parameter;
    }
}

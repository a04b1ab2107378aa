// Stand-in for Revit's API: Autodesk.Revit.DB.FilterRule, a test on one parameter of an element.
namespace Autodesk.Revit.DB
{
    public abstract class FilterRule
    {
        /// <summary>Stand-in only: whether the element passes the rule.</summary>
        internal abstract bool ElementPasses(Element element);

        public ElementId GetRuleParameter() => RuleParameter;

        internal virtual ElementId RuleParameter => ElementId.InvalidElementId;

        /// <summary>The element's parameter with this id (a built-in parameter's negative id, or a parameter element's id).</summary>
        internal static Parameter Find(Element element, ElementId parameterId) =>
            element == null ? null : element.ParameterList.FirstOrDefault(p => p.Id == parameterId);
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.HasNoValueFilterRule, elements whose parameter exists without a value.
namespace Autodesk.Revit.DB
{
    public class HasNoValueFilterRule : FilterValueRule
    {
        public HasNoValueFilterRule(ElementId parameter) : base(new ParameterValueProvider(parameter)) { }

        internal override bool ElementPasses(Element element) => ValueProvider.Find(element) is Parameter p && !p.HasValue;
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.HasValueFilterRule, elements whose parameter has a value.
namespace Autodesk.Revit.DB
{
    public class HasValueFilterRule : FilterValueRule
    {
        public HasValueFilterRule(ElementId parameter) : base(new ParameterValueProvider(parameter)) { }

        internal override bool ElementPasses(Element element) => ValueProvider.Find(element)?.HasValue == true;
    }
}

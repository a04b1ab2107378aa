// Stand-in for Revit's API: Autodesk.Revit.DB.ParameterValueProvider, the parameter a value rule reads.
namespace Autodesk.Revit.DB
{
    public class ParameterValueProvider
    {
        public ParameterValueProvider(ElementId parameter) { Parameter = parameter; }

        public ElementId Parameter { get; set; }

        internal Parameter Find(Element element) => FilterRule.Find(element, Parameter);
    }
}

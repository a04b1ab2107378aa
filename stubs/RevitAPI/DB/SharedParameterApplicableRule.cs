// Stand-in for Revit's API: Autodesk.Revit.DB.SharedParameterApplicableRule, elements that have a shared parameter of this name.
namespace Autodesk.Revit.DB
{
    public class SharedParameterApplicableRule : FilterRule
    {
        public SharedParameterApplicableRule(string parameterName) { ParameterName = parameterName; }

        public string ParameterName { get; set; }

        internal override bool ElementPasses(Element element) =>
            element != null && element.ParameterList.Any(p => p.IsShared && p.Definition.Name == ParameterName);
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.FilterStringEquals.
namespace Autodesk.Revit.DB
{
    public class FilterStringEquals : FilterStringRuleEvaluator
    {
        internal override bool Accepts(string value, string rule) => Compare(value, rule) == 0;
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.FilterStringLessOrEqual.
namespace Autodesk.Revit.DB
{
    public class FilterStringLessOrEqual : FilterStringRuleEvaluator
    {
        internal override bool Accepts(string value, string rule) => Compare(value, rule) <= 0;
    }
}

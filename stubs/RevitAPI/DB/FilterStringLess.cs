// Stand-in for Revit's API: Autodesk.Revit.DB.FilterStringLess.
namespace Autodesk.Revit.DB
{
    public class FilterStringLess : FilterStringRuleEvaluator
    {
        internal override bool Accepts(string value, string rule) => Compare(value, rule) < 0;
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.FilterStringGreaterOrEqual.
namespace Autodesk.Revit.DB
{
    public class FilterStringGreaterOrEqual : FilterStringRuleEvaluator
    {
        internal override bool Accepts(string value, string rule) => Compare(value, rule) >= 0;
    }
}

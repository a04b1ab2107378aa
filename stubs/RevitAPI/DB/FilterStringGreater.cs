// Stand-in for Revit's API: Autodesk.Revit.DB.FilterStringGreater.
namespace Autodesk.Revit.DB
{
    public class FilterStringGreater : FilterStringRuleEvaluator
    {
        internal override bool Accepts(string value, string rule) => Compare(value, rule) > 0;
    }
}

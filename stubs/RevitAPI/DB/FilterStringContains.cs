// Stand-in for Revit's API: Autodesk.Revit.DB.FilterStringContains.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Matching ignores case.
    /// </summary>
    public class FilterStringContains : FilterStringRuleEvaluator
    {
        internal override bool Accepts(string value, string rule) => value.IndexOf(rule, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

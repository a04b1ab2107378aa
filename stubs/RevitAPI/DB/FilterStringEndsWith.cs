// Stand-in for Revit's API: Autodesk.Revit.DB.FilterStringEndsWith.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Matching ignores case.
    /// </summary>
    public class FilterStringEndsWith : FilterStringRuleEvaluator
    {
        internal override bool Accepts(string value, string rule) => value.EndsWith(rule, StringComparison.OrdinalIgnoreCase);
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.FilterStringBeginsWith.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Matching ignores case.
    /// </summary>
    public class FilterStringBeginsWith : FilterStringRuleEvaluator
    {
        internal override bool Accepts(string value, string rule) => value.StartsWith(rule, StringComparison.OrdinalIgnoreCase);
    }
}

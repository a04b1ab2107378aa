// Stand-in for Revit's API: Autodesk.Revit.DB.FilterStringRuleEvaluator, how a string rule compares (ignoring case).
namespace Autodesk.Revit.DB
{
    public abstract class FilterStringRuleEvaluator
    {
        /// <summary>Stand-in only: whether the parameter's text passes against the rule's text.</summary>
        internal abstract bool Accepts(string value, string rule);

        internal static int Compare(string value, string rule) => string.Compare(value, rule, StringComparison.OrdinalIgnoreCase);
    }
}

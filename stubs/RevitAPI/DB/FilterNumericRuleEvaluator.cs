// Stand-in for Revit's API: Autodesk.Revit.DB.FilterNumericRuleEvaluator, how a numeric rule compares (given value minus rule value).
namespace Autodesk.Revit.DB
{
    public abstract class FilterNumericRuleEvaluator
    {
        /// <summary>Stand-in only: whether a comparison with this sign passes.</summary>
        internal abstract bool Accepts(int sign);
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.FilterNumericLessOrEqual.
namespace Autodesk.Revit.DB
{
    public class FilterNumericLessOrEqual : FilterNumericRuleEvaluator
    {
        internal override bool Accepts(int sign) => sign <= 0;
    }
}

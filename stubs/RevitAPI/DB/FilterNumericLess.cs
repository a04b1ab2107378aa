// Stand-in for Revit's API: Autodesk.Revit.DB.FilterNumericLess.
namespace Autodesk.Revit.DB
{
    public class FilterNumericLess : FilterNumericRuleEvaluator
    {
        internal override bool Accepts(int sign) => sign < 0;
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.FilterNumericEquals.
namespace Autodesk.Revit.DB
{
    public class FilterNumericEquals : FilterNumericRuleEvaluator
    {
        internal override bool Accepts(int sign) => sign == 0;
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.FilterNumericGreater.
namespace Autodesk.Revit.DB
{
    public class FilterNumericGreater : FilterNumericRuleEvaluator
    {
        internal override bool Accepts(int sign) => sign > 0;
    }
}

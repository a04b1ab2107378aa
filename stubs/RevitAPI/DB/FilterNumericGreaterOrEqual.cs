// Stand-in for Revit's API: Autodesk.Revit.DB.FilterNumericGreaterOrEqual.
namespace Autodesk.Revit.DB
{
    public class FilterNumericGreaterOrEqual : FilterNumericRuleEvaluator
    {
        internal override bool Accepts(int sign) => sign >= 0;
    }
}

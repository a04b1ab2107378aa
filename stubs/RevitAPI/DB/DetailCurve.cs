// Stand-in for Revit's API: Autodesk.Revit.DB.DetailCurve, a detail line drawn in one view.
namespace Autodesk.Revit.DB
{
    public class DetailCurve : CurveElement
    {
        internal DetailCurve(Curve curve, View view) : base(curve, ElementId.InvalidElementId) { OwnerViewId = view.Id; }
    }
}

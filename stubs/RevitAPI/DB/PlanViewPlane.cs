// Stand-in for Revit's API: Autodesk.Revit.DB.PlanViewPlane, a plane of a plan view's range.
namespace Autodesk.Revit.DB
{
    public enum PlanViewPlane
    {
        TopClipPlane,
        CutPlane,
        ViewDepthPlane
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.ViewDetailLevel, a view's detail level.
namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel
    {
        Undefined,
        Coarse,
        Medium,
        Fine
    }
}

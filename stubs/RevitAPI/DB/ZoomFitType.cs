// Stand-in for Revit's API: Autodesk.Revit.DB.ZoomFitType, how an image export fits the view.
namespace Autodesk.Revit.DB
{
    public enum ZoomFitType
    {
        FitToPage
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.PhaseStatusPresentation.
namespace Autodesk.Revit.DB
{
    public enum PhaseStatusPresentation
    {
        DontShow = 0,
        ShowByCategory = 1,
    }
}

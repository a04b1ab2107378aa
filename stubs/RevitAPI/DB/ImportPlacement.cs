// Stand-in for Revit's API: Autodesk.Revit.DB.ImportPlacement, how a link or import is placed.
namespace Autodesk.Revit.DB
{
    public enum ImportPlacement
    {
        Origin,
        Centered,
        Shared,
        Site
    }
}

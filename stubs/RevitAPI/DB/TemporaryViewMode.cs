// Stand-in for Revit's API: Autodesk.Revit.DB.TemporaryViewMode, a temporary view mode.
namespace Autodesk.Revit.DB
{
    public enum TemporaryViewMode
    {
        TemporaryHideIsolate
    }
}

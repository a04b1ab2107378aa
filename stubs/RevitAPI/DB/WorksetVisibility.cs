// Stand-in for Revit's API: Autodesk.Revit.DB.WorksetVisibility, a workset's visibility in a view.
namespace Autodesk.Revit.DB
{
    public enum WorksetVisibility
    {
        Visible,
        Hidden,
        UseGlobalSetting
    }
}

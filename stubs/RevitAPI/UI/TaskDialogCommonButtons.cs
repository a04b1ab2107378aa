// Stand-in for Revit's API: Autodesk.Revit.UI.TaskDialogCommonButtons, the standard buttons of a task dialog.
namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons
    {
        Yes = 2,
        No = 4,
        Cancel = 8
    }
}

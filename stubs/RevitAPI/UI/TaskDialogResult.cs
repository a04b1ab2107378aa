// Stand-in for Revit's API: Autodesk.Revit.UI.TaskDialogResult, the button that closed a task dialog.
namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult
    {
        Ok = 1,
        Cancel = 2,
        Yes = 6,
        Close = 8,
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003,
        CommandLink4 = 1004
    }
}

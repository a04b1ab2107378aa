// Stand-in for Revit's API: Autodesk.Revit.UI.TaskDialog. Showing a dialog is Revit's UI: nothing is shown, and Show
// never blocks and gives the answer of a dialog closed by its title bar: Cancel when it can be cancelled, otherwise Close.
namespace Autodesk.Revit.UI
{
    public class TaskDialog
    {
        public TaskDialog(string title) { }

        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public bool AllowCancellation { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) { }

        public TaskDialogResult Show() =>
            AllowCancellation || CommonButtons.HasFlag(TaskDialogCommonButtons.Cancel) ? TaskDialogResult.Cancel : TaskDialogResult.Close;
    }
}

// Stand-in for Revit's API: Autodesk.Revit.UI.Events.TaskDialogShowingEventArgs, raised before a task dialog shows.
namespace Autodesk.Revit.UI.Events
{
    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        /// <summary>Stand-in only: a test makes one for the task dialog Revit would show.</summary>
        public TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }

        public string Message { get; }
    }
}

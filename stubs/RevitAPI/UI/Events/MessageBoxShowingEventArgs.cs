// Stand-in for Revit's API: Autodesk.Revit.UI.Events.MessageBoxShowingEventArgs, raised before a message box shows.
namespace Autodesk.Revit.UI.Events
{
    public class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
    {
        /// <summary>Stand-in only: a test makes one for the message box Revit would show.</summary>
        public MessageBoxShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }

        public string Message { get; }
    }
}

// Stand-in for Revit's API: Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs, raised before Revit shows a dialog.
namespace Autodesk.Revit.UI.Events
{
    public class DialogBoxShowingEventArgs : EventArgs
    {
        /// <summary>Stand-in only: a test makes one for the dialog Revit would show.</summary>
        public DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }

        public string DialogId { get; }

        /// <summary>Stand-in only: the answer a handler gave instead of showing the dialog (0 = none).</summary>
        public int OverriddenResult { get; private set; }

        public bool OverrideResult(int resultCode)
        {
            OverriddenResult = resultCode;
            return true;
        }
    }
}

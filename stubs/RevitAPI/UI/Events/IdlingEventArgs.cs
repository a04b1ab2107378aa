// Stand-in for Revit's API: Autodesk.Revit.UI.Events.IdlingEventArgs, raised when Revit has nothing to do.
namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        /// <summary>Stand-in only: whether a handler asked to be called again at once.</summary>
        public bool RaiseWithoutDelay { get; private set; }

        public void SetRaiseWithoutDelay() { RaiseWithoutDelay = true; }
    }
}

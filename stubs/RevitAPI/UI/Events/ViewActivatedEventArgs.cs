// Stand-in for Revit's API: Autodesk.Revit.UI.Events.ViewActivatedEventArgs, raised after a view became active.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        /// <summary>Revit makes these; a test raises them through UIApplication.RaiseViewActivated.</summary>
        internal ViewActivatedEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }
}

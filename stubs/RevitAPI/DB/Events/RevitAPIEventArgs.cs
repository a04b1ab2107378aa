// Stand-in for Revit's API: Autodesk.Revit.DB.Events.RevitAPIEventArgs, the base of the DB events' arguments.
namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs
    {
        public RevitAPIEventStatus Status { get; internal set; } = RevitAPIEventStatus.Succeeded;
    }
}

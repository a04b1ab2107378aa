// Stand-in for Revit's API: Autodesk.Revit.UI.ExternalEventRequest, the answer to ExternalEvent.Raise.
namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest
    {
        Accepted = 0,
        Denied = 2
    }
}

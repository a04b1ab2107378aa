// Stand-in for Revit's API: Autodesk.Revit.DB.Events.RevitAPIEventStatus.
namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1,
    }
}

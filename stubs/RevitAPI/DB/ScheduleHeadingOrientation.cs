// Stand-in for Revit's API: Autodesk.Revit.DB.ScheduleHeadingOrientation, a schedule column heading's orientation.
namespace Autodesk.Revit.DB
{
    public enum ScheduleHeadingOrientation
    {
        Horizontal,
        Vertical
    }
}

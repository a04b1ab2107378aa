// Stand-in for Revit's API: Autodesk.Revit.DB.ScheduleHorizontalAlignment, a schedule column's alignment.
namespace Autodesk.Revit.DB
{
    public enum ScheduleHorizontalAlignment
    {
        Left,
        Center,
        Right
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.ScheduleFieldDisplayType, how a schedule field shows totals.
namespace Autodesk.Revit.DB
{
    public enum ScheduleFieldDisplayType
    {
        Standard,
        Totals
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.ScheduleFilterType, the test of a schedule filter.
namespace Autodesk.Revit.DB
{
    public enum ScheduleFilterType
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Contains,
        NotContains,
        BeginsWith,
        NotBeginsWith,
        EndsWith,
        NotEndsWith,
        HasValue,
        HasNoValue
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.ScheduleSortOrder, a schedule sort order.
namespace Autodesk.Revit.DB
{
    public enum ScheduleSortOrder
    {
        Ascending,
        Descending
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.ScheduleSortGroupField, a field a schedule sorts or groups by.
namespace Autodesk.Revit.DB
{
    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder)
        {
            FieldId = fieldId;
            SortOrder = sortOrder;
        }

        public ScheduleFieldId FieldId { get; }
        public ScheduleSortOrder SortOrder { get; }
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.SchedulableField, a field that can be added to a schedule.
namespace Autodesk.Revit.DB
{
    public class SchedulableField
    {
        internal SchedulableField(ScheduleFieldType fieldType, ElementId parameterId)
        {
            FieldType = fieldType;
            ParameterId = parameterId;
        }

        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }

        internal string Name { get; set; } = string.Empty;

        public string GetName(Document document) => Name;
    }
}

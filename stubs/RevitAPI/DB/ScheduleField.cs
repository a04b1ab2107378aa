// Stand-in for Revit's API: Autodesk.Revit.DB.ScheduleField, a column of a schedule, keeping its heading and format.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps a schedule column's heading, format and display settings in memory. IsCalculatedField
    /// is always false in this stub, unlike Revit, where a calculated field reports true.
    /// </summary>
    public class ScheduleField
    {
        private readonly string _name;
        private FormatOptions _formatOptions = new FormatOptions();

        internal ScheduleField(ViewSchedule schedule, ScheduleFieldId fieldId, SchedulableField source)
        {
            Schedule = schedule;
            FieldId = fieldId;
            FieldType = source.FieldType;
            ParameterId = source.ParameterId;
            _name = source.Name;
            ColumnHeading = source.Name;
        }

        internal ScheduleField CopyFor(ViewSchedule schedule)
        {
            var copy = (ScheduleField)MemberwiseClone();
            copy.Schedule = schedule;
            return copy;
        }

        public ViewSchedule Schedule { get; private set; }
        public ScheduleFieldId FieldId { get; }
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public string ColumnHeading { get; set; }
        public bool IsHidden { get; set; }
        public bool IsCalculatedField => false;
        public ScheduleFieldDisplayType DisplayType { get; set; }
        public ScheduleHeadingOrientation HeadingOrientation { get; set; }
        public ScheduleHorizontalAlignment HorizontalAlignment { get; set; }

        public string GetName() => _name;

        /// <summary>The data type of the field's parameter, found on the schedule's elements; empty when none has it.</summary>
        public ForgeTypeId GetSpecTypeId()
        {
            foreach (var e in Schedule.Document.AllElements)
                foreach (Parameter p in e.Parameters)
                    if (p.Id == ParameterId && p.Definition.Name == _name) return p.Definition.GetDataType() ?? new ForgeTypeId();
            return new ForgeTypeId();
        }

        public FormatOptions GetFormatOptions() => _formatOptions;
        public void SetFormatOptions(FormatOptions formatOptions) => _formatOptions = formatOptions;
    }
}

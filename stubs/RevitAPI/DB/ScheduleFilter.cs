// Stand-in for Revit's API: Autodesk.Revit.DB.ScheduleFilter, a filter of a schedule on one field and one value.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// This filter holds one field id, one test and at most one value, all fixed when it is
    /// constructed. Unlike Revit, whose filter can have its field, test and value changed after it
    /// is made, this stub offers no way to change them.
    /// </summary>
    public class ScheduleFilter
    {
        private readonly object _value;

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) { FieldId = fieldId; FilterType = filterType; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType) { _value = value; }

        public ScheduleFieldId FieldId { get; }
        public ScheduleFilterType FilterType { get; }

        public bool IsStringValue => _value is string;
        public bool IsIntegerValue => _value is int;
        public bool IsDoubleValue => _value is double;
        public bool IsElementIdValue => _value is ElementId;

        public string GetStringValue() => (string)_value;
        public int GetIntegerValue() => (int)_value;
        public double GetDoubleValue() => (double)_value;
        public ElementId GetElementIdValue() => (ElementId)_value;
    }
}

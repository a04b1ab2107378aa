// Stand-in for Revit's API: Autodesk.Revit.DB.ScheduleFieldId, the id of a field in a schedule definition.
namespace Autodesk.Revit.DB
{
    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        internal ScheduleFieldId(int value) { Value = value; }

        internal int Value { get; }

        public bool Equals(ScheduleFieldId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => obj is ScheduleFieldId o && o.Value == Value;
        public override int GetHashCode() => Value;
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.ElementId (64-bit Value).
namespace Autodesk.Revit.DB
{
    public class ElementId : IComparable<ElementId>, IEquatable<ElementId>
    {
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInParameter parameterId) { Value = (long)parameterId; }
        public ElementId(BuiltInCategory categoryId) { Value = (long)categoryId; }

        public long Value { get; }

        public int CompareTo(ElementId? other) => other == null ? 1 : Value.CompareTo(other.Value);
        public bool Equals(ElementId? other) => other is not null && other.Value == Value;
        public override bool Equals(object? obj) => obj is ElementId o && o.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
    }
}

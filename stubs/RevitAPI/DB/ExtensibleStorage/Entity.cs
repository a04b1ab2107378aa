// Stand-in for Revit's API: Autodesk.Revit.DB.ExtensibleStorage.Entity, field values of one schema (an element keeps a copy per schema).
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Entity
    {
        private Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity() { }

        public Entity(Schema schema) { Schema = schema ?? throw new ArgumentNullException(nameof(schema)); }

        public Entity(Guid schemaGuid) : this(Schema.Lookup(schemaGuid)) { }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public T Get<T>(string fieldName) => Get<T>(FieldOf(fieldName));

        public T Get<T>(Field field)
        {
            if (_values.TryGetValue(field.FieldName, out var v)) return (T)v;
            if (field.IsArray) return (T)Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType));
            return field.ValueType == typeof(string) ? (T)(object)string.Empty : default;
        }

        public void Set<T>(string fieldName, T value) => Set(FieldOf(fieldName), value);

        public void Set<T>(Field field, T value) => _values[field.FieldName] = value;

        private Field FieldOf(string fieldName)
        {
            if (Schema == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            return Schema.GetField(fieldName) ?? throw new ArgumentException("The schema has no field of this name.", nameof(fieldName));
        }

        /// <summary>Stand-in only: the copy an element keeps, so later changes to this entity do not reach it.</summary>
        internal Entity Copy()
        {
            var copy = (Entity)MemberwiseClone();
            copy._values = new Dictionary<string, object>(_values);
            return copy;
        }
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.ExtensibleStorage.Schema, a registered data layout (kept for the session).
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// Registered schemas sit in one static table keyed by Guid, so registering a Guid twice throws
    /// ArgumentException.
    /// </summary>
    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields;

        private Schema(Guid guid, string name, IEnumerable<Field> fields)
        {
            GUID = guid;
            SchemaName = name;
            _fields = fields.ToList();
        }

        public Guid GUID { get; }
        public string SchemaName { get; }

        public static Schema Lookup(Guid guid) => Registry.TryGetValue(guid, out var s) ? s : null;

        public Field GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);

        internal static Schema Register(Guid guid, string name, IEnumerable<Field> fields)
        {
            if (Registry.ContainsKey(guid)) throw new ArgumentException("A schema with this Guid already exists.", nameof(guid));
            return Registry[guid] = new Schema(guid, name, fields);
        }
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder, builds a schema that Finish registers for the session.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// The access levels are ignored here, unlike Revit, whose schema keeps them. A repeated field
    /// name throws ArgumentException.
    /// </summary>
    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<Field> _fields = new List<Field>();
        private string _name = string.Empty;

        public SchemaBuilder(Guid guid) { _guid = guid; }

        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) => this;

        public SchemaBuilder SetSchemaName(string schemaName)
        {
            _name = schemaName;
            return this;
        }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => Add(new Field(fieldName, fieldType, false));

        public FieldBuilder AddArrayField(string fieldName, Type fieldType) => Add(new Field(fieldName, fieldType, true));

        private FieldBuilder Add(Field field)
        {
            if (_fields.Any(f => f.FieldName == field.FieldName)) throw new ArgumentException("The field name is already in use.", nameof(field));
            _fields.Add(field);
            return new FieldBuilder(field);
        }

        public Schema Finish() => Schema.Register(_guid, _name, _fields);
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.ExtensibleStorage.Field, a named field of a schema and its value type.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Field
    {
        internal Field(string name, Type valueType, bool isArray)
        {
            FieldName = name;
            ValueType = valueType;
            IsArray = isArray;
        }

        public string FieldName { get; }
        internal Type ValueType { get; }
        internal bool IsArray { get; }
    }
}

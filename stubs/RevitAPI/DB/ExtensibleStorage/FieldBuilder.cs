// Stand-in for Revit's API: Autodesk.Revit.DB.ExtensibleStorage.FieldBuilder, a field being added to a SchemaBuilder.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class FieldBuilder
    {
        internal FieldBuilder(Field field) { Field = field; }

        internal Field Field { get; }
    }
}

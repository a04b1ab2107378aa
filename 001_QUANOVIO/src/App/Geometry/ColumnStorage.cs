/*
 * Keeps one JSON string per Revit element in extensible storage, under a schema found by a fixed
 * GUID. GetOrCreateSchema registers the schema, with one string field and public read and write
 * access, only when lookup finds none. SaveJson serializes any object into that field. Reads go
 * through ReadJson, which never creates the schema, so an element in a document that was never
 * written to reads as null. Each internal method catches every exception, so a failed write is
 * silent and a failed read returns null.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.Geometry
{
    internal static class ColumnStorage
    {
        private static readonly Guid SchemaGuid = new Guid(Resources.Strings.CWg());
        private const string SchemaName = "QUANOVIO_AutoColumn_Cad";
        private const string FieldName = "Json";
        private static Schema GetOrCreateSchema()
        {
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema != null) return schema;
            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(Resources.Strings.CWG());
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(Resources.Strings.CJg(), typeof(string));
            return builder.Finish();
        }

        internal static void SaveJson(Element element, object value)
        {
            try
            {
                // A new entity is built on each save, so SetEntity replaces whatever this schema
                // held on the element before. Revit allows this only inside an open transaction;
                // outside one, the exception is swallowed.
                Entity entity = new Entity(GetOrCreateSchema());
                entity.Set(Resources.Strings.CJg(), JsonConvert.SerializeObject(value));
                element.SetEntity(entity);
            }
            catch { }
        }

        private static string ReadJson(Element element)
        {
            try
            {
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return null;
                Entity entity = element.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return null;
                return entity.Get<string>(Resources.Strings.CJg());
            }
            catch { return null; }
        }

        internal static T LoadJsonEntity<T>(Element element) where T : class
        {
            try
            {
                string json = ReadJson(element);
                return string.IsNullOrEmpty(json) ? null
                    : JsonConvert.DeserializeObject<T>(json);
            }
            catch { return null; }
        }

        internal static void RemoveEntity(Element element)
        {
            try
            {
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema != null) element.DeleteEntity(schema);
            }
            catch { }
        }

        internal static string ReadJsonValue(Element element)
        {
            try
            {
                string json = ReadJson(element);
                // Reads one top-level property as a string. A missing property gives null, and so
                // does text that is not a JSON object or a property holding an object or array,
                // because those throw.
                return string.IsNullOrEmpty(json) ? null
                    : (string)JObject.Parse(json)[Resources.Strings.CKs()];
            }
            catch { return null; }
        }

    }
}

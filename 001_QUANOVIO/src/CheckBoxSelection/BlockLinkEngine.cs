/*
 * Keeps block-link data in Revit Extensible Storage as JSON strings. A map from CAD file name to
 * placement groups is held in one DataStorage element, and each element carries its own list of
 * tag records. Read paths catch every exception and return an empty map or list, so callers always
 * get a usable object. Tag reads fall back to an older single-record entity read through
 * ColumnStorage, and every tag write removes that record. The document writes change the model, so
 * Revit requires an open transaction around them. A separate settings dictionary is cached in
 * memory and saved as indented JSON under the user's application-data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;

namespace CheckBoxSelection
{
    // ===== 存储:映射表 =====

    internal class PlacedBlock
    {
        /// <summary>
        /// A placement whose LinkId is null or empty is skipped by FindPlacement, so it counts as
        /// not linked.
        /// </summary>
        public string Name; public string LinkId; public double OffsetX, OffsetY, Rotation; public bool IsMirrored;
    }

    internal class PlacementGroup
    {
        public string Title;
        public List<PlacedBlock> Placements = new List<PlacedBlock>();
        public List<string> Labels = new List<string>();
        /// <summary>
        /// Matches the name ignoring case and returns the first linked entry. With duplicate names
        /// the earlier one in Placements wins, and the result is null when nothing matches.
        /// </summary>
        internal PlacedBlock FindPlacement(string name)
        {
            return Placements.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(p.LinkId));
        }
    }

    /// <summary>
    /// The whole map is serialized as one JSON string, so saving always rewrites every group.
    /// </summary>
    internal class BlockLinkMap
    {
        public int Version = 1;
        // 文件名 → 该文件的分组，按文件名分开存。
        public Dictionary<string, PlacementGroup> Groups = new Dictionary<string, PlacementGroup>(StringComparer.OrdinalIgnoreCase);
    }

    internal static class BlockLinkStorage
    {
        /// <summary>
        /// The schema GUID is fixed, so every document and session resolve the same schema.
        /// Changing it would leave maps that are already stored unreadable.
        /// </summary>
        private static readonly Guid SchemaId = new Guid(Resources.Strings.CJH());
        private const string SchemaName = "QUANOVIO_BlockLink_Map";
        private const string FieldName = "Json";

        /// <summary>
        /// Schema.Lookup returns a schema already registered in the session. Otherwise the schema
        /// is built with public read and write and a single string field, whose name must equal the
        /// one LoadMap and SaveMap use for Get and Set.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            Schema schema = Schema.Lookup(SchemaId);
            if (schema != null) return schema;
            SchemaBuilder sb = new SchemaBuilder(SchemaId);
            sb.SetSchemaName(Resources.Strings.CJG());
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.AddSimpleField(Resources.Strings.CJg(), typeof(string));
            return sb.Finish();
        }

        /// <summary>
        /// Returns null when the schema is not registered in this session. Otherwise it returns the
        /// first DataStorage, in collector order, that holds a valid entity for it. Elements whose
        /// GetEntity throws are skipped.
        /// </summary>
        private static DataStorage FindStorage(Document doc)
        {
            Schema schema = Schema.Lookup(SchemaId);
            if (schema == null) return null;
            FilteredElementCollector col = new FilteredElementCollector(doc).OfClass(typeof(DataStorage));
            foreach (DataStorage ds in col.Cast<DataStorage>())
            {
                try
                {
                    Entity entity = ds.GetEntity(schema);
                    if (entity != null && entity.IsValid()) return ds;
                }
                catch { }
            }
            return null;
        }

        internal static BlockLinkMap LoadMap(Document doc)
        {
            try
            {
                DataStorage storage = FindStorage(doc);
                if (storage == null) return new BlockLinkMap();
                // Lookup cannot return null here, because FindStorage returns a storage only after
                // finding the schema.
                Entity entity = storage.GetEntity(Schema.Lookup(SchemaId));
                string json = entity.Get<string>(Resources.Strings.CJg());
                BlockLinkMap map = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<BlockLinkMap>(json);
                if (map == null) return new BlockLinkMap();
                // The copy guarantees case-insensitive file-name keys and turns a null Groups in
                // the JSON into an empty dictionary.
                map.Groups = new Dictionary<string, PlacementGroup>(
                    map.Groups ?? new Dictionary<string, PlacementGroup>(), StringComparer.OrdinalIgnoreCase);
                return map;
            }
            catch { return new BlockLinkMap(); }
        }

        /// <summary>
        /// Reuses the storage found by FindStorage or creates a new one, then replaces its JSON
        /// with the full map. Callers should load, change, then save, or groups they did not load
        /// are lost.
        /// </summary>
        internal static void SaveMap(Document doc, BlockLinkMap map)
        {
            Schema schema = GetOrCreateSchema();
            DataStorage storage = FindStorage(doc) ?? DataStorage.Create(doc);
            Entity entity = new Entity(schema);
            entity.Set<string>(Resources.Strings.CJg(), JsonConvert.SerializeObject(map));
            storage.SetEntity(entity);
        }

        /// <summary>
        /// Lookup goes by file name only, ignoring case: "C:\a\plan.dwg" and "D:\b\PLAN.dwg" both
        /// reach the group stored under "plan.dwg". Returns null when there is no such group.
        /// </summary>
        internal static PlacementGroup GetGroup(BlockLinkMap map, string path)
        {
            string key = NormalizeKey(path);
            PlacementGroup group;
            return map.Groups.TryGetValue(key, out group) ? group : null;
        }

        /// <summary>
        /// A null path gives a null file name and uses the fallback. If GetFileName throws, the raw
        /// path, or the fallback for null, becomes the key.
        /// </summary>
        internal static string NormalizeKey(string path)
        {
            try { return Path.GetFileName(path) ?? Resources.Strings.p(); }
            catch { return path ?? Resources.Strings.p(); }
        }
    }

    // ===== 存储:图元标签（比对痕迹）=====

    internal class TagRecord
    {
        public int SchemaVersion = 1;
        /// <summary>
        /// This default is the same value IsValidTag requires, so records created here pass the
        /// legacy check.
        /// </summary>
        public string TagKind = Resources.Strings.CJh();
        public string Name, Id, Description;
        public double OffsetX, OffsetY, Height;
        public bool IsVisible, IsLeader;
        public double Angle, LeaderX, LeaderY, Scale;
        public string Text;
        /// <summary>克隆本标签。</summary>
        internal TagRecord Copy() { return (TagRecord)MemberwiseClone(); }
    }

    internal class TagSet
    {
        public int Version = 1;
        public List<TagRecord> Tags = new List<TagRecord>();
    }

    internal static class TagStorage
    {
        /// <summary>
        /// This GUID is separate from the map schema's. Tags live on the model elements themselves,
        /// not in a DataStorage.
        /// </summary>
        private static readonly Guid SchemaId = new Guid(Resources.Strings.CJi());
        private const string SchemaName = "QUANOVIO_BlockLink_Tags";
        private const string FieldName = "Json";

        private static Schema GetOrCreateSchema()
        {
            Schema schema = Schema.Lookup(SchemaId);
            if (schema != null) return schema;
            SchemaBuilder sb = new SchemaBuilder(SchemaId);
            sb.SetSchemaName(Resources.Strings.CJI());
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.AddSimpleField(Resources.Strings.CJg(), typeof(string));
            return sb.Finish();
        }

        /// <summary>
        /// Reads the current schema first and drops records whose Id is not hex. Only when the
        /// schema is missing, there is no entity, or the set has no Tags list does it try the
        /// legacy single record. A non-null list whose records are all filtered out returns empty
        /// and skips the legacy path. Any exception gives an empty list.
        /// </summary>
        internal static List<TagRecord> GetTags(Element element)
        {
            try
            {
                Schema schema = Schema.Lookup(SchemaId);
                if (schema != null)
                {
                    Entity entity = element.GetEntity(schema);
                    if (entity != null && entity.IsValid())
                    {
                        TagSet set = JsonConvert.DeserializeObject<TagSet>(entity.Get<string>(Resources.Strings.CJg()));
                        if (set?.Tags != null) return set.Tags.Where(t => IsHexString(t?.Id)).ToList();
                    }
                }
                // 兼容旧存储（单条 JSON）
                TagRecord legacy = global::App.Geometry.ColumnStorage.LoadJsonEntity<TagRecord>(element);
                if (IsValidTag(legacy)) return new List<TagRecord> { legacy };
            }
            catch { }
            return new List<TagRecord>();
        }

        private static bool IsValidTag(TagRecord tag)
        {
            return tag != null && tag.TagKind == Resources.Strings.CJh() && IsHexString(tag.Id) && !string.IsNullOrEmpty(tag.Name);
        }

        /// <summary>是否全为十六进制字符。</summary>
        internal static bool IsHexString(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f'));
        }

        internal static bool HasTags(Element element) { return GetTags(element).Count > 0; }

        /// <summary>
        /// Uses CadLinkMatcher.NamesMatch rather than plain equality, so the match follows that
        /// method's name rules.
        /// </summary>
        internal static TagRecord FindTag(Element element, string name)
        {
            return GetTags(element).FirstOrDefault(t => CadLinkMatcher.NamesMatch(t.Name, name));
        }

        /// <summary>
        /// Read, filter, append, write: a tag whose name matches is replaced, and the new tag goes
        /// to the end of the list.
        /// </summary>
        internal static void AddTag(Element element, TagRecord tag)
        {
            List<TagRecord> tags = GetTags(element).Where(t => !CadLinkMatcher.NamesMatch(t.Name, tag.Name)).ToList();
            tags.Add(tag);
            WriteTags(element, tags);
        }

        internal static void RemoveTag(Element element, string name)
        {
            List<TagRecord> tags = GetTags(element).Where(t => !CadLinkMatcher.NamesMatch(t.Name, name)).ToList();
            WriteTags(element, tags);
        }

        /// <summary>
        /// Writing an empty list deletes the entity instead of storing an empty set.
        /// </summary>
        internal static void ClearTags(Element element) { WriteTags(element, new List<TagRecord>()); }

        /// <summary>
        /// After the write, the legacy entity is removed, so GetTags can no longer fall back to it.
        /// Exceptions are swallowed, so a failed write is silent and the element keeps its old
        /// tags.
        /// </summary>
        private static void WriteTags(Element element, List<TagRecord> tags)
        {
            try
            {
                Schema schema = GetOrCreateSchema();
                if (tags.Count == 0)
                {
                    try { element.DeleteEntity(schema); } catch { }
                }
                else
                {
                    Entity entity = new Entity(schema);
                    entity.Set<string>(Resources.Strings.CJg(), JsonConvert.SerializeObject(new TagSet { Tags = tags }));
                    element.SetEntity(entity);
                }
                // 清掉老版残留的单条标签
                if (IsValidTag(global::App.Geometry.ColumnStorage.LoadJsonEntity<TagRecord>(element))) global::App.Geometry.ColumnStorage.RemoveEntity(element);
            }
            catch { }
        }
    }

    /// <summary>
    /// A plain field bag with no behavior; BlockRevisionRow holds one per row.
    /// </summary>
    internal class RowSnapshot
    {
        public string Label;
        public string Code;
        public double OriginX, OriginY, Width;
        public bool IsFixed;
        public double Height, Depth;
        public bool IsHiddenRow;
        public double Angle, Scale, Offset, Weight;
        public bool IsEnabled;
    }

    // 本地配置
    internal static class SettingsFile
    {
        /// <summary>
        /// Filled on the first load and kept for the process, so later edits to the file on disk
        /// are not seen.
        /// </summary>
        private static Dictionary<string, string> cache;
        private static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Resources.Strings.cg(), Resources.Strings.CJJ());
            }
        }

        internal static Dictionary<string, string> LoadSettings()
        {
            if (cache != null) return cache;
            try
            {
                if (File.Exists(FilePath))
                    cache = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath));
            }
            catch { }
            // Re-wraps the dictionary with a case-insensitive comparer. A missing or unreadable
            // file leaves an empty dictionary cached, and the read is not retried.
            cache = new Dictionary<string, string>(
                cache ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            return cache;
        }

        /// <summary>
        /// Merges into the cached dictionary and writes all of it. Pairs with an empty key or value
        /// are skipped, so a setting cannot be cleared here. Errors are swallowed.
        /// </summary>
        internal static void SaveSettings(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            try
            {
                Dictionary<string, string> settings = LoadSettings();
                foreach (var kv in pairs)
                    if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                        settings[kv.Key] = kv.Value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                QUANOVIO.Shared.SafeFile.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented), null);
            }
            catch { }
        }
    }
}

/*
 * Keeps issue groups for every Revit document in one JSON file under the roaming application data
 * folder, keyed by a per-document string. The single instance reads the file once when it is
 * created. Each change made through SaveGroup, RemoveGroup or a key migration rewrites the whole
 * store. GetDocumentKey turns a Document into that key; for workshared models it also moves groups
 * stored under the local path key to the central model key before callers use the key with
 * GetGroups. LastLoadInfo holds a short status from the load, and DescribeStore falls back on it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using QUANOVIO.IssueRecord.Models;

namespace QUANOVIO.IssueRecord.Services
{
    public class DataPersistenceService
    {
        /// <summary>
        /// Created when the class is initialized, so the file is read at most once per session;
        /// GetDocumentKey also reaches this instance, so calling it loads the store too.
        /// </summary>
        private static readonly DataPersistenceService _instance = new DataPersistenceService();
        public static DataPersistenceService Instance => _instance;

        /// <summary>
        /// Replaced wholesale by Load; a failed load leaves a fresh empty store here.
        /// </summary>
        private IssueDataStore _store = new IssueDataStore();
        private static string _lastLoadInfo;
        /// <summary>
        /// Null until Load sets it; the getter returns an empty string rather than null.
        /// </summary>
        public static string LastLoadInfo { get => _lastLoadInfo ?? string.Empty; private set => _lastLoadInfo = value; }

        private static string DataDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ExampleStudio_Tools",
            "IssueRecord");

        private static string DataFilePath => Path.Combine(DataDirectory, "issues.json");

        /// <summary>
        /// Built anew on each access; the same settings are used to read and to write, and null
        /// properties are left out of the file.
        /// </summary>
        private static JsonSerializerSettings JsonSettings => new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        private DataPersistenceService()
        {
            Load();
        }

        /// <summary>
        /// Returns the stored list itself, so edits made through it stay in memory and reach the
        /// file only when SaveGroup, RemoveGroup or a migration next saves.
        /// </summary>
        public List<IssueGroup> GetGroups(string documentKey)
        {
            EnsureDocumentKey(documentKey);
            return _store.DocumentGroups[documentKey];
        }

        public void SaveGroup(string documentKey, IssueGroup group)
        {
            EnsureDocumentKey(documentKey);
            var groups = _store.DocumentGroups[documentKey];
            // Groups match by Id; the first match is replaced in place and keeps its position,
            // otherwise the group is appended.
            var existing = groups.FindIndex(g => g.Id == group.Id);
            if (existing >= 0)
            {
                groups[existing] = group;
            }
            else
            {
                groups.Add(group);
            }
            Save();
        }

        public bool RemoveGroup(string documentKey, string groupId)
        {
            EnsureDocumentKey(documentKey);
            var groups = _store.DocumentGroups[documentKey];
            int idx = groups.FindIndex(g => g.Id == groupId);
            // An unknown Id returns false without rewriting the file.
            if (idx < 0) return false;
            groups.RemoveAt(idx);
            Save();
            return true;
        }

        public static string GetDocumentKey(Document doc)
        {
            // Every call without a document shares this one placeholder key.
            if (doc == null) return "__UNKNOWN__";

            // 优先取文件路径做 key
            string key = (!doc.IsDetached && !string.IsNullOrEmpty(doc.PathName))
                ? doc.PathName.ToLowerInvariant()
                : ("__UNSAVED__" + doc.Title).ToLowerInvariant();

            // 协作模型改用中心模型的用户可见路径做 key，并迁移旧 key 下的记录
            string virtualKey = key;
            // Any exception while reading the central path is swallowed, and the path-based key
            // stays in use.
            try
            {
                if (doc.IsWorkshared)
                {
                    ModelPath cmp = doc.GetWorksharingCentralModelPath();
                    if (cmp != null)
                    {
                        string visible = ModelPathUtils.ConvertModelPathToUserVisiblePath(cmp);
                        if (!string.IsNullOrEmpty(visible))
                            virtualKey = visible.ToLowerInvariant();
                    }
                }
            }
            catch { }

            // If a local copy's own path differs from its central model's visible path, the groups
            // stored under the local key move to the central key, so local copies of one central
            // model end up reading the same list.
            if (virtualKey != key)
                Instance.MigrateKey(key, virtualKey);

            return virtualKey;
        }

        /// <summary>
        /// Builds a status line for documents other than currentKey. Each document with groups
        /// becomes "fileName×count", the entries are sorted as text, and only the first three are
        /// kept. Example: a.rvt with 2 groups, b.rvt with none and the current document with 5 give
        /// a total of 7, and in English the result is "Other: a.rvt×2条".
        /// </summary>
        public string DescribeStore(string currentKey)
        {
            try
            {
                var parts = new List<string>();
                int total = 0;
                foreach (var kvp in _store.DocumentGroups)
                {
                    int n = kvp.Value != null ? kvp.Value.Count : 0;
                    total += n;
                    if (n == 0) continue;
                    if (kvp.Key == currentKey) continue;
                    string name = kvp.Key;
                    // GetFileName can throw on characters illegal in a path; in that case the full
                    // key is shown.
                    try { name = Path.GetFileName(kvp.Key); } catch { }
                    if (string.IsNullOrEmpty(name)) name = kvp.Key;
                    parts.Add(name + "×" + n + "条");
                }
                // An empty store adds the load status after the no-data text; when only the
                // current document has groups, the load status is returned alone.
                if (total == 0) return Shared.Lang.T("暂无数据文件", "No Data") + "；" + LastLoadInfo;
                if (parts.Count == 0) return LastLoadInfo;
                parts.Sort();
                if (parts.Count > 3) parts = parts.GetRange(0, 3);
                return Shared.Lang.T("其他记录：", "Other: ") + string.Join("、", parts.ToArray());
            }
            catch { return LastLoadInfo; }
        }

        /// <summary>
        /// Moves the groups only when the target key is missing or empty. If both keys already hold
        /// groups, nothing is merged and the old key keeps its list. Any error is swallowed.
        /// </summary>
        private void MigrateKey(string fromKey, string toKey)
        {
            try
            {
                if (string.IsNullOrEmpty(fromKey) || string.IsNullOrEmpty(toKey)) return;
                if (fromKey == toKey) return;
                if (!_store.DocumentGroups.ContainsKey(fromKey)) return;

                List<IssueGroup> fromGroups = _store.DocumentGroups[fromKey];
                if (fromGroups == null || fromGroups.Count == 0) return;

                if (!_store.DocumentGroups.ContainsKey(toKey) || _store.DocumentGroups[toKey].Count == 0)
                {
                    _store.DocumentGroups[toKey] = fromGroups;
                    _store.DocumentGroups.Remove(fromKey);
                    Save();
                }
            }
            catch { }
        }

        /// <summary>
        /// Ensures the indexer lookups that follow find a list instead of throwing for an unseen
        /// key.
        /// </summary>
        private void EnsureDocumentKey(string documentKey)
        {
            if (!_store.DocumentGroups.ContainsKey(documentKey))
            {
                _store.DocumentGroups[documentKey] = new List<IssueGroup>();
            }
        }

        private void Load()
        {
            try
            {
                Shared.SafeFile.Recover(DataFilePath);
                if (!File.Exists(DataFilePath))
                {
                    LastLoadInfo = "新建数据文件";
                    return;
                }
                string json = File.ReadAllText(DataFilePath);
                IssueDataStore loaded = JsonConvert.DeserializeObject<IssueDataStore>(json, JsonSettings);
                // A file that parses to null or has no dictionary is treated like a parse error
                // and goes through the backup branch below.
                if (loaded == null || loaded.DocumentGroups == null)
                {
                    throw new Exception("数据文件为空或格式无效");
                }
                _store = loaded;
                int docCount = _store.DocumentGroups.Count;
                int groupCount = 0;
                foreach (var kvp in _store.DocumentGroups) groupCount += (kvp.Value != null ? kvp.Value.Count : 0);
                LastLoadInfo = $"{docCount} 个文档、{groupCount} 条记录已加载";
            }
            catch (Exception)
            {
                try
                {
                    if (File.Exists(DataFilePath))
                    {
                        // The file is copied, not moved, to a name stamped to the second. The next
                        // Save writes the empty store over issues.json, so this copy is what keeps
                        // the unreadable content.
                        string backupPath = Path.Combine(DataDirectory, "issues_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json.bak");
                        File.Copy(DataFilePath, backupPath, true);
                        LastLoadInfo = "数据文件加载失败，已备份原文件到 " + Path.GetFileName(backupPath);
                    }
                }
                catch { LastLoadInfo = "数据文件加载失败"; }
                // Whatever failed, the service carries on with an empty store rather than a
                // partial one.
                _store = new IssueDataStore();
            }
        }

        private void Save()
        {
            try
            {
                // Failures here are ignored, so a failed write leaves the change only in memory
                // and the caller is not told.
                Directory.CreateDirectory(DataDirectory);
                string json = JsonConvert.SerializeObject(_store, JsonSettings);
                Shared.SafeFile.WriteAllText(DataFilePath, json, null);
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}

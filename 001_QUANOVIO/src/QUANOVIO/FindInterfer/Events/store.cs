/*
 * Stores saved clash results as indented UTF-8 JSON, one file per document key, in a fixed folder
 * under the user's roaming AppData. KeyOf derives the key from the document, MigrateLegacy moves
 * an older title-named file to the key-named file, and Load and Save read or rewrite the whole
 * list at once. Load returns an empty list when the file is missing or unreadable, while Save
 * reports failure as a message string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using QUANOVIO.FindInterfer.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.FindInterfer.Events
{
    /// <summary>저장된 검사 결과 한 건.</summary>
    public class SavedCheck
    {
        public string Name { get; set; } = "";
        public DateTime SavedAt { get; set; }
        public List<InterferHit> Hits { get; set; } = new List<InterferHit>();
        /// <summary>
        /// JsonIgnore members are computed for display and are not written to the file.
        /// </summary>
        [JsonIgnore] public int Count => Hits?.Count ?? 0;
        [JsonIgnore] public string Display => Name + "  (" + Count + Lang.T("건", "건") + ")";
        [JsonIgnore] public string SubInfo => SavedAt.ToString("MM/dd HH:mm");
    }

    /// <summary>
    /// 검사 결과 저장 (AppData) — 문서 키별 JSON 파일.
    /// </summary>
    public static class InterferCheckStore
    {
        private static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QUANOVIO", "FindInterfer");

        /// <summary>문서 키 (파일명 스템, 없으면 기본값).</summary>
        public static string KeyOf(Document doc) => DocKey.FileStem(doc) ?? "checks";

        /// <summary>파일명에 쓸 수 없는 문자를 '_'로 바꾼다.</summary>
        private static string SafeName(string s)
            => string.IsNullOrWhiteSpace(s) ? "checks" : new string(s.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());

        /// <summary>
        /// A null key maps to the same default file name that KeyOf and SafeName fall back to.
        /// </summary>
        private static string FileFor(string k) => Path.Combine(Dir, (k ?? "checks") + ".json");

        /// <summary>문서 제목 기반의 예전 파일을 키 기반 파일로 옮긴다.</summary>
        public static void MigrateLegacy(string key, string docTitle)
        {
            try
            {
                string target = FileFor(key);
                // Migration happens only when a title is known and no key file exists yet, so an
                // existing key file is never overwritten.
                if (string.IsNullOrWhiteSpace(docTitle) || File.Exists(target)) return;
                string legacy = FileFor(SafeName(docTitle));
                // When both names resolve to the same file there is nothing to move.
                if (!File.Exists(legacy) || string.Equals(legacy, target, StringComparison.OrdinalIgnoreCase)) return;
                Directory.CreateDirectory(Dir);
                File.Move(legacy, target);
            }
            catch { }
        }

        public static List<SavedCheck> Load(string key)
        {
            try
            {
                string f = FileFor(key);
                if (!File.Exists(f)) return new List<SavedCheck>();
                // A file that deserializes to null still yields an empty list.
                return JsonConvert.DeserializeObject<List<SavedCheck>>(File.ReadAllText(f, System.Text.Encoding.UTF8)) ?? new List<SavedCheck>();
            }
            catch { return new List<SavedCheck>(); }
        }

        /// <summary>null = 성공, 실패 시 오류 메시지.</summary>
        public static string Save(string key, List<SavedCheck> list)
        {
            try
            {
                if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
                // The whole list is serialized and rewritten each time; saved entries are never
                // appended.
                SafeFile.WriteAllText(FileFor(key), JsonConvert.SerializeObject(list ?? new List<SavedCheck>(), Formatting.Indented), System.Text.Encoding.UTF8);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }
    }
}

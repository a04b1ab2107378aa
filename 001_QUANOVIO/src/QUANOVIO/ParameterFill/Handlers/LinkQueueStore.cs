/*
 * Keeps an in-memory queue of pending parameter writes for each document, held in a static
 * dictionary for the life of the process. Each Work holds one parameter's values, grouped per
 * file, and each file maps element ids to the string to write. Callers add Work items and then
 * query them with Peek. Forget and DropDone prune values or whole files, and any Work left with no
 * files is dropped.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using QUANOVIO.CopyParameter.Models;
using QUANOVIO.ParameterFill.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.ParameterFill.Handlers
{
    public static class LinkQueueStore
    {
        /// <summary>
        /// One file's share of a Work, with Path compared case-insensitively against the paths
        /// callers pass in.
        /// </summary>
        public class FileWork
        {
            public string Path;
            public string Name;
            public List<ElementId> TypeIds = new List<ElementId>();
            public Dictionary<ElementId, string> Values = new Dictionary<ElementId, string>();
        }
        public class Work
        {
            public string Step;
            public string Categories;
            public ParameterInfo Param;
            public ExistingMode Mode;
            public CopyParamLinkResult CopyLink;
            /// <summary>
            /// Sums values over every file, so a Work whose files all hold no values counts zero.
            /// </summary>
            public int Count => Files.Sum(d => d.Values.Count);
            public string Line1 => Param?.Name + " — " + Step;
            public string Line2
            {
                get
                {
                    string cat = string.IsNullOrEmpty(Categories) ? "-" : Categories + " 카테고리";
                    return cat + Lang.T($"  ·  {Count}개 부재 / {Files.Count}개 파일)", $"{Count} element(s) / {Files.Count} file(s))");
                }
            }
            public override string ToString() => Lang.T(
                $"{Categories} — {Param?.Name} — {Step} ({Count}개 부재 / {Files.Count}개 파일)",
                $"{Categories} — {Param?.Name} — {Step} ({Count} element(s) / {Files.Count} file(s))");
            public List<FileWork> Files = new List<FileWork>();
        }
        public const string HostPath = "<host>";
        /// <summary>
        /// Document keys match regardless of case.
        /// </summary>
        private static readonly Dictionary<string, List<Work>> _queues =
            new Dictionary<string, List<Work>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the stored list itself, created on first use, so callers' changes persist. A
        /// null or empty key gets a fresh unstored list, so Add and Clear have no lasting effect
        /// and Peek returns null.
        /// </summary>
        public static List<Work> For(string docKey)
        {
            if (string.IsNullOrEmpty(docKey))
                return new List<Work>();          // unsaved document: nothing to keep
            if (!_queues.TryGetValue(docKey, out var list))
                _queues[docKey] = list = new List<Work>();
            return list;
        }

        public static void Add(string docKey, Work w)
        {
            // A Work with no values is still queued when it carries a CopyLink.
            if (w == null || (w.Count == 0 && w.CopyLink == null)) return;        // nothing pending
            For(docKey).Add(w);
        }

        public static void Remove(string docKey, Work w) => For(docKey).Remove(w);

        public static void Clear(string docKey) => For(docKey).Clear();

        /// <summary>
        /// Scans from the newest Work to the oldest, so the latest queued value wins: if two Works
        /// for the same parameter both hold element 5 in the same file, the later one's value is
        /// returned. Returns null when no Work matches.
        /// </summary>
        public static string Peek(string docKey, string path, ElementId id, ParameterInfo p)
        {
            string key = ParameterKey(p);
            var q = For(docKey);
            for (int i = q.Count - 1; i >= 0; i--)
            {
                if (ParameterKey(q[i].Param) != key) continue;
                foreach (var fw in q[i].Files)
                {
                    if (!string.Equals(fw.Path, path, StringComparison.OrdinalIgnoreCase)) continue;
                    if (fw.Values.TryGetValue(id, out string v)) return v;
                }
            }
            return null;
        }

        /// <summary>Drop pending values for link files that have already been written.</summary>
        public static void DropDone(string docKey, System.Collections.Generic.ICollection<string> donePaths,
            System.Collections.Generic.ICollection<Work> only = null)
        {
            if (donePaths == null || donePaths.Count == 0) return;
            var done = new System.Collections.Generic.HashSet<string>(donePaths, StringComparer.OrdinalIgnoreCase);
            var q = For(docKey);
            foreach (var w in q)
            {
                // When only is given, Works outside it keep their files.
                if (only != null && !only.Contains(w)) continue;
                w.Files.RemoveAll(fw => done.Contains(fw.Path));                  // a link already written is settled
            }
            // A Work whose files were all written is removed, even one carrying a CopyLink.
            q.RemoveAll(w => w.Files.Count == 0);
        }

        /// <summary>Forget a pending value for one (link file, element, parameter) so it is
        /// not written a second time.</summary>
        public static void Forget(string docKey, string path, ElementId id, ParameterInfo p)
        {
            string key = ParameterKey(p);
            var q = For(docKey);
            foreach (var w in q)
            {
                if (ParameterKey(w.Param) != key) continue;
                foreach (var fw in w.Files)
                {
                    if (string.Equals(fw.Path, path, StringComparison.OrdinalIgnoreCase))
                        fw.Values.Remove(id);
                }
                // An emptied file is kept if it is the copy's target.
                w.Files.RemoveAll(fw => fw.Values.Count == 0 && (w.CopyLink == null || !w.CopyLink.IsTarget(fw.Path)));   // never disturb the copy's own host target
            }
            q.RemoveAll(w => w.Files.Count == 0);
        }

        /// <summary>
        /// Builds an identity for a parameter so it can be matched across Works: a name key under
        /// MatchByName, else the shared GUID, else the built-in id, else the name. A null parameter
        /// gives "-", so null matches only null.
        /// </summary>
        internal static string ParameterKey(ParameterInfo d)
        {
            if (d == null) return "-";
            if (d.MatchByName) return "N" + d.Name;   // per-file match: Id is NOT comparable across link files
            if (d.IsShared && d.SharedParamGuid.HasValue) return "S" + d.SharedParamGuid.Value.ToString();
            if (d.BuiltInParam != BuiltInParameter.INVALID) return "B" + ((int)d.BuiltInParam);
            return "N" + d.Name;
        }
    }
}

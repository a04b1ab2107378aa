/*
 * Keeps a resumable list of files for a feature's multi-file run, with a Done flag per item.
 * SplitItem holds one path, its display name and that flag. SplitPlan holds the run metadata and
 * items, counts progress, and marks items done, saving at once. Save writes a header line, then
 * one tagged line per field and per item, through SafeFile to the path SplitRun.PlanPath derives
 * from Feature and HostKey. Load runs Recover, then parses such a file, returning null when it is
 * missing, unsigned, unreadable or has no feature. Delete removes the plan file and its backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QUANOVIO.Shared
{
    public sealed class SplitItem
    {
        public string Path;          // 完整路徑, 續作時原樣交回命令
        public string Name;          // 顯示用
        public bool   Done;
        internal DateTime? timestamp;
        internal bool     checkedFlag;
        /// <summary>檔案大小(位元組), 未知為 -1。</summary>
        internal long  Size = -1;
    }

    public sealed class SplitPlan
    {
        /// <summary>
        /// Null means nothing is picked yet.
        /// </summary>
        internal HashSet<string> pickedPaths;
        internal HashSet<string> nextPickedPaths;

        public string Feature;
        /// <summary>跟進提示的標題</summary>
        public string Title;
        public string CommandKey;
        /// <summary>使用者選擇「稍後再作」就為 true。</summary>
        public bool Later;

        /// <summary>
        /// These start as the empty text rather than null, so FilePath and Save have values before
        /// they are assigned or loaded.
        /// </summary>
        public string HostKey = Resources.Strings.EmptyText();
        public string HostName = Resources.Strings.EmptyText();
        public string Version = Resources.Strings.EmptyText();
        public List<SplitItem> Items = new List<SplitItem>();

        /// <summary>
        /// Counts items that are not done and not in pickedPaths; with pickedPaths null, every
        /// unfinished item counts. Example: 5 items, 2 done, 1 of the other 3 picked gives 2.
        /// </summary>
        public int Unpicked
        {
            get { return Items.Count(IsUnpicked); }
        }

        public int DoneCount
        {
            get { return Items.Count(it => it.Done); }
        }

        /// <summary>
        /// Always equals Items.Count minus DoneCount.
        /// </summary>
        public int Remaining
        {
            get { return Items.Count(it => !it.Done); }
        }

        public bool IsDone(string path)
        {
            SplitItem it = FindItem(path);
            return it != null && it.Done;
        }

        public void MarkDone(string path)
        {
            SplitItem it = FindItem(path);
            // An unknown path or an item that is already done returns without saving, so repeated
            // calls do not rewrite the file.
            if (it == null || it.Done) return;
            it.Done = true;
            Save();
        }

        internal SplitItem FindItem(string path)
        {
            // Paths match ordinally and ignoring case; with duplicates, the first match is
            // returned.
            if (string.IsNullOrEmpty(path)) return null;
            foreach (var it in Items)
                if (string.Equals(it.Path, path, StringComparison.OrdinalIgnoreCase)) return it;
            return null;
        }

        /// <summary>
        /// Recomputed on each access, so changing Feature or HostKey changes where Save writes and
        /// what Delete removes.
        /// </summary>
        internal string FilePath
        {
            get { return SplitRun.PlanPath(Feature, HostKey); }
        }

        private bool IsUnpicked(SplitItem item)
        {
            return !item.Done && (pickedPaths == null || !pickedPaths.Contains(item.Path));
        }

        public void Save()
        {
            try
            {
                // Every error is swallowed, so callers cannot tell whether the plan reached disk.
                var lines = new List<string>();
                lines.Add(Resources.Strings.PlanHeader());
                lines.Add(Resources.Strings.FeatureTag() + Sanitize(Feature));
                lines.Add(Resources.Strings.TitleTag() + Sanitize(Title));
                lines.Add(Resources.Strings.CommandKeyTag() + Sanitize(CommandKey));
                lines.Add(Resources.Strings.HostKeyTag() + Sanitize(HostKey));
                lines.Add(Resources.Strings.HostNameTag() + Sanitize(HostName));
                lines.Add(Resources.Strings.VersionTag() + Sanitize(Version));
                lines.Add(Resources.Strings.LaterTag() + (Later ? Resources.Strings.TrueText() : Resources.Strings.FalseText()));
                // Each item line holds the tag, the Done flag, the path and the name, joined by
                // the field separator.
                foreach (var it in Items)
                    lines.Add(Resources.Strings.ItemTag() + (it.Done ? Resources.Strings.TrueText() : Resources.Strings.FalseText()) + Resources.Strings.FieldSeparator() + Sanitize(it.Path) + Resources.Strings.FieldSeparator() + Sanitize(it.Name));
                SafeFile.WriteAllLines(FilePath, lines);
            }
            catch { }
        }

        public void Delete()
        {
            try
            {
                string p = FilePath;
                if (File.Exists(p)) File.Delete(p);
                if (File.Exists(p + Resources.Strings.BackupFileSuffix())) File.Delete(p + Resources.Strings.BackupFileSuffix());
            }
            catch { }
        }

        /// <summary>
        /// Tabs and line breaks become spaces, so each value stays on its own line and cannot add
        /// fields when Load splits on tabs; null becomes the empty text.
        /// </summary>
        private static string Sanitize(string s) { return (s ?? Resources.Strings.EmptyText()).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        internal static SplitPlan Load(string path)
        {
            try {
                // Recover runs first, so a plan interrupted mid-write is restored from its temp or
                // backup file before reading.
                SafeFile.Recover(path);
                if (!File.Exists(path)) return null;
                string[] L = File.ReadAllLines(path);
                // The first line must start with the plan signature; it is not parsed as a field.
                if (L.Length == 0 || !L[0].StartsWith(Resources.Strings.PlanSignature())) return null;
                SplitPlan P = new SplitPlan();
                foreach (string ln in L.Skip(1))
                {
                    string[] c = ln.Split('\t');
                    // Lines with fewer than two fields and unknown tags are skipped; a repeated
                    // tag overwrites the earlier value.
                    if (c.Length < 2) continue;
                    switch (c[0])
                    {
                        case "F":
                            P.Feature = c[1];
                            break;
                        case "T":
                            P.Title = c[1];
                            break;
                        case "C":
                            P.CommandKey = c[1];
                            break;
                        case "H":
                            P.HostKey = c[1];
                            break;
                        case "N":
                            P.HostName = c[1];
                            break;
                        case "V":
                            P.Version = c[1];
                            break;
                        case "L":
                            // Later is true only on an exact match with the true text.
                            P.Later = c[1] == Resources.Strings.TrueText();
                            break;
                        case "I":
                            // Item lines need at least four fields; shorter ones are dropped.
                            // Loaded items keep Size at -1.
                            if (c.Length >= 4) P.Items.Add(new SplitItem { Done = c[1] == Resources.Strings.TrueText(), Path = c[2], Name = c[3] });
                            break;
                    }
                }
                // A plan without a feature is discarded, since FilePath depends on Feature.
                return string.IsNullOrEmpty(P.Feature) ? null : P;
            }
            catch { return null; }
        }
    }
}

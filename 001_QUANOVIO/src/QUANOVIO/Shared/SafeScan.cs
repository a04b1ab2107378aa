using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using CheckBoxSelection;

namespace QUANOVIO.Shared
{
    /// <summary>Iterative directory walk that survives permission-denied / unreachable network
    /// folders instead of throwing. Skips hidden/system/ReparsePoint folders and drops Revit
    /// backups. Returns the list and the count of folders it could not read.</summary>
    public static class SafeScan
    {
        // Defensive ceiling on folders visited, so a cyclic or very deep tree cannot grow
        // the stack without bound.
        const int MaxFolders = 200000;

        // Revit backup file naming: name.NNNN.rvt, or name.XXXX.NNNN.rvt.
        static readonly Regex RevitBackup = new Regex(@"(\.[\da-fA-F]{4})?\.\d{4}\.rvt$", RegexOptions.IgnoreCase);

        public static List<string> Files(string root, string pattern, out int skipped)
            => Collect(root, pattern, out skipped);

        public static List<string> Files(string root, string pattern)
        { int s; return Collect(root, pattern, out s); }

        /// <summary>Cancellable collect with a progress window: progress is reported per folder
        /// and the user can cancel; the IO runs on the calling thread.</summary>
        public static List<string> FilesWithProgress(string root, string pattern, out int skipped)
        {
            using (var d = ProgressWindow.Create(Lang.T("Collecting link datacards…", "收集連結資料卡…"), true, null, false))
            {
                // Starting at MinValue makes the first folder always report. After that the window
                // updates at most every 150 ms.
                DateTime last = DateTime.MinValue;
                return Collect(root, pattern, out skipped, (folders, matches, dir) =>
                {
                    if ((DateTime.Now - last).TotalMilliseconds < 150) return;   // UI cadence
                    last = DateTime.Now;
                    d.ReportProgress(Lang.T($"Scanned {folders:N0} folders  ·  found {matches:N0}  ·  Esc cancels",
                               $"已掃描 {folders:N0} 夾  ·  已尋獲 {matches:N0}  ·  Esc 取消"), -1, -1, null);
                    d.ReportDetail(dir);
                }, () => d.IsCancelled);
            }
        }

        public static List<string> FilesWithProgress(string root, string pattern)
        { int s; return FilesWithProgress(root, pattern, out s); }

        static List<string> Collect(string root, string pattern, out int skipped,
                                    Action<int, int, string> onFolder = null, Func<bool> isCancelled = null)
        {
            var found = new List<string>();
            skipped = 0;
            if (string.IsNullOrWhiteSpace(root)) return found;

            // Fast path: a plain "*.ext" pattern is matched as a case-insensitive suffix.
            // Anything with `*`/`?` after the first character goes through Directory.GetFiles.
            string suffix = null;
            // For example, "*.rvt" gives the suffix ".rvt". A null pattern, or one with another
            // wildcard, takes the Directory.GetFiles path.
            if (pattern != null && pattern.StartsWith("*.") && pattern.IndexOfAny(new[] { '*', '?' }, 1) < 0)
                suffix = pattern.Substring(1);   // ".ifc"

            // Explicit stack instead of per-folder recursion: deep trees cannot exhaust the call stack.
            var stack = new Stack<string>();
            stack.Push(root);
            int folders = 0;
            // The ceiling counts folders popped, not stack size. Hitting it or cancelling returns
            // the partial list.
            while (stack.Count > 0 && folders < MaxFolders)
            {
                if (isCancelled != null && isCancelled()) break;       // cancelled by the user
                string dir = stack.Pop();
                folders++;
                // Progress and cancellation are checked per folder. A single large folder is read
                // without a chance to cancel.
                if (onFolder != null) onFolder(folders, found.Count, dir);

                if (suffix == null)
                {
                    // Files and subfolders are read separately, so one folder can add 2 to
                    // `skipped`.
                    try { found.AddRange(Directory.GetFiles(dir, pattern)); }
                    catch { skipped++; }
                    try
                    {
                        foreach (var sub in Directory.GetDirectories(dir))
                            if (!IsSkipDir(new DirectoryInfo(sub))) stack.Push(sub);
                    }
                    catch { skipped++; }
                }
                else
                {
                    try
                    {
                        foreach (var fsi in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                        {
                            // One enumeration yields both files and subfolders, so each folder is
                            // listed only once.
                            if ((fsi.Attributes & FileAttributes.Directory) != 0)
                            {
                                if (!IsSkipDir(fsi)) stack.Push(fsi.FullName);
                            }
                            else if (fsi.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                                found.Add(fsi.FullName);
                        }
                    }
                    catch { skipped++; }
                }
            }
            // Backups are removed after the walk, so partial or cancelled results are filtered
            // too. For example, a name ending .1a2b.0003.rvt matches and is dropped.
            found.RemoveAll(IsRevitBackup);  // Revit backups aren't source models
            return found;
        }

        public static bool IsRevitBackup(string path)
            => !string.IsNullOrEmpty(path) && RevitBackup.IsMatch(path);

        static bool IsSkipDir(FileSystemInfo d)
        {
            try
            {
                // Reparse points are skipped so links and junctions cannot loop the walk back into
                // a visited tree.
                if ((d.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) return true;
                string n = d.Name;
                if (n.EndsWith("_Datacard Files", StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(n, "$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            // If the attributes cannot be read, the folder is still pushed; a failed read of it
            // then counts in `skipped`.
            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// Remembers, per feature and host document, which files a batch already finished and with what
    /// work (a signature of it). A rerun of the same work can then skip those files; any change to
    /// the work makes the file count as not done.
    /// </summary>
    public sealed class ResumeLedger
    {
        private readonly string filePath;
        private readonly Dictionary<string, string> done = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private ResumeLedger(string filePath) { this.filePath = filePath; }

        /// <summary>One ledger file per feature and host key. A missing or unreadable file gives an empty ledger.</summary>
        public static ResumeLedger Load(string feature, string hostKey)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QUANOVIO", "Resume");
            var led = new ResumeLedger(Path.Combine(dir, DocKey.SafeName(feature ?? "resume") + "-" + DocKey.Hash8(hostKey ?? "") + ".txt"));
            try
            {
                SafeFile.Recover(led.filePath);
                if (File.Exists(led.filePath))
                    foreach (string line in File.ReadAllLines(led.filePath))
                    {
                        string[] c = line.Split('\t');
                        if (c.Length == 2 && c[0].Length > 0) led.done[c[0]] = c[1];
                    }
            }
            catch { }
            return led;
        }

        /// <summary>
        /// A signature of the work items. The order of the items does not matter; any added,
        /// removed or changed item gives another signature.
        /// </summary>
        public static string Sig(IEnumerable<string> items)
        {
            var sorted = (items ?? Enumerable.Empty<string>()).Select(s => s ?? "").OrderBy(s => s, StringComparer.Ordinal);
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", sorted)));
                return BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>True when the file was finished with the same signature.</summary>
        public bool IsDone(string path, string sig)
        {
            string s;
            return !string.IsNullOrEmpty(path) && done.TryGetValue(path, out s) && s == sig;
        }

        /// <summary>Records the file as finished and saves the ledger at once; a failed write is ignored.</summary>
        public void Mark(string path, string sig)
        {
            if (string.IsNullOrEmpty(path)) return;
            done[path] = sig ?? "";
            try { SafeFile.WriteAllText(filePath, string.Concat(done.Select(kv => kv.Key.Replace('\t', ' ') + "\t" + kv.Value + "\n"))); }
            catch { }
        }

        /// <summary>
        /// Asks whether the files finished earlier with the same work are skipped. With none
        /// finished there is nothing to ask, and the answer is no.
        /// </summary>
        public static bool AskSkipDone(int doneCount, int pendingCount, string title)
        {
            if (doneCount <= 0) return false;
            string text = Lang.T(
                doneCount + "개 파일은 같은 작업으로 이미 완료되었습니다 (남은 파일 " + pendingCount + "개).\n완료된 파일을 건너뛸까요?",
                doneCount + " file(s) were already finished with the same work (" + pendingCount + " left).\nSkip the finished files?");
            return Msg.Show(text, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
    }
}

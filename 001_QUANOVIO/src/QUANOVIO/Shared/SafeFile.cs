/*
 * Replaces whole text files by first writing a sibling temp file and forcing it to disk, then
 * swapping it in with File.Replace, which keeps the previous content as a backup file. If Replace
 * fails with an I/O, access or platform error, the old file is copied to the backup, deleted, and
 * the temp file is moved into place. Recover is the load-side counterpart: it restores a missing
 * target from the temp file or the backup.
 */
using System;
using System.IO;
using System.Text;

namespace QUANOVIO.Shared
{
    /// <summary>整份覆寫的檔案容易碎一半。改法: 寫入暫存檔 ->
    /// Flush(true) 落磁 -> File.Replace(原子換新), 舊檔留成 .bak;
    /// Replace 失敗時退回 Copy+Delete。</summary>
    public static class SafeFile
    {
        public static void WriteAllText(string path, string text, Encoding enc = null)
        {
            // Defaults to UTF-8 without a byte order mark.
            if (enc == null) enc = new UTF8Encoding(false);
            string d = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);

            string tmp = path + Resources.Strings.TempFileSuffix();
            // FileMode.Create truncates any temp file left by an earlier interrupted write.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sw = new StreamWriter(fs, enc))
            {
                // Null text is written as the empty text. Flush(true) pushes OS buffers to disk,
                // so the temp file is complete before the swap.
                sw.Write(text ?? Resources.Strings.EmptyText()); sw.Flush(); fs.Flush(true);
            }

            if (File.Exists(path))
            {
                try { File.Replace(tmp, path, path + Resources.Strings.BackupFileSuffix(), true); return; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException)
                {
                    try { File.Copy(path, path + Resources.Strings.BackupFileSuffix(), true); } catch { }
                    // File.Move fails when the destination exists, so the original is deleted
                    // first; a failed backup copy does not stop this.
                    File.Delete(path);
                }
            }
            // Also the only step when the target did not exist yet.
            File.Move(tmp, path);
        }

        public static void WriteAllLines(string path, System.Collections.Generic.IEnumerable<string> lines, Encoding enc = null)
        {
            var sb = new StringBuilder();
            // Every line, including the last, is followed by the line break. Null lines produce an
            // empty file.
            if (lines != null) foreach (var l in lines) sb.Append(l).Append(Resources.Strings.LineBreak());
            WriteAllText(path, sb.ToString(), enc);
        }

        /// <summary>載入時呼叫: 主檔丟失但暫存留著就搶回去;
        /// 否則從 bak 複製回來。</summary>
        public static void Recover(string path)
        {
            try
            {
                // An existing target always wins. A temp file is used only if it is non-empty;
                // otherwise the backup is copied without overwriting.
                if (File.Exists(path)) return;
                if (File.Exists(path + Resources.Strings.TempFileSuffix()) && new FileInfo(path + Resources.Strings.TempFileSuffix()).Length > 0)
                    File.Move(path + Resources.Strings.TempFileSuffix(), path);
                else if (File.Exists(path + Resources.Strings.BackupFileSuffix())) File.Copy(path + Resources.Strings.BackupFileSuffix(), path, false);
            }
            catch { }
        }
    }
}

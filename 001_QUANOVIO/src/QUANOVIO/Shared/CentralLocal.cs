using System;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;

namespace QUANOVIO.Shared
{
          /// <summary>
          /// Wraps one opened model: the path asked for, the open document and the save choice.
          /// Close deletes Local and its backup folder unless Kept is set.
          /// </summary>
          public sealed class CentralLocal
    {
        #region  ── 中心檔 ──
        public string Original { get; private set; }
        public string Local    { get; private set; }
        public bool IsCentral => Local != null;

        public Document Doc      { get; private set; }
        public bool     Kept     { get; private set; }
        public bool     Sync     { get; private set; }
        public void SaveBack(string comment) => SaveBack(Doc, Sync || (IsCentral && !Kept), comment);

        public static string CentralRefusal => Lang.T(Resources.Strings.CentralRefusalZh(), Resources.Strings.CentralRefusalEn());

        /// <summary>
        /// A file that cannot be read as a model counts as not workshared, so Open skips the
        /// workset setup and lets the open itself fail.
        /// </summary>
        private static bool IsWorkshared(string path)
        {
            try { return BasicFileInfo.Extract(path).IsWorkshared; }
            catch { return false; }
        }

        /// <summary>檔案本身就是中心檔(中心路徑空白或指向自己)時回 true。</summary>
        public static bool CheckCentral(string path)
        {
            // Any read error answers false, so an unreadable file is not refused here and fails
            // later in OpenQuiet.
            try
            {
                var i = BasicFileInfo.Extract(path);
                if (!i.IsWorkshared || !i.IsCentral) return false;
                string cen = null;
                // CentralPath is read on its own so a throwing getter counts as blank, which is
                // then treated as central.
                try { cen = i.CentralPath; } catch { }
                // A central file has no recorded central path or records its own location; a local
                // copy records a different one.
                return string.IsNullOrWhiteSpace(cen) || SamePath(cen, path);
            }
            catch { return false; }
        }
        private static bool SamePath(string a, string b)
        {
            // If resolving throws, e.g. on a malformed path, a plain case-insensitive compare is
            // used instead.
            try { return string.Equals(Resolve(a), Resolve(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }
        /// <summary>\\server\share 與代號機的 Z:\ 算同一個路徑, 中心檔常有人
        /// 以 UNC 形式開啟。</summary>
        private static string Resolve(string p)
        {
            // The trailing backslash is dropped so "Z:\a\" and "Z:\a" compare equal.
            string full = Path.GetFullPath(p).TrimEnd('\\');
            if (full.Length >= 2 && full[1] == ':')
            {
                try
                {
                    // n carries the buffer size in and the needed size out; a longer remote name
                    // returns nonzero and the drive path is kept.
                    var sb = new StringBuilder(512); int n = sb.Capacity;
                    // Zero means success: with Z: mapped to \\srv\share, "Z:\p\m.rvt" becomes
                    // "\\srv\share\p\m.rvt".
                    if (WNetGetConnection(full.Substring(0, 2), sb, ref n) == 0)
                        full = sb.ToString().TrimEnd('\\') + full.Substring(2);
                }
                catch { }
            }
            return full;
        }
        /// <summary>查代號機對到的來源。</summary>
        [System.Runtime.InteropServices.DllImport("mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>中心檔直接拒絕; 其餘照選項開啟, 開不成時清理。</summary>
        public static CentralLocal Open(Autodesk.Revit.ApplicationServices.Application app,
                                        string path, OpenOptions opts = null, bool? sync = null,
                                        bool skipWorksets = false)
        {
            CentralLocal c = new CentralLocal { Original = path, Sync = sync == true };
            opts = opts ?? new OpenOptions();
            ModelPath mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(path);
            // Refused before any open, so a central file is never opened.
            if (CheckCentral(path)) throw new InvalidOperationException(CentralRefusal);

            if (IsWorkshared(path))
            {
                try
                {
                    // Workset setup errors are swallowed; the open goes ahead with whatever
                    // configuration opts already held.
                    opts.SetOpenWorksetsConfiguration(skipWorksets
                        ? WorksetSkip.Config(mp)
                        : new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets));
                }
                catch { }
            }
            // A failed open cleans up before rethrowing, so the caller still gets the original
            // exception.
            try { c.Doc = OpenQuiet.Open(app, mp, opts); }
            catch { c.Cleanup(); throw; }
            if (c.Doc == null) { c.Cleanup(); return c; }
            return c;
        }
        #endregion

        #region  ── 儲存/關閉 ──
        public static void SaveBack(Document d, bool central, string comment)
        {
            if (d.IsWorkshared)
            {
                var so = new SynchronizeWithCentralOptions();
                // Relinquish everything and save the local file first, so the sync leaves nothing
                // borrowed and the local copy matches central.
                so.SetRelinquishOptions(new RelinquishOptions(true));
                so.SaveLocalBefore = true;
                // A null comment is replaced by the product name.
                so.Comment = comment ?? Resources.Strings.ProductName();
                try { d.SynchronizeWithCentral(new TransactWithCentralOptions(), so); }
                catch (Exception ex)
                {
                    // 同步失敗（例：另一人先佔有元素）時降級存檔，免得呼叫端拿不到修改。
                    try { d.Save(); } catch { }
                    // The sync error text is appended, and the original stays as InnerException.
                    throw new InvalidOperationException(Lang.T(Resources.Strings.SyncFailedZh(), Resources.Strings.SyncFailedEn()) + ex.Message, ex);
                }
            }
            else
            {
                d.Save();
            }
        }

        public void Close()
        {
            // Close(false) discards unsaved changes, so SaveBack must come first. Errors on an
            // already invalid document are ignored.
            try { if (Doc != null && Doc.IsValidObject) Doc.Close(false); }
            catch { }
            // Doc is cleared first so a second Close does not touch the document again.
            Doc = null; Cleanup();
        }

        private void Cleanup() { if (!Kept) Delete(Local); }
        #endregion

        #region  ── 本機副本 ──
        public static string KeepLocalPath(Autodesk.Revit.ApplicationServices.Application app, string centralPath)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Fixed name without a timestamp, so reopening the same central file for the same user
            // gives the same path in Documents.
            string u = null; try { u = app?.Username; } catch { }
            if (string.IsNullOrWhiteSpace(u)) u = Environment.UserName;
            // User names may hold characters that are illegal in file names.
            foreach (char ch in Path.GetInvalidFileNameChars()) u = u.Replace(ch, '_');
            return Path.Combine(folder,
                Path.GetFileNameWithoutExtension(centralPath) + Resources.Strings.NameSeparator() + u + Resources.Strings.RevitFileExtension());
        }

        public static string MakeLocalPath(string centralPath)
        {
            string folder = Path.Combine(Path.GetTempPath(), Resources.Strings.ProductName(), Resources.Strings.LocalFolderName());
            Directory.CreateDirectory(folder);
            // User name and timestamp keep repeated opens apart, except two made within one
            // timestamp step.
            return Path.Combine(folder, Path.GetFileNameWithoutExtension(centralPath) + Resources.Strings.NameSeparator() + Environment.UserName +
                                        Resources.Strings.NameSeparator() + DateTime.Now.ToString(Resources.Strings.TimestampFormat()) + Resources.Strings.RevitFileExtension());
        }

        /// <summary>
        /// Best effort: a blank path does nothing and every error is ignored.
        /// </summary>
        public static void Delete(string localPath)
        {
            if (string.IsNullOrWhiteSpace(localPath)) return;
            try { if (File.Exists(localPath)) File.Delete(localPath); } catch { }
            try
            {
                // Also removes the sibling folder named after the file plus BackupFolderSuffix.
                string loc = Path.Combine(Path.GetDirectoryName(localPath),
                    Path.GetFileNameWithoutExtension(localPath) + Resources.Strings.BackupFolderSuffix());
                if (Directory.Exists(loc)) Directory.Delete(loc, true);
            }
            catch { }
        }
        #endregion
    }
}

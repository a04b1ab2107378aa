/*
 * Decides whether files on network locations should be handled as copies, and checks network
 * folders without hanging the caller. A per-user on/off setting is persisted to a file under
 * roaming AppData and cached in a static field after its first read. ShouldCopy combines that
 * setting with IsNetwork, and Reachable uses IsNetwork to choose between a direct check and a
 * time-limited background check.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace QUANOVIO.Shared
{
    /// <summary>ネットワーク上のファイル・フォルダを扱うための共通の小道具。</summary>
    public static class NetPath
    {
        private static readonly string filePath = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), Resources.Strings.cg(), Resources.Strings.bLy());

        /// <summary>設定値のキャッシュ（最初の参照時に一度だけ読む）。</summary>
        private static bool? server;

        /// <summary>サーバー上のファイルをコピーして扱うかどうか（既定＝オフ）。
        /// 値は設定ファイルに保存する。</summary>
        public static bool CopyServerFiles
        {
            get
            {
                // Only the first get reads the file; the outcome, including false after a read
                // error, is kept for the rest of the process unless the setter replaces it.
                if (server == null)
                {
                    try
                    {
                        server = File.Exists(filePath)
                            && File.ReadAllText(filePath).Trim() == Resources.Strings.W();
                    }
                    catch { server = false; }
                }
                return server.Value;
            }
            set
            {
                server = value;
                try
                {
                    // The folder is created before writing, so the first save works on a machine
                    // where it does not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    File.WriteAllText(filePath, value ? Resources.Strings.W() : Resources.Strings.v());
                }
                catch { /* 保存できなくても設定は反映済み */ }
            }
        }

        /// <summary>このパスはネットワーク上？（UNC または Network 型のドライブ）。
        /// 判定中に例外になった場合は false。</summary>
        public static bool IsNetwork(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                // A path with this resource prefix counts as network straight away, without the
                // GetFullPath and DriveInfo calls below.
                if (path.StartsWith(Resources.Strings.aa())) return true;
                // GetFullPath resolves a relative path against the current directory, so a
                // relative path is judged by that directory's drive.
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root)) return false;
                return new DriveInfo(root).DriveType == DriveType.Network;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>このパスをコピー対象にするべきかの判定（オン、かつネットワーク上）。</summary>
        public static bool ShouldCopy(string path)
        {
            return CopyServerFiles && IsNetwork(path);
        }

        /// <summary>フォルダの到達性。ネットワーク上のフォルダは Directory.Exists が
        /// 長くブロックし得るため、別スレッドで確認して timeoutMs を過ぎたら false。
        /// ローカルはそのまま確認する。</summary>
        public static bool Reachable(string dir, int timeoutMs = 3000)
        {
            if (string.IsNullOrWhiteSpace(dir)) return false;
            // Local folders are checked directly on the calling thread; any exception counts as
            // unreachable.
            if (!IsNetwork(dir)) { try { return Directory.Exists(dir); } catch { return false; } }
            try
            {
                // Wait with a timeout does not cancel the check: on timeout false is returned
                // while Directory.Exists keeps running on a pool thread. Example: a server that
                // stalls for 20 s yields false after the default 3000 ms.
                Task<bool> t = Task.Run(() => { try { return Directory.Exists(dir); } catch { return false; } });
                return t.Wait(timeoutMs) && t.Result;
            }
            catch { return false; }

        }
    }
}

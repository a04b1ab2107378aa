/*
 * Appends timestamped diagnostic lines to a text file in a fixed subfolder of the roaming
 * application-data folder, and supplies helpers that mask license keys and e-mail addresses before
 * they reach a log line. Writes are gated by a static flag and serialized with a lock, and any I/O
 * failure is swallowed so logging cannot stop the caller.
 */
using System;
using System.IO;
using System.Text;
using App.Geometry;

namespace Diagnostics
{
    /// <summary>
    /// Loguje licenční aktivitu do %APPDATA%\QUANOVIO\license_activity.txt
    /// </summary>
    internal static class DiagnosticLog
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Read-only and false here, so WriteLog returns at once and no folder or file is created.
        /// </summary>
        private static readonly bool _enabled = false;

        private static string LogPath =>
            Path.Combine(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "QUANOVIO"),
                "license_activity.txt");

        public static void WriteLog(string message)
        {
            if (!_enabled) return;
            try
            {
                var dir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                var version = GetVersion();
                // Each line holds local time, a fixed LICENSE tag, the app version and the
                // message, and ends with the platform newline.
                var line = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1} v{2}] {3}{4}",
                                         DateTime.Now, "LICENSE", version, message, Environment.NewLine);
                lock (_lock)
                {
                    // UTF8Encoding(false) writes no byte-order mark, so repeated appends do not
                    // scatter BOMs through the file.
                    File.AppendAllText(LogPath, line, new UTF8Encoding(false));
                }
            }
            catch { /* log nesmí shodit app */ }
        }

        private static string GetVersion()
        {
            // A version lookup that throws yields "unknown" so the log call still succeeds.
            try { return AppVersion.Version; } catch { return "unknown"; }
        }

        public static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            // Keeps up to four leading characters plus the full length, e.g. "ABCDEFGH" becomes
            // "ABCD***(8)", while "abc" stays whole as "abc***(3)".
            return (key.Length <= 4 ? key : key.Substring(0, 4)) + "***(" + key.Length.ToString() + ")";
        }

        public static string MaskEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return email;
            int at = email.IndexOf('@');
            // No '@', or '@' as the first character, gives just "***".
            if (at <= 0) return "***";
            string local = email.Substring(0, at);
            string domain = email.Substring(at);
            string firstTwo = local.Length <= 2 ? local.Substring(0, 1) : local.Substring(0, 2);
            return firstTwo + "***" + domain;
        }
    }
}

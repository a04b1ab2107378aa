using System;
using System.IO;

namespace QUANOVIO.Chat
{
    /// <summary>
    /// The local cache of chat pictures in the temp folder. A cached file is named after its
    /// attachment key; files older than a week are removed.
    /// </summary>
    public static class TempFileCache
    {
        private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

        public static string Dir => Path.Combine(Path.GetTempPath(), "QUANOVIO", "ChatCache");

        public static void PurgeExpired()
        {
            if (!Directory.Exists(Dir)) return;
            foreach (string file in Directory.GetFiles(Dir))
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > MaxAge) File.Delete(file);
        }

        /// <summary>Removes the cached files whose names start with the given text (a room's pictures).</summary>
        public static void RemoveEntries(string prefix)
        {
            if (string.IsNullOrEmpty(prefix) || !Directory.Exists(Dir)) return;
            string flat = prefix.Replace('/', '_').Replace('\\', '_');
            foreach (string file in Directory.GetFiles(Dir, flat + "*"))
                File.Delete(file);
        }
    }
}

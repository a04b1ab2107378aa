using System;
using System.IO;
using System.Text;

namespace CheckBoxSelection
{
    // Plaintext diary, off by default. Activity lines are appended to a file
    // in the per-user application data folder.
    internal static class FileLog
    {
        /// <summary>
        /// The folder and file names come from resources, so the path is rebuilt on every call.
        /// </summary>
        internal static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.cg(), Resources.Strings.Cka());

        // Failed appends are swallowed deliberately: a write failure must
        // never cascade into the caller.
        internal static void Write(string message)
        {
            if (!enabled)
                return;
            try
            {
                // One lock covers the size check, the delete and the append, so writes from
                // connection threads and the updater never interleave.
                lock (gate)
                {
                    string file = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(file));

                    // Size-capped: past the cap the file is deleted so a
                    // left-on diary cannot grow unbounded.
                    var info = new FileInfo(file);
                    // The check runs before the append, so the file can pass 2,000,000 bytes by
                    // one line; past that it starts again empty rather than being trimmed.
                    if (info.Exists && info.Length > 2_000_000)
                        info.Delete();

                    File.AppendAllText(
                        file,
                        DateTime.Now.ToString(Resources.Strings.CkB()) + Resources.Strings.gI() + message + Resources.Strings.gh(),
                        new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }

        internal static string Format(double value) =>
            value.ToString(Resources.Strings.UJ(), System.Globalization.CultureInfo.InvariantCulture);

        internal static void A(string message) => Write(message);

        internal static string A(double value) => Format(value);

        /// <summary>
        /// Every Write is a no-op until something sets this to true.
        /// </summary>
        internal static bool enabled = false;
        private static readonly object gate = new object();
    }
}

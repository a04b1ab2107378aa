using System;
using System.Windows;

namespace QUANOVIO.Shared
{
    /// <summary>Native Explorer-style folder picker (OpenFolderDialog — the same
    /// IFileOpenDialog used by Save As / Open).</summary>
    public static class ExplorerFolderPicker
    {
        /// <summary>Returns the chosen folder path, or null when cancelled.</summary>
        public static string Pick(string title, string initialDir)
        {
            // A blank or missing start folder falls back to Documents, so the dialog never opens
            // on a path that does not exist.
            if (string.IsNullOrWhiteSpace(initialDir) || !System.IO.Directory.Exists(initialDir))
                initialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = string.IsNullOrEmpty(title) ? "pick a folder" : title,
                InitialDirectory = initialDir
            };
            // ShowDialog returns a nullable bool, so anything but true (cancel, closed window)
            // yields null.
            return dlg.ShowDialog() == true ? dlg.FolderName : null;
        }
    }
}

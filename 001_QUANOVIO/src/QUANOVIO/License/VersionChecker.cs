using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using App.Geometry;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;

namespace QUANOVIO.License
{
    /// <summary>What the user picked in the update dialog. None is Later or closing it.</summary>
    public enum UpdateChoice
    {
        None,
        Download,
        BrowserDownload,
        Browser
    }

    /// <summary>
    /// Asks the licence service for the latest version in the background at startup. When it is
    /// newer than this build, the update dialog opens on an idle tick, unless the user snoozed that
    /// version. Any failure leaves HasUpdate false.
    /// </summary>
    public static class VersionChecker
    {
        private const string kVersionUrl  = "https://license-service.example/version";
        private const string kDownloadUrl = "https://license-service.example/download";

        private class VersionInfo
        {
            [JsonProperty("version")] public string Version { get; set; }
            [JsonProperty("notes")]   public string Notes   { get; set; }
            [JsonProperty("url")]     public string Url     { get; set; }
        }

        private static volatile VersionInfo _latest;
        private static UIControlledApplication _app;

        public static bool HasUpdate => _latest != null;
        public static string AvailableVersion => _latest?.Version;

        private static string SnoozeFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QUANOVIO", "update-snooze.txt");

        public static void CheckForUpdate(UIControlledApplication app)
        {
            _app = app;
            Task.Run(() =>
            {
                try
                {
                    using (var wc = new TimeoutWebClient(4000) { Encoding = System.Text.Encoding.UTF8 })
                    {
                        var info = JsonConvert.DeserializeObject<VersionInfo>(wc.DownloadString(kVersionUrl));
                        if (info != null && IsNewer(info.Version, AppVersion.Version)) _latest = info;
                    }
                }
                catch { }
            });
            app.Idling += OnIdling;
        }

        /// <summary>True only when both parse as versions and the offered one is higher.</summary>
        internal static bool IsNewer(string offered, string current) =>
            Version.TryParse(offered, out var o) && Version.TryParse(current, out var c) && o > c;

        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            var info = _latest;
            // Stays subscribed until an answer with a newer version arrives.
            if (info == null) return;
            try { _app.Idling -= OnIdling; } catch { }
            try
            {
                if (File.Exists(SnoozeFile) && File.ReadAllText(SnoozeFile).Trim() == info.Version) return;
                var dlg = new UpdateDialog(info.Version, info.Notes);
                dlg.ShowDialog();
                if (dlg.Snooze)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SnoozeFile));
                    File.WriteAllText(SnoozeFile, info.Version);
                }
                switch (dlg.Result)
                {
                    case UpdateChoice.Download: DownloadInteractive(null); break;
                    case UpdateChoice.BrowserDownload: OpenUrl(info.Url ?? kDownloadUrl); break;
                    case UpdateChoice.Browser: OpenUrl(kDownloadUrl); break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Downloads the installer into the temp folder and starts it. The owner is disabled while
        /// it downloads. If the download fails, the download page opens in the browser instead.
        /// </summary>
        public static void DownloadInteractive(Window owner)
        {
            string url = _latest?.Url ?? kDownloadUrl;
            if (owner != null) owner.IsEnabled = false;
            try
            {
                string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
                using (var wc = new TimeoutWebClient(120000)) wc.DownloadFile(url, file);
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            }
            catch { OpenUrl(kDownloadUrl); }
            finally { if (owner != null) owner.IsEnabled = true; }
        }

        private static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }
    }
}

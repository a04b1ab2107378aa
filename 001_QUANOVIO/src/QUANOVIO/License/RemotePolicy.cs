using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using App.Geometry;
using Diagnostics;
using Resources;

namespace QUANOVIO.License
{
    /// <summary>
    /// Remote kill-switch, feature toggles and global notices.
    ///
    /// PUBLIC, NON-SECRET, cached locally last-known-good, so it works even when
    /// the service is unreachable. NEVER let this class throw into host startup:
    ///   - Load() returns the cache and kicks a short-timeout async fetch; callers read cached state.
    ///   - IsDisabled / PendingNotice never throw; they return the cached default on any fault.
    /// </summary>
    public static class RemotePolicy
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Every read and write of this reference goes through Gate. The background fetch swaps in
        /// a whole new object rather than mutating this one.
        /// </summary>
        private static PolicyData Cur; // last-known-good state; loaded lazily on first access
        private static UIControlledApplication pendingApp;
        private static DateTime startTime;

        // { ok, notice, noticeId, disable:[featureKey...], freeFeatures:[...] }
        private class PolicyData
        {
            public bool Ok { get; set; }
            public string notice { get; set; }
            public string noticeId { get; set; }
            public List<string> disable { get; set; }
            public List<string> freeFeatures { get; set; }
        }

        private static string CacheFile
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QUANOVIO.License");
                Directory.CreateDirectory(dir);
                // Reading this property creates the folder, which SeenFile also lives in.
                return Path.Combine(dir, nameof(RemotePolicy));
            }
        }

        /// <summary>Load cache + kick background fetch. Safe on startup; call once.</summary>
        public static void Load()
        {
            lock (Gate)
            {
                if (Cur == null)
                {
                    // A missing or unreadable cache falls back to an empty policy, with nothing
                    // disabled and no notice.
                    Cur = TryCache() ?? new PolicyData();
                }
            }
            try
            {
                // Fire-and-forget refresh; does NOT block the caller. Failures ignored.
                Task.Run(() =>
                {
                    var fresh = TryFetch();
                    if (fresh != null)
                    {
                        lock (Gate) { Cur = fresh; }
                        // Only fetched policies with Ok true are cached, so a failed or Ok:false
                        // response leaves the last good state in place.
                        TryWriteCache(fresh);
                    }
                });
            }
            catch { }
        }

        private static PolicyData TryFetch()
        {
            try
            {
                // Short timeout so startup / idle checks can never stall Revit. 4s.
                using (var client = new TimeoutWebClient(4000) { Encoding = System.Text.Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.CacheControl] = Strings.NoCacheHeader();
                    // Appending the current tick count makes every URL distinct, so no
                    // intermediate cache returns a stale copy.
                    var url = Strings.PolicyUrl() + DateTime.UtcNow.Ticks.ToString();
                    var json = client.DownloadString(url);
                    var p = JsonConvert.DeserializeObject<PolicyData>(json);
                    // A response without Ok true is treated like a network failure.
                    return p != null && p.Ok ? p : null;
                }
            }
            catch
            {
                return null;
            }
        }

        private static PolicyData TryCache()
        {
            try
            {
                if (!File.Exists(CacheFile)) return null;
                return JsonConvert.DeserializeObject<PolicyData>(File.ReadAllText(CacheFile));
            }
            catch { return null; }
        }

        private static void TryWriteCache(PolicyData p)
        {
            try
            {
                File.WriteAllText(CacheFile, JsonConvert.SerializeObject(p), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        private static PolicyData Current
        {
            get
            {
                lock (Gate)
                {
                    if (Cur == null) { Cur = TryCache() ?? new PolicyData(); }
                    return Cur;
                }
            }
        }

        /// <summary>True if the remote policy has featureKey on the kill-list. Never throws; default false.</summary>
        public static bool IsDisabled(string featureKey)
        {
            if (string.IsNullOrEmpty(featureKey)) return false;
            try
            {
                var list = Current.disable;
                // Matching ignores case, and a null list means nothing is disabled.
                return list != null && list.Any(k => string.Equals(k, featureKey, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the notice text once (so it shows a single time per noticeId), deduped via a local
        /// seen-file. null when there is no new notice. Never throws.
        /// </summary>
        public static string PendingNotice()
        {
            try
            {
                var p = Current;
                var text = p.notice; if (string.IsNullOrWhiteSpace(text)) return null;
                // Without a noticeId, the text hash stands in, so editing the text makes the
                // notice show again.
                var id = string.IsNullOrEmpty(p.noticeId) ? Hash(text) : p.noticeId;
                var seen = ReadSeen();
                // Only the last shown id is stored, so switching back to an earlier notice shows
                // it again.
                if (string.Equals(seen, id, StringComparison.Ordinal)) return null;
                // The notice is marked seen before it is returned, so one whose dialog fails to
                // appear is not retried.
                WriteSeen(id);
                return text;
            }
            catch { return null; }
        }

        private static string SeenFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QUANOVIO.License", "QUANOVIO.notice-seen.txt");
            }
        }

        private static string ReadSeen()
        {
            try { return File.Exists(SeenFile) ? File.ReadAllText(SeenFile).Trim() : null; } catch { return null; }
        }
        private static void WriteSeen(string id)
        {
            try { File.WriteAllText(SeenFile, id ?? ""); } catch { }
        }
        private static string Hash(string s)
        {
            // tiny stable hash for dedupe; content change => new notice => shows once
            ulong h = 14695981039346656037UL;
            // FNV-1a with the 64-bit offset basis and prime. The output is lowercase hex without
            // leading zeros.
            foreach (var c in s) { h ^= c; h = unchecked(h * 1099511628211UL); }
            return h.ToString("x");
        }

        /// <summary>
        /// Startup hook. Kicks Load() and subscribes once to UIControlledApplication.Idling; on the
        /// first idle tick at least six seconds after startup the handler detaches itself and shows
        /// PendingNotice() in the themed notice dialog. Never throws into host startup.
        /// </summary>
        public static void Start(UIControlledApplication app)
        {
            Load(); // kick the background fetch; never blocks
            try
            {
                pendingApp = app;
                startTime = DateTime.UtcNow;
                if (app != null) app.Idling += Idle;
            }
            catch { /* never throw into startup */ }
        }

        private static void Idle(object sender, IdlingEventArgs args)
        {
            try
            {
                // The handler returns early on every idle tick during the first six seconds.
                if ((DateTime.UtcNow - startTime).TotalSeconds < 6.0) return; // wait for Revit UI ready
                if (pendingApp != null) pendingApp.Idling -= Idle; // detach before any work: one-shot only
                pendingApp = null;

                var notice = PendingNotice();
                if (string.IsNullOrWhiteSpace(notice)) return; // PendingNotice already dedupes per noticeId

                // Stays Zero if the process has no main window handle or the lookup fails.
                IntPtr owner = IntPtr.Zero; try { owner = Process.GetCurrentProcess().MainWindowHandle; } catch { }
                MessageDialog.Show(MessageDialog.DialogKind.Notice, QUANOVIO.Shared.Lang.T("Notice", "系統通知"), notice,
                    owner, null, null);
            }
            catch
            {
                // Covers faults thrown before the detach above, so a failing handler does not keep
                // firing on later idle ticks.
                try { if (pendingApp != null) { pendingApp.Idling -= Idle; pendingApp = null; } } catch { }
            }
        }
    }
}

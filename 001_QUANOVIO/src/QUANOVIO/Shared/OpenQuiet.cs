using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using CheckBoxSelection;
using DB = Autodesk.Revit.DB;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// While a quiet scope is open, Revit dialogs are answered in code, warnings are deleted, and a
    /// background thread closes dialogs left on screen longer than the wait time, so a batch is not
    /// stopped by them.
    /// </summary>
    public static class OpenQuiet
    {
        /// <summary>
        /// Nesting count of open quiet scopes. The event handlers act only while it is above zero.
        /// </summary>
        private static int _active;
        /// <summary>
        /// Volatile because the watcher thread reads it while LongWait scopes change it on the
        /// calling thread.
        /// </summary>
        private static volatile int _waitSeconds = WaitSeconds;
        /// <summary>
        /// Seconds until the nearest watched dialog is closed, or -1 when nothing is counting down.
        /// Only the watcher thread and Stop write it.
        /// </summary>
        private static volatile int _dialogSecsLeft = -1;

        public const int WaitSeconds = 60;

        public static bool Active { get { return _active > 0; } }

        public static IDisposable Scope()
        {
            return new QuietScope();
        }

        private sealed class QuietScope : IDisposable
        {
            private bool done;
            public QuietScope()
            {
                // Only the first of nested scopes starts the watcher. Only the last one to be
                // disposed stops it.
                if (_active++ == 0)
                    DialogWatcher.Start();
            }
            public void Dispose()
            {
                // A second Dispose returns here, so it cannot take a count that belongs to another
                // scope.
                if (done) return;
                done = true;
                // The `_active > 0` test keeps the count from going below zero.
                if (_active > 0 && --_active == 0)
                    DialogWatcher.Stop();
            }
        }

        private static int _force;

        /// <summary>
        /// While set, unresolved errors get their available resolutions and stuck dialogs are
        /// dismissed in the forced order.
        /// </summary>
        public static bool Force { get { return _force > 0; } }

        public static IDisposable ForceScope()
        {
            return new ForceQuietScope();
        }

        private sealed class ForceQuietScope : IDisposable
        {
            private bool done;
            public ForceQuietScope() { _force++; }
            public void Dispose()
            {
                if (done) return;
                done = true;
                if (_force > 0) _force--;
            }
        }

        /// <summary>
        /// While above zero, the watcher neither counts down nor closes dialogs, and
        /// DialogSecondsLeft reports -1. The event handlers still answer the dialogs they
        /// recognise.
        /// </summary>
        private static int _handsOff;

        public static IDisposable HandsOff()
        {
            return new HandsOffScope();
        }

        private sealed class HandsOffScope : IDisposable
        {
            private bool done;
            public HandsOffScope() { _handsOff++; }
            public void Dispose()
            {
                if (done) return;
                done = true;
                if (_handsOff > 0) _handsOff--;
            }
        }

        /// <summary>
        /// An empty message falls back to the last unanswered dialog's text, then to a generic
        /// label. The text is flattened to one line and cut to 140 characters plus "...". _skipSeq
        /// rises on every call, and Open compares it to tell a refused model from other failures.
        /// </summary>
        internal static void RecordSkip(string message)
        {
            lock (_skipLock)
            {
                var d = message;
                if (string.IsNullOrWhiteSpace(d)) d = _lastDialogMsg;
                if (string.IsNullOrWhiteSpace(d)) d = Lang.T("Задание Revit", "a Revit dialog");
                d = d.Replace("\r", " ").Replace("\n", " ").Trim();
                if (d.Length > 140) d = d.Substring(0, 140) + "...";
                _skipped.Add(d);
                _skipSeq++;
            }
        }

        /// <summary>
        /// Returns the recorded skips and clears them, so each message is handed out once.
        /// </summary>
        public static List<string> TakeSkips()
        {
            lock (_skipLock)
            {
                var r = new List<string>(_skipped);
                _skipped.Clear();
                return r;
            }
        }

        private static readonly object _skipLock = new object();
        private static readonly List<string> _skipped = new List<string>();
        private static int _skipSeq;
        private static string _lastDialogMsg;

        public sealed class SkippedException : InvalidOperationException
        {
            public SkippedException(string text, Exception inner)
                : base(Lang.T("Revit пропускает такие модели: ", "Revit skips such models: ") + text, inner) { }
        }

        /// <summary>
        /// Skip messages already carry their own wording, so the prefix is not added to them.
        /// </summary>
        public static string FailText(Exception ex, string prefix)
        {
            if (ex is SkippedException) return ex.Message;
            return prefix + (ex != null ? ex.Message : null);
        }

        private static int SkipSeq { get { lock (_skipLock) { return _skipSeq; } } }
        private static string LastSkip { get { lock (_skipLock) { return _skipped.Count > 0 ? _skipped[_skipped.Count - 1] : null; } } }

        /// <summary>
        /// If anything was recorded as skipped during the open, the failure is rethrown as
        /// SkippedException with the latest skip text. Any other exception propagates unchanged.
        /// </summary>
        public static DB.Document Open(Autodesk.Revit.ApplicationServices.Application app, DB.ModelPath path, DB.OpenOptions options)
        {
            string vis = null;
            // The visible path only feeds the file notes and the progress label, so a path that
            // cannot be converted just leaves them out.
            try { vis = DB.ModelPathUtils.ConvertModelPathToUserVisiblePath(path); } catch { }
            ReportFileWarnings(app, vis);
            ProgressWindow.Current?.SetPendingMessage(string.IsNullOrEmpty(vis) ? "a Revit model" : System.IO.Path.GetFileName(vis));
            // A sequence number is used rather than the list count, because TakeSkips can empty
            // the list and make the count fall.
            int before = SkipSeq;
            try { using (Scope()) return app.OpenDocumentFile(path, options); }
            catch (Exception ex) when (SkipSeq != before) { throw new SkippedException(LastSkip, ex); }
            finally { ProgressWindow.Current?.SetPendingMessage(null); ProgressWindow.Current?.ReportDetail(null); }
        }

        public static DB.Document Open(Autodesk.Revit.ApplicationServices.Application app, string path)
        {
            ReportFileWarnings(app, path);
            ProgressWindow.Current?.SetPendingMessage(string.IsNullOrEmpty(path) ? "a Revit model" : System.IO.Path.GetFileName(path));
            int before = SkipSeq;
            try { using (Scope()) return app.OpenDocumentFile(path); }
            catch (Exception ex) when (SkipSeq != before) { throw new SkippedException(LastSkip, ex); }
            finally { ProgressWindow.Current?.SetPendingMessage(null); ProgressWindow.Current?.ReportDetail(null); }
        }

        /// <summary>
        /// Changes how long the watcher waits before closing a dialog. Dispose puts back the value
        /// saved at creation, so nested scopes must be disposed in reverse order.
        /// </summary>
        public static IDisposable LongWait(int secs)
        {
            return new LongWaitScope(secs);
        }

        private sealed class LongWaitScope : IDisposable
        {
            private readonly int saved;
            private bool done;
            public LongWaitScope(int secs) { saved = _waitSeconds; _waitSeconds = secs; }
            public void Dispose()
            {
                if (done) return;
                done = true;
                _waitSeconds = saved;
            }
        }

        /// <summary>
        /// Gives -1 outside a quiet scope or under HandsOff, so a countdown shows only while the
        /// watcher would act on it.
        /// </summary>
        public static int DialogSecondsLeft
        {
            get { return (_active > 0 && _handsOff == 0) ? _dialogSecsLeft : -1; }
        }

        /// <summary>
        /// Every step is wrapped, so a missing, locked or unreadable file only drops its note.
        /// Nothing is reported without a progress window or a file name.
        /// </summary>
        internal static void ReportFileWarnings(Autodesk.Revit.ApplicationServices.Application app, string fileName)
        {
            ProgressWindow prog = ProgressWindow.Current;
            if (prog == null || string.IsNullOrEmpty(fileName)) return;
            try
            {
                var parts = new List<string>();
                try
                {
                    // Size in whole megabytes, for example 52428800 bytes gives "50 МБ".
                    if (System.IO.File.Exists(fileName))
                        parts.Add($"{new System.IO.FileInfo(fileName).Length / 1048576.0:F0} МБ");
                }
                catch { }
                try
                {
                    DB.BasicFileInfo wz = DB.BasicFileInfo.Extract(fileName);
                    string verDesc = null;
                    // The properties are read by name through reflection, and the first non-empty
                    // one wins.
                    foreach (string pn in new string[] { "VersionDescription", "VersionGuid" })
                    {
                        string v = wz.GetType().GetProperty(pn)?.GetValue(wz, null) as string;
                        if (!string.IsNullOrEmpty(v)) { verDesc = v; break; }
                    }
                    // The first four-digit run in the description is compared with
                    // app.VersionNumber. For example "2023" against "2025" shows "2023 → 2025".
                    var m = verDesc != null ? System.Text.RegularExpressions.Regex.Match(verDesc, @"\d{4}") : null;
                    if (m != null && m.Success && m.Value != app.VersionNumber)
                        parts.Add(Lang.T(m.Value + " → " + app.VersionNumber + " (пересохранится)", m.Value + " → " + app.VersionNumber + " (will be upgraded)"));
                    if (wz.IsWorkshared) parts.Add(CentralLocal.CheckCentral(fileName) ? Lang.T("централ. файл (по пути)", "central file (by path)") : Lang.T("связанная модель", "linked model"));
                }
                catch { }
                prog.ReportDetail(parts.Count > 0 ? string.Join("  •  ", parts) : null);
            }
            catch { }
        }

        /// <summary>
        /// Subscription failures are swallowed, which leaves the watcher thread as the only
        /// handling for that part.
        /// </summary>
        public static void Install(UIControlledApplication app)
        {
            try { app.DialogBoxShowing += new EventHandler<DialogBoxShowingEventArgs>(OnDialogShowing); } catch { }
            try { app.ControlledApplication.FailuresProcessing += new EventHandler<FailuresProcessingEventArgs>(OnFailures); } catch { }
        }

        /// <summary>
        /// While quiet, warnings are always deleted. Errors are left alone unless Force is set.
        /// Then every error that has a resolution is resolved and the first description is recorded
        /// as a skip. The commit proceeds only if all errors were resolvable, otherwise Revit waits
        /// for the user.
        /// </summary>
        private static void OnFailures(object sender, FailuresProcessingEventArgs e)
        {
            if (!Active) return;
            try
            {
                DB.FailuresAccessor fa = e.GetFailuresAccessor();
                bool fatal = false;
                foreach (DB.FailureMessageAccessor f in fa.GetFailureMessages())
                {
                    if (f.GetSeverity() == DB.FailureSeverity.Warning) { fa.DeleteWarning(f); continue; }
                    fatal = true;
                }
                if (fatal && Force)
                {
                    string msg = null;
                    bool ok = true;
                    foreach (DB.FailureMessageAccessor f in fa.GetFailureMessages())
                    {
                        if (f.GetSeverity() == DB.FailureSeverity.Warning) continue;
                        if (msg == null) { try { msg = f.GetDescriptionText(); } catch { } }
                        if (f.HasResolutions()) fa.ResolveFailure(f);
                        else ok = false;
                    }
                    RecordSkip(msg);
                    e.SetProcessingResult(ok ? DB.FailureProcessingResult.ProceedWithCommit : DB.FailureProcessingResult.WaitForUserInput);
                }
            }
            catch { }
        }

        /// <summary>
        /// Task dialogs are answered by Choice, message boxes always get Ok, and other dialog types
        /// are left open. An unanswered dialog's text is kept so the watcher can record it if it
        /// has to close that dialog.
        /// </summary>
        private static void OnDialogShowing(object sender, DialogBoxShowingEventArgs e)
        {
            if (!Active) return;
            string id = e.DialogId ?? "";
            string msg = "";
            int answer = 0;
            try
            {
                var td = e as TaskDialogShowingEventArgs;
                var mb = e as MessageBoxShowingEventArgs;
                if (td != null) { msg = td.Message ?? ""; answer = Choice(id, msg); }
                else if (mb != null) { msg = mb.Message ?? ""; answer = (int)TaskDialogResult.Ok; }
                else msg = "диалог Revit: " + e.GetType().Name + " (неподдерживаемый тип)";
                // A 0 answer means no override, so Revit shows the dialog and the watcher handles
                // it after the wait.
                if (answer != 0) e.OverrideResult(answer);
                else lock (_skipLock) { _lastDialogMsg = msg; }
            }
            catch { }
            Watch(id, msg, answer);
        }

        /// <summary>
        /// Checks are made by dialog id, then by lower-cased message text in English and Russian.
        /// The first matching test wins, so the order matters when a message holds several phrases.
        /// A return of 0 leaves the dialog unanswered.
        /// </summary>
        private static int Choice(string id, string msg)
        {
            string m = msg.ToLowerInvariant();
            if (id.IndexOf("InvalidRolesInEditor", StringComparison.OrdinalIgnoreCase) >= 0) return (int)TaskDialogResult.CommandLink2;
            if (id.IndexOf("ChooseFacetPass", StringComparison.OrdinalIgnoreCase) >= 0) return (int)TaskDialogResult.CommandLink1;
            if (m.Contains("line pattern") || m.Contains("тип линии") || m.Contains("loadlineas") || m.Contains("charted in")) return (int)TaskDialogResult.CommandLink2;
            bool central = m.Contains("local file for central") || m.Contains("локальным файлом модели");
            // The failed-delete notice is closed unless the message is about a local file for
            // central. In that case it is left on screen.
            if (m.Contains("ignored the elements that failed to delete") || m.Contains("проигнорировал элементы, которые не могут быть удалены"))
            {
                if (!central) return (int)TaskDialogResult.Close;
                return 0;
            }
            if (m.Contains("warning:") || m.Contains("предупреждение:") || m.Contains("could not be saved") || m.Contains("не удалось сохранить"))
                return (int)TaskDialogResult.CommandLink1;
            if (m.Contains("having a problem opening this file") || m.Contains("when you save this file") || m.Contains("не удается открыть этот файл") || m.Contains("при сохранении данного файла") || m.Contains("при сохранении этого файла"))
                return (int)TaskDialogResult.CommandLink1;
            if (id.IndexOf("FileIdentityCorrupted", StringComparison.OrdinalIgnoreCase) >= 0) return (int)TaskDialogResult.Close;
            return 0;
        }

        private static void Watch(string id, string msg, int answer)
        {
        }

        private static class DialogWatcher
        {
            private static Thread _thread;
            private static volatile bool _running;

            private const int WM_CLOSE = 16;
            private const int WM_COMMAND = 273;
            private const int TDM_CLICK_BUTTON = 1126;

            private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

            [DllImport("user32.dll")]
            private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

            [DllImport("user32.dll")]
            private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

            [DllImport("user32.dll")]
            private static extern bool IsWindowVisible(IntPtr hWnd);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

            [DllImport("user32.dll")]
            private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

            /// <summary>
            /// Dialogs already on screen when watching starts go into the baseline and are never
            /// touched. A second Start does nothing while a thread is set.
            /// </summary>
            public static void Start()
            {
                if (_thread != null) return;
                var baseline = new HashSet<IntPtr>(FindDialogs());
                lock (_skipLock) { _lastDialogMsg = null; }
                _running = true;
                _thread = new Thread(() => Loop(baseline)) { IsBackground = true, Name = "OpenQuiet dialog watcher" };
                try { _thread.Start(); }
                catch { _thread = null; }
            }

            /// <summary>
            /// The thread is not joined. It sees _running on its next pass, within about 1.5
            /// seconds.
            /// </summary>
            public static void Stop()
            {
                _running = false;
                _thread = null;
                _dialogSecsLeft = -1;
            }

            /// <summary>
            /// Each new dialog is timed from the pass on which it was first seen. After
            /// _waitSeconds it is recorded as a skip once, then dismissed on every later pass with
            /// the next attempt until it is gone.
            /// </summary>
            private static void Loop(HashSet<IntPtr> baseline)
            {
                var firstSeen = new Dictionary<IntPtr, DateTime>();
                var attempts = new Dictionary<IntPtr, int>();
                while (_running)
                {
                    try
                    {
                        Thread.Sleep(1500);
                        if (!_running) break;
                        // Timers are reset, so dialogs get a fresh full wait after HandsOff ends.
                        if (_handsOff > 0)
                        {
                            firstSeen.Clear();
                            _dialogSecsLeft = -1;
                            continue;
                        }
                        List<IntPtr> dialogs = FindDialogs();
                        int left = -1;
                        foreach (IntPtr hwnd in dialogs)
                        {
                            if (baseline.Contains(hwnd)) continue;
                            if (!firstSeen.ContainsKey(hwnd)) firstSeen[hwnd] = DateTime.Now;
                            // For example, with a 60 second wait and a dialog first seen 45 s ago,
                            // 15 is left. The smallest value over all dialogs is published.
                            int remain = _waitSeconds - (int)(DateTime.Now - firstSeen[hwnd]).TotalSeconds;
                            if (remain > 0)
                            {
                                if (left < 0 || remain < left) left = remain;
                            }
                            else
                            {
                                int tries;
                                attempts.TryGetValue(hwnd, out tries);
                                // Only the first attempt records the skip, so a dialog that
                                // ignores several dismissals is reported once.
                                if (tries == 0)
                                {
                                    // The text captured from the Revit event is preferred, and the
                                    // window title is the fallback.
                                    RecordSkip(_lastDialogMsg ?? GetText(hwnd));
                                    lock (_skipLock) { _lastDialogMsg = null; }
                                }
                                Dismiss(hwnd, tries, Force);
                                attempts[hwnd] = tries + 1;
                                left = 0;
                            }
                        }
                        _dialogSecsLeft = left;
                    }
                    catch { }
                }
                _dialogSecsLeft = -1;
            }

            /// <summary>
            /// attempt % 5 cycles through five messages, so a dialog that ignores one gets the next
            /// on the following pass. Forced and normal mode use different orders.
            /// </summary>
            private static void Dismiss(IntPtr hwnd, int attempt, bool force)
            {
                if (force)
                {
                    switch (attempt % 5)
                    {
                        case 0: PostMessage(hwnd, TDM_CLICK_BUTTON, (IntPtr)1001, IntPtr.Zero); return;
                        case 1: PostMessage(hwnd, TDM_CLICK_BUTTON, (IntPtr)1, IntPtr.Zero); return;
                        case 2: PostMessage(hwnd, TDM_CLICK_BUTTON, (IntPtr)6, IntPtr.Zero); return;
                        case 3: PostMessage(hwnd, WM_COMMAND, (IntPtr)1, IntPtr.Zero); return;
                        default: PostMessage(hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); return;
                    }
                }
                switch (attempt % 5)
                {
                    case 0: PostMessage(hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); return;
                    case 1: PostMessage(hwnd, TDM_CLICK_BUTTON, (IntPtr)2, IntPtr.Zero); return;
                    case 2: PostMessage(hwnd, WM_COMMAND, (IntPtr)2, IntPtr.Zero); return;
                    case 3: PostMessage(hwnd, TDM_CLICK_BUTTON, (IntPtr)1, IntPtr.Zero); return;
                    default: PostMessage(hwnd, WM_COMMAND, (IntPtr)1, IntPtr.Zero); return;
                }
            }

            /// <summary>
            /// Returns only visible top-level windows of this process whose class is "#32770".
            /// </summary>
            private static List<IntPtr> FindDialogs()
            {
                var found = new List<IntPtr>();
                uint pid = (uint)Process.GetCurrentProcess().Id;
                EnumWindows((hwnd, lParam) =>
                {
                    try
                    {
                        uint owner;
                        GetWindowThreadProcessId(hwnd, out owner);
                        if (owner != pid || !IsWindowVisible(hwnd)) return true;
                        var cls = new StringBuilder(64);
                        GetClassName(hwnd, cls, cls.Capacity);
                        if (cls.ToString() == "#32770") found.Add(hwnd);
                    }
                    catch { }
                    return true;
                }, IntPtr.Zero);
                return found;
            }

            private static string GetText(IntPtr hwnd)
            {
                try
                {
                    // The window title, cut to 255 characters.
                    var sb = new StringBuilder(256);
                    GetWindowText(hwnd, sb, sb.Capacity);
                    return sb.ToString();
                }
                catch { return null; }
            }
        }
    }
}

/*
 * Opens Revit models inside the running Revit session one at a time, or launches another installed
 * Revit version to open them. Install stores the controlled application, creates the shared Queue
 * and hooks a one-shot Idling handler that opens any pending list saved for this Revit version.
 * OpenChain drives a progress dialog and feeds paths one at a time through Queue.Post into
 * OpenHere, advancing only after the previous open returns. Launch finds a Revit executable for a
 * version and hands it the files, either through a per-version pending file or on the command
 * line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using CheckBoxSelection;
using Microsoft.Win32;
using QUANOVIO.Shared;
using Strings = global::Resources.Strings;

namespace QUANOVIO.FileScan
{
    /// <summary>RVT를 Revit에서 여는 단일 통로. 여러 파일은 큐를 통해 하나씩 연다.
    /// Revit이 시작될 때 남겨 둔 대기 목록(15분 이내)이 있으면 먼저 연다.</summary>
    public static class RvtOpener
    {
        /// <summary>
        /// Stays null if construction throws in Install, and OpenChain then finishes without
        /// opening anything.
        /// </summary>
        public static RevitQueue Queue { get; private set; }
        static UIControlledApplication _uic;

        public static void Install(UIControlledApplication app)
        {
            _uic = app;
            try { Queue = new RevitQueue("FileScanQueue"); } catch { }
            // Defers the pending-list check until Revit raises Idling with a UIApplication as
            // sender.
            try { app.Idling += OnFirstIdling; } catch { }
        }

        static void OnFirstIdling(object sender, IdlingEventArgs e)
        {
            // Unsubscribes first so the pending list is consumed only once per session, even if
            // opening then throws.
            try { _uic.Idling -= OnFirstIdling; } catch { }
            try
            {
                var u = sender as UIApplication;
                if (u == null) return;
                // PendingQueue deletes the file as it reads it, so the same files are not reopened
                // by a later session.
                var pend = PendingQueue(u.Application.VersionNumber);
                if (pend.Count > 0) OpenChain(pend, null, null);
            }
            catch { }
        }

        /// <summary>Revit에서 파일을 연다. 성공하면 null, 실패하면 사유.
        /// 중앙 파일은 열지 않는다.</summary>
        public static string OpenHere(UIApplication ui, string path)
        {
            try
            {
                if (!File.Exists(path)) return Lang.T("파일을 찾지 못했습니다", "File not found");
                // Central models are refused with CentralNote before any open attempt; a file that
                // RvtInfo reports as Unknown is still opened.
                if (RvtInfo.Read(path).Kind == RvtInfo.Kind.Central)
                    return CentralNote;
                var mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(path);
                var oo = new OpenOptions();
                // The workset configuration is optional, and if building it throws, the default
                // OpenOptions behaviour applies.
                try { oo.SetOpenWorksetsConfiguration(WorksetSkip.Config(mp)); } catch { }
                using (OpenQuiet.Scope())
                using (OpenQuiet.HandsOff())
                {
                    Document doc = null;
                    // The document is loaded without a view first; activating by path afterwards
                    // then switches to the already open document.
                    try { doc = ui.Application.OpenDocumentFile(mp, oo); } catch { doc = null; }
                    if (doc != null)
                    {
                        // If activation fails, the loaded document is closed unsaved and the code
                        // falls through to the direct OpenAndActivateDocument, which is also the
                        // route when OpenDocumentFile returned null.
                        try { ui.OpenAndActivateDocument(path); return null; }
                        catch { try { doc.Close(false); } catch { } }
                    }
                    // An exception here is not caught locally, so its message becomes OpenHere's
                    // return value.
                    ui.OpenAndActivateDocument(mp, oo, false);
                }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// 여러 개를 하나씩 연다 — 하나가 끝나면 다음을 큐에 건다.
        /// </summary>
        public static void OpenChain(List<string> paths, Action<string, string> each, Action done)
        {
            // Null or empty entries are dropped, and a null list acts as empty, which finishes at
            // once and calls done.
            var list = (paths ?? new List<string>()).Where(p => !string.IsNullOrEmpty(p)).ToList();
            var pendingPaths = new Queue<string>(list);
            // Every later step is marshalled back to this dispatcher, so the chain only advances
            // if the calling thread keeps pumping messages.
            var dispatcher = Dispatcher.CurrentDispatcher;
            int totalCount = list.Count, currentIndex = 0, openedCount = 0;
            // These locals are shared by the closures below and form the chain's state: isRunning
            // keeps the Idling handler active, isWaiting marks a parked pause, and isFinished
            // makes later pump calls no-ops.
            bool isRunning = true, idlingAttached = false, isWaiting = false, isFinished = false;
            ProgressWindow progressDialog = null;
            // An empty list gets no dialog, and a dialog that fails to build leaves the chain
            // running without progress reporting.
            if (totalCount > 0)
            {
                try
                {
                    progressDialog = ProgressWindow.Create(Lang.T("중앙 파일 목록 표시", "Displaying Central-file list"), true, null, false);
                    progressDialog.ShowFiles(list.Select(p => new KeyValuePair<string, string>(p, Path.GetFileName(p))).ToList(), null);
                }
                catch { progressDialog = null; }
            }
            EventHandler<IdlingEventArgs> idlingHandler = null;
            idlingHandler = (s, e) =>
            {
                // While the chain runs, the handler asks Revit to raise Idling again without delay
                // to keep posted work flowing; once isRunning is false it detaches itself on its
                // next call.
                if (isRunning) { try { e.SetRaiseWithoutDelay(); } catch { } return; }
                try { var u = s as UIApplication; if (u != null) u.Idling -= idlingHandler; } catch { }
            };
            Action pumpStep = null;
            // Each call opens at most one file: it dequeues a path and posts the open to Queue,
            // and the posted callback schedules the next pumpStep, so opens never overlap.
            pumpStep = () =>
            {
                if (isFinished) return;
                isWaiting = false;
                bool cancelled = progressDialog != null && progressDialog.IsCancelled;
                // A pause only takes effect while files remain; the step returns with isWaiting
                // set and is resumed by the pause or cancel callbacks registered below.
                if (!cancelled && progressDialog != null && progressDialog.IsPaused && pendingPaths.Count > 0)
                {
                    isWaiting = true;
                    try { progressDialog.RequestResumeDisplay(); } catch { }
                    return;
                }
                // The chain ends when the queue is empty, Queue is missing or the user cancelled;
                // after a cancel the remaining paths are left unopened.
                if (pendingPaths.Count == 0 || Queue == null || cancelled)
                {
                    isFinished = true;
                    isRunning = false;
                    if (progressDialog != null)
                    {
                        try
                        {
                            progressDialog.ReportProgress(Lang.T($"{openedCount}{Strings.cGs()}", $"{Strings.cGT()}{openedCount}{Strings.aiV()}"), totalCount, totalCount, null);
                        }
                        catch { }
                        // The field is cleared before the delayed close, so later reporting in the
                        // chain is skipped.
                        var closing = progressDialog;
                        progressDialog = null;
                        dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Keeps the final count visible for 1.5 seconds before the window is
                            // disposed.
                            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                            timer.Tick += (s2, _) => { timer.Stop(); try { closing.Dispose(); } catch { } };
                            timer.Start();
                        }));
                    }
                    // Runs only once, because isFinished blocks any re-entry.
                    try { done?.Invoke(); } catch { }
                    return;
                }
                string currentPath = pendingPaths.Dequeue();
                currentIndex++;
                string file = Path.GetFileName(currentPath);
                if (progressDialog != null)
                {
                    // Before the open the bar shows currentIndex - 1 finished items, e.g. 0 of 3
                    // while the first file loads, and the callback later raises it to
                    // currentIndex.
                    progressDialog.ReportProgress(Lang.T(Strings.cGt() + file, Strings.cGU() + file), currentIndex - 1, totalCount,
                        Lang.T($"{Strings.aAf()}{currentIndex}{Strings.aGN()}{totalCount}", $"{Strings.aGp()}{currentIndex}{Strings.aGN()}{totalCount}"));
                    // State 1 is set before posting; the callback sets 2 when OpenHere returned
                    // null and 3 otherwise, along with the error text.
                    progressDialog.SetFileState(currentPath, 1, null);
                    progressDialog.SetPendingMessage(file);
                }
                Queue.Post(ui =>
                {
                    // The Idling handler is attached inside the posted callback, where a
                    // UIApplication is available, and only once per chain.
                    if (!idlingAttached) { try { ui.Idling += idlingHandler; idlingAttached = true; } catch { } }
                    // A failure comes back as text and is recorded, so one bad file does not stop
                    // the rest of the chain.
                    string err = OpenHere(ui, currentPath);
                    if (err == null) openedCount++;
                    if (progressDialog != null)
                    {
                        progressDialog.SetPendingMessage(null);
                        progressDialog.SetFileState(currentPath, err == null ? 2 : 3, err);
                        progressDialog.ReportProgress(null, currentIndex, totalCount,
                            Lang.T($"{Strings.aAf()}{currentIndex}{Strings.aGN()}{totalCount}", $"{Strings.aGp()}{currentIndex}{Strings.aGN()}{totalCount}"));
                    }
                    try { each?.Invoke(currentPath, err); } catch { }
                    // Background priority lets the dialog repaint before the next file starts.
                    dispatcher.BeginInvoke(pumpStep, DispatcherPriority.Background);
                });
            };
            if (progressDialog != null)
            {
                // The pause and cancel notifications re-enter pumpStep only when the chain is
                // parked; otherwise the running open's callback will call it anyway, and a second
                // call would dequeue twice.
                progressDialog.AddPaused(() => { try { dispatcher.BeginInvoke(new Action(() => { if (isWaiting) pumpStep(); })); } catch { } });
                progressDialog.AddCancelled(() => { try { dispatcher.BeginInvoke(new Action(() => { if (isWaiting) pumpStep(); })); } catch { } });
            }
            // The first step runs synchronously on the calling thread.
            pumpStep();
        }

        public static string CentralNote => Lang.T("중앙 모델은 목록 캐시에만 추가합니다(중앙 목록에서 한 항목 결정).", "Central model: added to the list cache only (decide once via the central list).");

        /// <summary>해당 버전의 Revit을 실행해 파일을 넘긴다. 성공하면 null, 실패하면 사유.</summary>
        public static string Launch(string ver, List<string> files, out string note)
        {
            note = null;
            string exe = FindRevitExe(ver);
            // Without an executable nothing is started, the reason text is returned and note stays
            // null.
            if (exe == null)
                return Lang.T(Strings.Bwv() + ver + Strings.bha(), Strings.Bwv() + ver + Strings.bhB());
            try
            {
                // With the add-in present, Revit starts without arguments and the new session's
                // OnFirstIdling opens the saved list through OpenChain, provided it starts within
                // the 15-minute window.
                if (IsAddinInstalled(ver))
                {
                    SavePending(ver, files);
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                }
                else
                {
                    // Without the add-in, one Revit process is started per file, each receiving
                    // the path wrapped in Strings.aF(), and note explains this mode.
                    foreach (string f in files)
                        Process.Start(new ProcessStartInfo(exe, Strings.aF() + f + Strings.aF()) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                    note = Lang.T(Strings.Bwv() + ver + Strings.bhb(), Strings.bhC() + ver + Strings.bhc());
                }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        static string FindRevitExe(string ver)
        {
            var roots = new[] { Environment.GetEnvironmentVariable(Strings.bhD()), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Strings.bhd() };
            // Blank roots are skipped and duplicates are removed ignoring case, so each folder is
            // probed once.
            foreach (string root in roots.Where(r => !string.IsNullOrEmpty(r)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string exe = Path.Combine(root, Strings.Sm(), Strings.BUw() + ver, Strings.bhE());
                if (File.Exists(exe)) return exe;
            }
            try
            {
                // The registry is the fallback when no candidate folder holds the executable; any
                // registry error leads to null.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.bhe() + ver))
                {
                    string dir = key?.GetValue(Strings.bhF()) as string;
                    if (!string.IsNullOrEmpty(dir))
                    {
                        string exe = Path.Combine(dir, Strings.bhE());
                        if (File.Exists(exe)) return exe;
                    }
                }
            }
            catch { }
            return null;
        }

        static bool IsAddinInstalled(string ver)
        {
            try
            {
                foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) })
                {
                    // A per-user and a machine-wide location are checked for the version's file,
                    // and finding it in either counts as installed.
                    if (File.Exists(Path.Combine(root, Strings.Sm(), Strings.SN(), Strings.bhf(), ver, Strings.bhG())))
                        return true;
                }
                string plugins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Strings.Sm(), Strings.bhg());
                if (Directory.Exists(plugins))
                {
                    foreach (string dir in Directory.GetDirectories(plugins, Strings.bhH()))
                    {
                        string manifest = Path.Combine(dir, Strings.bhh());
                        // A plug-in folder also counts when its manifest text contains
                        // Strings.bZ() followed by the version, as a plain substring test.
                        if (File.Exists(manifest) && File.ReadAllText(manifest).Contains(Strings.bZ() + ver))
                            return true;
                    }
                }
            }
            catch { }
            // Any I/O error counts as not installed, which sends Launch down the command-line
            // route.
            return false;
        }

        static string PendingFile(string ver)
        {
            // Each Revit version has its own pending file, so launches of different versions do
            // not mix their lists.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.cg(), Strings.bhI() + ver + Strings.RQ());
        }

        static void SavePending(string ver, List<string> files)
        {
            string file = PendingFile(ver);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var existing = new List<string>();
            try
            {
                if (File.Exists(file))
                {
                    // A list older than 15 minutes is replaced rather than merged; a fresh [A, B]
                    // plus new [b, C] writes A, B, C, because duplicates are dropped ignoring case
                    // and the first spelling is kept.
                    if ((DateTime.Now - File.GetLastWriteTime(file)).TotalMinutes < 15)
                        existing = File.ReadAllLines(file).ToList();
                }
            }
            catch { }
            // Writing refreshes the timestamp, so the 15-minute window restarts from the latest
            // launch.
            File.WriteAllLines(file, existing.Concat(files).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        static List<string> PendingQueue(string ver)
        {
            var list = new List<string>();
            try
            {
                string file = PendingFile(ver);
                if (!File.Exists(file)) return list;
                // A stale list is ignored, but the file is still deleted below so it never comes
                // back.
                if ((DateTime.Now - File.GetLastWriteTime(file)).TotalMinutes < 15)
                    list = File.ReadAllLines(file).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
                // If the delete throws, the lines already read are still returned; an error before
                // reading gives an empty list.
                File.Delete(file);
            }
            catch { }
            return list;
        }
    }
}

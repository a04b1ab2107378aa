/*
 * Arms a one-shot shutdown that runs after a task finishes. A button sets the armed flag; at task
 * end Finish runs, either directly or deferred to Idling through FinishLater and an external
 * event. Finish consumes the flag, appends task failures to a file, saves modified documents and,
 * only if every save succeeds, starts the shutdown command with a 60-second delay and shows a
 * countdown window. When other processes still hold busy-marker files, a wait dialog polls every
 * 30 seconds and starts the shutdown once they are gone. At startup Install hooks Idling so the
 * failures recorded last session are shown once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using QUANOVIO.IssueRecord.Services.Handlers;

namespace QUANOVIO.Shared
{
    /// <summary>タスク完了後のシャットダウン予約機能。
    /// 予約済みなら変更のある文書を保存し、カウントダウン後にシャットダウンする。</summary>
    public static class ShutdownAfter
    {
        /// <summary>
        /// Passed to the shutdown command and also used for the countdown deadline, so both count
        /// the same 60 seconds.
        /// </summary>
        private const int ShutdownDelaySeconds = 60;

        /// <summary>ボタンから予約されたか。タスク完了で消費（一度だけ）する。</summary>
        private static volatile bool armed;

        /// <summary>Idling で Finish を実行する外部イベントのハンドラー。</summary>
        private static FinishEventHandler finishHandler;
        /// <summary>
        /// Created once in Install; if Install failed it stays null, and FinishLater then disarms
        /// instead of queuing.
        /// </summary>
        private static ExternalEvent finishEvent;

        /// <summary>予約済みか。</summary>
        public static bool Armed { get { return armed; } set { armed = value; } }

    #region 失敗ファイル

        /// <summary>
        /// Failure log kept across sessions: AppendFailures adds to it and ShowPreviousFailures
        /// reads and removes it at the next startup.
        /// </summary>
        private static string FailFile => Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), Resources.Strings.cg(), Resources.Strings.bLO());

        /// <summary>起動時：前回の失敗があればお知らせを出す。</summary>
        public static void Install(UIControlledApplication app)
        {
            try
            {
                // The idling handler stays subscribed all session, but its pending flag makes it
                // act only on the first Idling event.
                IdlingHandler da = new IdlingHandler();
                finishHandler = new FinishEventHandler();
                // FinishLater can defer Finish to Idling only through this external event, so it
                // is created here at startup.
                finishEvent = SafeEvent.Create(finishHandler);
                da.pending = true;
                app.Idling += new EventHandler<IdlingEventArgs>(da.OnIdling);
            }
            catch { /* 起動時のお知らせ失敗は本処理に影響させない */ }
        }

        /// <summary>
        /// タスク完了時に呼ぶ。予約済みなら変更のある文書を保存してシャットダウンし、
        /// シャットダウンを始めた場合に true を返す。
        /// </summary>
        public static bool Finish(UIApplication app, string title,
            System.Collections.Generic.IEnumerable<string> failures, bool cancelled)
        {
            // Checking and clearing armed first means each arming triggers at most one shutdown
            // attempt, and a cancelled run also leaves it disarmed.
            if (!armed) return false;
            armed = false;
            if (cancelled) return false;   // 実行者がキャンセル：予約を解除して通常終了

            // Failures go to disk before any save or shutdown, so the next startup can report
            // them.
            AppendFailures(title, failures); // 失敗があれば次回起動時に知らせる

            // 変更のある文書を保存する
            System.Collections.Generic.List<string> fail =
                new System.Collections.Generic.List<string>();
            try
            {
                // Documents are tried one by one; an exception on one is recorded and the loop
                // continues with the rest.
                foreach (Document d in app.Application.Documents)
                {
                    try
                    {
                        // Invalid, linked and unmodified documents are left alone; only modified
                        // host documents are saved.
                        if (d == null || !d.IsValidObject || d.IsLinked) continue;
                        if (!d.IsModified) continue;   // 変更なしは何もしない
                        if (string.IsNullOrEmpty(d.PathName))
                        {
                            // 一度も保存されていない文書は保存できないため失敗として扱う
                            fail.Add(Lang.T(d.Title + Resources.Strings.bLo(), d.Title + Resources.Strings.bLP()));
                            continue;
                        }
                        d.Save();
                    }
                    catch (Exception ex)
                    {
                        // The failure entry combines the document title, a resource separator and
                        // the exception message.
                        fail.Add(SafeTitle(d) + Resources.Strings.Cu() + ex.Message);
                    }
                }
            }
            catch (Exception ex) { fail.Add(ex.Message); }
            // Any failed save aborts the shutdown so unsaved work stays open; one notice lists
            // every failure, each line with a resource prefix.
            if (fail.Count > 0)
            {
                Msg.Notify(Lang.T(Resources.Strings.bLp(), Resources.Strings.bLQ()) + string.Join(
                    Resources.Strings.aC(), fail.Select(f => Resources.Strings.aG() + f).ToArray()),
                    Lang.T(Resources.Strings.bLq(), Resources.Strings.bLR()));
                return false;
            }
            // Reached only when every modified document was saved.
            return RunShutdown();
        }

        /// <summary>
        /// Finish を外部イベント経由で後から（Idling で）実行させる。
        /// </summary>
        public static void FinishLater(string title,
            System.Collections.Generic.IEnumerable<string> failures, bool cancelled)
        {
            // Only queues the work: Finish later runs in Revit's API context through the external
            // event, with cancelled passed as false.
            if (!armed) return;
            // A cancelled task disarms here, as Finish would, without raising the event.
            if (cancelled) { armed = false; return; }
            if (finishEvent == null || finishHandler == null) { armed = false; return; }
            // Arguments travel through fields of the shared handler, so a second call before the
            // event executes replaces the title and failures of the first.
            finishHandler.Title = title;
            // ToList takes a snapshot now, so a lazily evaluated sequence is not enumerated only
            // when the event runs.
            finishHandler.failures = failures != null ? failures.ToList() : null;
            SafeEvent.RaiseQueued(finishEvent);
        }

        /// <summary>Document.Title は例外になり得るため防御的に読み取る。</summary>
        private static string SafeTitle(Document d)
        {
            try { return d.Title; } catch { return Resources.Strings.cm(); }
        }

        /// <summary>失敗を失敗ファイルに追記し、次回起動時に知らせる。</summary>
        private static void AppendFailures(string title,
            System.Collections.Generic.IEnumerable<string> failures)
        {
            // Null is treated as empty and blank entries are dropped; with nothing left the file
            // is not touched.
            System.Collections.Generic.List<string> fails =
                (failures ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            if (fails.Count == 0) return;
            try
            {
                // The whole file is read and rewritten with the new section appended, so sections
                // not yet reported remain until the next startup shows them.
                string prev = File.Exists(FailFile) ? File.ReadAllText(FailFile) : Resources.Strings.p();
                // Section layout: resource header, task title, a resource separator, timestamp,
                // then one trimmed failure per line with a resource prefix, then a closing
                // resource string.
                string sec = Resources.Strings.HH() + title + Resources.Strings.gn()
                    + DateTime.Now.ToString(Resources.Strings.aBy()) + Resources.Strings.Rh() +
                    string.Join(Resources.Strings.aC(), fails.Select(s => Resources.Strings.aG() + s.Trim()).ToArray()) +
                    Resources.Strings.gz();
                SafeFile.WriteAllText(FailFile, prev + sec, null);
            }
            catch { }
        }

        /// <summary>Revit起動時に呼ぶ。前回タスクの失敗があればお知らせを出す。
        /// 表示前にファイルを削除し、表示中にクラッシュしても再通知しない。</summary>
        private static void ShowPreviousFailures()
        {
            SafeFile.Recover(FailFile);
            if (!File.Exists(FailFile)) return;
            string text = Resources.Strings.p();
            try { text = File.ReadAllText(FailFile).Trim(); } catch { }
            // The failure file and its sibling with the resource suffix are both removed; if the
            // read above failed, text keeps its default and they are still deleted.
            try { File.Delete(FailFile); File.Delete(FailFile + Resources.Strings.kk()); } catch { }
            // A blank file is discarded without showing any notice.
            if (text.Length == 0) return;
            Msg.Notify(Lang.T(Resources.Strings.bLr(), Resources.Strings.bLS()) + text,
                Lang.T(Resources.Strings.bLs(), Resources.Strings.bLT()));
        }
    #endregion

    #region 実行中印（参照カウント方式）

        /// <summary>実行中のプロセスごとに印ファイルを置くフォルダ。
        /// 中のファイルの個数で同時実行中のプロセスの数を数える。</summary>
        private static string BusyDir => Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), Resources.Strings.cg(), Resources.Strings.bLt());

        /// <summary>実行開始時に自分の参照を表すファイルを作る。
        /// 作れないときは null（中断しない）。</summary>
        internal static string CreateBusyMarker()
        {
            try
            {
                // Each run gets its own file named from the process id, a separator and a fresh
                // GUID, so several runs in one process each hold a separate reference.
                Directory.CreateDirectory(BusyDir);
                string path = Path.Combine(BusyDir, Process.GetCurrentProcess().Id
                    + Resources.Strings.BT() + Guid.NewGuid().ToString(Resources.Strings.Rp()) + Resources.Strings.bLU());
                // The content is only a timestamp; counting relies on the file name alone.
                File.WriteAllText(path, DateTime.Now.ToString(Resources.Strings.Bcu()));
                return path;
            }
            catch { return null; }
        }

        /// <summary>実行終了時に自分の参照を表すファイルを取り除く。</summary>
        internal static void DeleteBusyMarker(string path)
        {
            // Null from a failed CreateBusyMarker is accepted and ignored, so a caller can pass
            // that result straight back.
            if (string.IsNullOrEmpty(path)) return;
            try { File.Delete(path); } catch { }
        }

        /// <summary>自分以外に生存しているプロセスの印の個数。
        /// フォルダが無い場合は 0。終了したプロセスの印は削除する。</summary>
        private static int CountOtherBusy()
        {
            int n = 0;
            int self = Process.GetCurrentProcess().Id;
            try
            {
                if (!Directory.Exists(BusyDir)) return 0;
                // Only names with a numeric prefix before the first underscore are considered;
                // that prefix is read as the owning process id.
                foreach (string s in Directory.GetFiles(BusyDir, Resources.Strings.bLu()))
                {
                    int id;
                    string name = Path.GetFileName(s);
                    int sep = name.IndexOf('_');
                    // All markers of the current process are skipped, however many there are, so
                    // only other processes hold up the shutdown.
                    if (sep <= 0 || !int.TryParse(name.Substring(0, sep), out id)
                        || id == self) continue;
                    bool alive = false;
                    // A process that can no longer be looked up counts as dead and its marker is
                    // deleted. Example: markers for live pid 100, exited pid 200 and self give 1,
                    // and the file for 200 is removed.
                    try { alive = !Process.GetProcessById(id).HasExited; } catch { }
                    if (alive) n++;
                    else try { File.Delete(s); } catch { }
                }
            }
            catch { }
            // An error while listing the folder returns the count gathered up to that point.
            return n;
        }
    #endregion

    #region シャットダウンダイアログ

        /// <summary>他のプロセスが実行中のとき待機ダイアログを出し、30 秒ごとに確認して
        /// 他が無くなればシャットダウンする。ボタンで予約を取り消す。</summary>
        private static bool ShowWaitDialog()
        {
            // Returns true once the window is shown: the shutdown counts as started, and the
            // actual command runs later from OnTick when the other processes finish.
            CountdownDialogState da = new CountdownDialogState();
            Button bt;
            da.window = BuildDialog(out da.messageBlock, out bt);
            da.cancelled = false;
            // The message is filled once before showing, with the current count of other busy
            // processes.
            da.refreshAction = new Action(da.RefreshMessage); da.refreshAction();

            // Each tick recounts the busy processes; the first tick comes 30 seconds after
            // showing, not immediately.
            da.tickTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            da.tickTimer.Tick += new EventHandler(da.OnTick);

            // 取り消し
            bt.Click += new RoutedEventHandler(da.OnCancelClicked);

            // Closed is hooked before Show, so closing the window by any route stops the timer.
            win_Closed(da);
            da.tickTimer.Start();
            // Show is non-modal: the method returns while the dialog stays up and the timer runs
            // on the dispatcher.
            da.window.Show();
            return true;
        }

        private static void win_Closed(CountdownDialogState da)
        {
            da.window.Closed += new EventHandler(da.OnWindowClosed);
        }

        /// <summary>予約済みでのみ呼ぶ。他のプロセスが実行中なら待機ダイアログを出す。
        /// true ＝シャットダウンを開始した。</summary>
        private static bool RunShutdown()
        {
            // Always asks for the busy check; only the wait dialog's tick calls
            // StartShutdown(false) to bypass it.
            return StartShutdown(true);
        }

        /// <summary>showDialog＝他のプロセスが実行中なら待機ダイアログを出す。
        /// それ以外はシャットダウンのコマンドを起動してカウントダウンを表示する。</summary>
        private static bool StartShutdown(bool showDialog)
        {
            if (showDialog && CountOtherBusy() > 0)
            {
                // If the wait dialog cannot be built or shown, false is returned and no shutdown
                // command runs.
                try { return ShowWaitDialog(); }
                catch { return false; }
            }
            try
            {
                string exe = Resources.Strings.bLV();
                // Runs the resource-named executable with a resource argument followed by the
                // delay in seconds, without a console window.
                ProcessStartInfo psi = new ProcessStartInfo(exe, Resources.Strings.bLv() + ShutdownDelaySeconds);
                psi.CreateNoWindow = true; psi.UseShellExecute = false;
                // Waits at most 5 seconds for the command to return; a null from Process.Start is
                // tolerated by the null-conditional call.
                Process.Start(psi)?.WaitForExit(5000);
            }
            catch (Exception ex)
            {
                // A failure to start the command is reported to the user and false is returned, so
                // no countdown appears.
                Msg.Notify(Lang.T(Resources.Strings.bLW(), Resources.Strings.bLw()) + ex.Message,
                    Lang.T(Resources.Strings.bLq(), Resources.Strings.bLR()));
                return false;
            }
            // The countdown only displays the time left; the command already ran, so a failure
            // here still returns true.
            try { ShowCountdown(); } catch { }

            return true;
        }
    #endregion


    #region プレビュー表示

        /// <summary>本処理を行わないプレビュー用ウィンドウ（外観・文字列は本番と同じ）。
        /// 呼び出し側が Show／Close する。</summary>
        public static Window PreviewCountdown()
        {
            // No timer or click handler is attached, so the button does nothing unless the caller
            // wires it.
            TextBlock tx; Button bt;
            Window win = BuildDialog(out tx, out bt);
            tx.Text = Lang.T(Resources.Strings.bLX(), Resources.Strings.bLx());
            return win;
        }

        /// <summary>共通のダイアログ本体（見出し・本文・ボタン）。タイトルバー無し・枠線付き。</summary>
        private static Window BuildDialog(out TextBlock message, out Button button)
        {
            // Every colour below is picked from a dark or light resource string according to the
            // current theme.
            bool dark = ThemeManager.IsDark;
            // Colours are parsed from hex strings by ColorConverter; an unparsable string throws
            // out of BuildDialog.
            Func<string, Brush> br = hex => new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
            Brush fg = br(dark ? Resources.Strings.dd() : Resources.Strings.Bp());

            StackPanel sp = new StackPanel { Margin = new Thickness(24, 20, 24, 18), Width = 340 };
            sp.Children.Add(new TextBlock
            {
                Text = Lang.T(Resources.Strings.bLq(), Resources.Strings.bLR()),
                FontSize = 14.5, FontWeight = FontWeights.Bold,
                Foreground = fg, Margin = new Thickness(0, 0, 0, 10)
            });
            TextBlock tx = new TextBlock
            {
                FontSize = 13, Foreground = fg,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18)
            };
            sp.Children.Add(tx);
            // The button template is parsed from a XAML resource string each time a dialog is
            // built.
            Button bt = new Button
            {
                Content = Lang.T(Resources.Strings.BR(), Resources.Strings.Br()), MinWidth = 94, Height = 34,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = fg,
                Background = br(dark ? Resources.Strings.aRd() : Resources.Strings.aRD()),
                BorderBrush = br(dark ? Resources.Strings.aRe() : Resources.Strings.aRE()),
                Cursor = Cursors.Hand,
                Template = (ControlTemplate)XamlReader.Parse(
                    Resources.Strings.bLY())
            };
            sp.Children.Add(bt);

            Border border = new Border
            {
                Background = br(dark ? Resources.Strings.aRB() : Resources.Strings.BH()),
                BorderBrush = br(dark ? Resources.Strings.aRc() : Resources.Strings.aRC()), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Child = sp
            };

            // WPF requires WindowStyle.None when AllowsTransparency is true; the transparent
            // background lets the rounded border and its shadow show without a window frame.
            Window win = new Window
            {
                Title = Lang.T(Resources.Strings.bLq(), Resources.Strings.bLR()),
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                Topmost = true, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = true,
                FontFamily = new System.Windows.Media.FontFamily(Resources.Strings.BJ()),
                Content = Msg.WithShadow(border, 14, dark)
            };
            // The message block and button are handed back so each caller sets its own text and
            // click behaviour.
            message = tx; button = bt;
            return win;
        }
        #endregion

        /// <summary>シャットダウンまでの残り秒数を 1 秒ごとに表示するカウントダウンウィンドウ。
        /// ボタンでコマンドを実行して閉じる。</summary>
        private static void ShowCountdown()
        {
            // Per-window state lives in its own object, so its handlers share the deadline, text
            // block and timer without static fields.
            ShutdownCountdownState da = new ShutdownCountdownState();
            Button bt;
            da.window = BuildDialog(out da.messageBlock, out bt);
            // The deadline is measured from now, after the command was started, using the same
            // 60-second delay.
            da.deadline = DateTime.Now.AddSeconds(ShutdownDelaySeconds);
            da.refreshAction = new Action(da.RefreshRemaining); da.refreshAction();

            // Each one-second tick recomputes the time left from the deadline instead of
            // decrementing a counter, so late ticks do not accumulate error.
            da.tickTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            da.tickTimer.Tick += new EventHandler(da.OnTick); da.tickTimer.Start();

            bt.Click += new RoutedEventHandler(da.OnShutdownNowClicked);
            // Closing the window stops the timer but does not touch the scheduled shutdown.
            da.window.Closed += new EventHandler(da.OnWindowClosed);
            da.window.Show();
        }

        /// <summary>Idling で Finish を実行する外部イベントハンドラー。</summary>
        private sealed class FinishEventHandler : IExternalEventHandler
        {
            /// <summary>
            /// Set by FinishLater just before the event is raised and read when Execute runs.
            /// </summary>
            public string Title;
            public System.Collections.Generic.List<string> failures;

            public string GetName()
            {
                return Resources.Strings.cgx();
            }

            public void Execute(UIApplication app)
            {
                try
                {
                    // Exceptions are swallowed so a failure in Finish does not propagate out of
                    // the external event handler.
                    Finish(app, Title, failures, false);
                }
                catch { }
            }
        }

        /// <summary>待機ダイアログの状態。</summary>
        private sealed class CountdownDialogState
        {
            public TextBlock messageBlock;
            /// <summary>
            /// Set by the cancel button or by the tick that starts the shutdown; once set, later
            /// ticks do nothing.
            /// </summary>
            public bool cancelled;
            public Action refreshAction;
            public DispatcherTimer tickTimer;
            public Window window;

            internal void RefreshMessage()
            {
                // Recounting on each refresh also deletes markers of processes that have exited.
                int n = CountOtherBusy();
                messageBlock.Text = Lang.T(
                    Resources.Strings.cgY() + n + Resources.Strings.cgy(),
                    Resources.Strings.cgZ() + n + Resources.Strings.cgz());
            }

            internal void OnTick(object sender, EventArgs e)
            {
                if (cancelled) return;
                // While other processes are busy only the message is refreshed and the dialog
                // stays open.
                if (CountOtherBusy() > 0) { refreshAction(); return; }
                tickTimer.Stop();
                // Marking cancelled before Close keeps any further tick from starting a second
                // shutdown.
                cancelled = true;
                try { window.Close(); } catch { }
                // false skips the busy check so the wait dialog is not shown again; the result is
                // not used.
                StartShutdown(false);
            }

            internal void OnCancelClicked(object sender, RoutedEventArgs e)
            {
                // Cancel only closes the dialog: armed was already cleared in Finish, so no
                // shutdown follows.
                cancelled = true;
                tickTimer.Stop();
                window.Close();
                Msg.Notify(Lang.T(Resources.Strings.cHA(), Resources.Strings.cHa()),
                    Lang.T(Resources.Strings.bLq(), Resources.Strings.bLR()));
            }

            internal void OnWindowClosed(object sender, EventArgs e)
            {
                tickTimer.Stop();
            }
        }

        /// <summary>カウントダウンウィンドウの状態。</summary>
        private sealed class ShutdownCountdownState
        {
            public DateTime deadline;
            public TextBlock messageBlock;
            public Action refreshAction;
            public DispatcherTimer tickTimer;
            public Window window;

            internal void RefreshRemaining()
            {
                // Rounds up and clamps at 0. Example: 59.2 s left shows 60; once the deadline has
                // passed it shows 0 rather than a negative number.
                int remaining = Math.Max(0, (int)Math.Ceiling((deadline - DateTime.Now).TotalSeconds));
                messageBlock.Text = Lang.T(
                    Resources.Strings.cHB() + remaining + Resources.Strings.cHb(),
                    Resources.Strings.cHC() + remaining + Resources.Strings.cHc());
            }

            internal void OnTick(object sender, EventArgs e)
            {
                refreshAction();
            }

            internal void OnShutdownNowClicked(object sender, RoutedEventArgs e)
            {
                // Stops the countdown, runs the same executable with another resource argument,
                // then closes; if that command fails to run, the window still closes and the
                // notice still appears.
                tickTimer.Stop();
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo(Resources.Strings.bLV(), Resources.Strings.cHD());
                    psi.CreateNoWindow = true; psi.UseShellExecute = false;
                    Process.Start(psi)?.WaitForExit(5000);
                }
                catch { }
                window.Close();
                Msg.Notify(Lang.T(Resources.Strings.cHA(), Resources.Strings.cHa()),
                    Lang.T(Resources.Strings.bLq(), Resources.Strings.bLR()));
            }

            internal void OnWindowClosed(object sender, EventArgs e)
            {
                tickTimer.Stop();
            }
        }

        /// <summary>起動後最初の Idling で一度だけ前回の失敗を知らせる。</summary>
        private sealed class IdlingHandler
        {
            /// <summary>
            /// Set to true by Install and cleared on the first Idling, so later events return at
            /// once.
            /// </summary>
            public bool pending;

            internal void OnIdling(object sender, IdlingEventArgs e)
            {
                if (!pending) return;
                // Cleared before showing, so an exception or a notice that triggers further idling
                // cannot show the failures twice.
                pending = false;
                try
                {
                    ShowPreviousFailures();
                }
                catch { }
            }
        }
    }
}

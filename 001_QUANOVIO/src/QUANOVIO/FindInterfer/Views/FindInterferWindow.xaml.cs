/*
 * Lets the user tick categories, families and types, optionally merge link-only nodes into that
 * tree, and then run an interference check on the element ids of the ticked types. The run handler
 * reports back through the OnProgress and OnCompleted callbacks. These marshal onto the window's
 * dispatcher into ShowProgress and ShowResult, which update the bars and fill the results panel.
 * Results are sorted into rows, filtered by the exact/partial checkboxes, and can be saved to
 * InterferCheckStore under storeKey, reloaded, exported to CSV, or zoomed to by raising zoomEvent.
 * Closing the window cancels any run and detaches every callback it set on the handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CheckBoxSelection;
using QUANOVIO.FilterPlus.Models;
using QUANOVIO.FilterPlus.ViewModels;
using QUANOVIO.FindInterfer.Events;
using QUANOVIO.FindInterfer.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.FindInterfer.Views
{
    /// <summary>
    /// 겹침 검사 창. 좌측 = 카테고리/유형 선택과 검사 옵션, 우측 = 결과·저장된 검사 패널.
    /// </summary>
    public partial class FindInterferWindow : Window
    {
        /// <summary>
        /// Default inner width of the results panel; panelWidth starts from it and then remembers
        /// the last width the user dragged to, as long as that width is at least MinPanelWidth.
        /// </summary>
        private const double PanelWidth = 760.0;
        private const double MinPanelWidth = 520.0;
        private const double SplitterWidth = 6.0;
        /// <summary>
        /// Fallback left width used only when LeftColumn has not been measured yet (ActualWidth 0)
        /// at the moment the panel expands.
        /// </summary>
        private const double MinLeftWidth = 480.0;
        private readonly FilterPlusViewModel vm;
        private readonly List<CategoryNode> allCategories;
        private readonly InterferLinkData linkData;
        private readonly int hostCount;
        /// <summary>
        /// True while the link-only nodes from linkData are merged into allCategories; OnRunClick
        /// gathers link element ids only in that state.
        /// </summary>
        private bool linkApplied;
        private readonly InterferRunHandler runHandler;
        private readonly InterferZoomHandler zoomHandler;
        private readonly Autodesk.Revit.UI.ExternalEvent zoomEvent;
        /// <summary>
        /// Last result shown in the panel; its DocTitle feeds the CSV export and is carried over
        /// when a saved check is loaded.
        /// </summary>
        private InterferResult currentResult;
        /// <summary>
        /// Left column width captured on expand, used on collapse if the column reports no
        /// ActualWidth.
        /// </summary>
        private double lastLeftWidth;
        private bool resultsExpanded;
        private readonly string docTitle;
        private readonly string docKey;
        /// <summary>
        /// Popup of the active run, null when idle; the pause and cancel callbacks compare against
        /// it to ignore clicks from a popup that is no longer current.
        /// </summary>
        private ProgressWindow progressWindow;
        /// <summary>
        /// Key under which saved checks are loaded and written; set in LoadSavedChecks to docKey or
        /// "default".
        /// </summary>
        private string storeKey;
        /// <summary>
        /// Anchor indices for Shift range toggles; -1 means no anchor, so the next Shift click acts
        /// as a plain toggle.
        /// </summary>
        private int lastCategoryIndex = -1;
        private int lastTypeIndex = -1;
        /// <summary>
        /// Full sorted result list; the grid only ever shows a filtered copy built by
        /// ApplyRowFilter.
        /// </summary>
        private List<InterferRow> rows = new List<InterferRow>();
        private double panelWidth = PanelWidth;
        private List<SavedCheck> savedChecks = new List<SavedCheck>();

        /// <summary>
        /// Measures the frame around the content as window Width minus MainGrid.ActualWidth, e.g.
        /// 1000 - 984 = 16; any value of 40 or more, or a grid not yet laid out, yields 0.
        /// </summary>
        private double WindowChromeWidth()
        {
            var w = MainGrid?.ActualWidth ?? 0;
            var chrome = w > 0 ? Width - w : 0;
            return chrome > 0 && chrome < 40 ? chrome : 0;
        }

        /// <summary>
        /// Must run on the UI thread; named controls are touched only after InitializeComponent,
        /// and the handler callbacks set here are cleared again in OnWindowClosed.
        /// </summary>
        public FindInterferWindow(FilterPlusViewModel vm, List<CategoryNode> allCategories,
            InterferLinkData linkData, int hostCount,
            InterferRunHandler handler, InterferZoomHandler zoomHandler,
            Autodesk.Revit.UI.ExternalEvent zoomEvent, string docTitle = null, string docKey = null)
        {
            this.vm = vm;
            // Copied into a new list because SetLinkApplied adds and removes link categories,
            // which must not change the caller's list.
            this.allCategories = new List<CategoryNode>(allCategories ?? new List<CategoryNode>());
            this.linkData = linkData ?? new InterferLinkData();
            this.hostCount = hostCount;
            runHandler = handler;
            this.zoomHandler = zoomHandler;
            this.zoomEvent = zoomEvent;
            this.docTitle = docTitle;
            this.docKey = docKey;
            // Set before InitializeComponent so the XAML bindings resolve against the view model
            // as soon as they are created.
            DataContext = vm;
            InitializeComponent();
            ListBoxSorter.Attach(CategoryListBox);
            FontScaler.Attach(this);
            TypeAhead.Attach(this);
            LoadSavedChecks(this.docTitle);
            this.vm.PropertyChanged += OnVmPropertyChanged;

            // The run handler calls these to report; both forward through Dispatcher.Invoke before
            // any control is touched.
            runHandler.OnProgress = OnProgress;
            runHandler.OnCompleted = OnCompleted;
            if (this.zoomHandler != null) this.zoomHandler.OnMessage = OnZoomMessage;
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
            Closed += OnWindowClosed;
        }

        private void OnRunClick(object sender, RoutedEventArgs e)
        {
            // Ignores a second click while a run is in progress.
            if (runHandler.IsRunning) return;

            // ── 선택 수집: 메인=tick→Elements / 링크=tick→(rawId→Links) ──
            var mainIds = new List<Autodesk.Revit.DB.ElementId>();
            // Groups link element ids per link key with ordinal comparison, so ids from different
            // types that belong to the same link key end up in one list.
            var linkGroups = new Dictionary<string, List<Autodesk.Revit.DB.ElementId>>(StringComparer.Ordinal);
            int linkTotal = 0;
            foreach (var c in allCategories)
                foreach (var f in c.Families)
                    foreach (var t in f.Types)
                    {
                        // Only a strict true counts; an indeterminate (null) or unticked type
                        // contributes nothing.
                        if (t.IsChecked != true) continue;
                        mainIds.AddRange(t.ElementIds);
                        // Link ids are looked up by the TypeNode itself and only while links are
                        // merged; otherwise only host ids go into the run.
                        if (linkApplied
                            && linkData.LinkIds.TryGetValue(t,
                                out var byLink))
                        {
                            foreach (var kv in byLink)
                            {
                                if (!linkGroups.TryGetValue(kv.Key, out var glist))
                                    linkGroups[kv.Key] = glist =
                                        new List<Autodesk.Revit.DB.ElementId>();
                                glist.AddRange(kv.Value);
                                linkTotal += kv.Value.Count;
                            }
                        }
                    }

            // Stops before starting anything when no ids were collected from either the host or
            // the links.
            if (mainIds.Count + linkTotal == 0)
            {
                vm.SetStatus(Lang.T("체크된 유형이 없습니다.", "No checked types."));
                return;
            }

            bool exact = ExactMatchCheckBox.IsChecked == true;
            bool partial = PartialMatchCheckBox.IsChecked == true;
            // At least one match mode is required; with both unticked the run would have nothing
            // to report.
            if (!exact && !partial)
            {
                vm.SetStatus(Lang.T("정확 일치 또는 부분 겹침 중 하나 이상을 선택하세요.",
                    "Select exact or partial match."));
                return;
            }
            // These defaults reach the options only when partial matching is off; with it on,
            // ReadRange replaces them or aborts the run after setting its own status.
            double minP = 0.1, maxP = 99.9;
            if (partial && !ReadRange(out minP, out maxP)) return;

            var opts = new InterferOptions
            {
                IncludeLinks = linkApplied,
                ExactMatch = exact,
                PartialMatch = partial,
                MinPercent = minP,
                MaxPercent = maxP,
                SameCategoryOnly = SameCategoryCheckBox.IsChecked == true
            };
            // Run stays disabled until ShowResult re-enables it on completion, cancel or failure.
            RunButton.IsEnabled = false;
            ScanProgressBar.Value = 0;
            StatusText.Text = Lang.T("실행 중...", "Running...");
            if (linkTotal > 0)
                vm.SetStatus(string.Format(
                    Lang.T("범위 수집 완료 — 본체 {0}개, 링크 {1}개 (링크 {2}개 문서) · 실행 중",
                           "Collected — host {0}, link {1} (link {2} docs) · running"),
                    mainIds.Count, linkTotal, linkGroups.Count));
            else
                vm.SetStatus(string.Format(
                    Lang.T("범위 수집 완료 — 본체 {0}개 (링크 없음) · 실행 중",
                           "Collected — host {0}, link 0 · running"), mainIds.Count));
            // Locks the option and type panels so the selection cannot change during the run.
            SetBusy(true);
            progressWindow = ProgressWindow.Create("겹침 검사", true, null, false);
            // Captured locally so each callback checks that its own popup is still the current
            // one; a late click from a disposed popup then does nothing. Both callbacks are posted
            // to the dispatcher with BeginInvoke.
            var popup = progressWindow;
            popup.AddPaused(() => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (progressWindow == popup) runHandler.Resume();
            })));
            popup.AddCancelled(() => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (progressWindow == popup) runHandler.Cancel();
            })));
            // Assigned before Start and cleared again in ShowResult and OnWindowClosed.
            runHandler.Popup = popup;
            runHandler.Start(mainIds, linkGroups, opts);
        }

        private void OnGrandViewClick(object sender, RoutedEventArgs e)
        {
            SetResultsExpanded(!resultsExpanded);
        }

        private void OnClosePanelClick(object sender, RoutedEventArgs e)
        {
            SetResultsExpanded(false);
        }

        /// <summary>
        /// Null checks cover the case where the checkbox event is raised during XAML loading,
        /// before the percent text boxes exist.
        /// </summary>
        private void OnPartialToggle(object sender, RoutedEventArgs e)
        {
            bool enabled = PartialMatchCheckBox.IsChecked == true;
            if (MinPercentTextBox != null) MinPercentTextBox.IsEnabled = enabled;
            if (MaxPercentTextBox != null) MaxPercentTextBox.IsEnabled = enabled;
        }

        /// <summary>
        /// Parses both boxes with the invariant culture, so "12.5" is accepted and "12,5" is
        /// rejected. Both values must lie in 0.1–99.9 inclusive, and min may equal max. A failed
        /// parse leaves the out values unusable, but every false return also sets a status and the
        /// caller aborts.
        /// </summary>
        private bool ReadRange(out double minP, out double maxP)
        {
            minP = 0.1;
            maxP = 99.9;
            if (!double.TryParse((MinPercentTextBox.Text ?? string.Empty).Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out minP)
                || !double.TryParse((MaxPercentTextBox.Text ?? string.Empty).Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out maxP))
            {
                vm.SetStatus(Lang.T("비율 값을 숫자로 입력하세요.", "Enter numeric percent values."));
                return false;
            }
            if (minP < 0.1 || minP > 99.9 || maxP < 0.1 || maxP > 99.9)
            {
                vm.SetStatus(Lang.T("비율은 0.1~99.9 사이여야 합니다.", "Percent must be between 0.1 and 99.9."));
                return false;
            }
            if (minP > maxP)
            {
                vm.SetStatus(Lang.T("최소 비율이 최대 비율보다 큽니다.", "Min percent exceeds max percent."));
                return false;
            }
            // Normalizes the text on success, e.g. " 5.000 " becomes "5" and "12.345" becomes
            // "12.35" under the "0.##" format.
            MinPercentTextBox.Text = minP.ToString("0.##", CultureInfo.InvariantCulture);
            MaxPercentTextBox.Text = maxP.ToString("0.##", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>결과 패널 펼침/접힘. 펼칠 때 좌측 폭은 유지하고 창 폭을 결과 패널만큼 늘린다.</summary>
        private void SetResultsExpanded(bool expand)
        {
            // Repeated calls with the same state are no-ops, so toggle and close clicks cannot
            // resize the window twice.
            if (expand == resultsExpanded) return;
            if (expand)
            {
                Rect wa = SystemParameters.WorkArea;
                // Keeps the current left width in pixels so that opening the panel widens the
                // window instead of squeezing the left side.
                double leftW = LeftColumn.ActualWidth > 0 ? LeftColumn.ActualWidth : Math.Max(MinLeftWidth, Width);
                lastLeftWidth = leftW;
                double inner = Math.Max(MinPanelWidth, panelWidth);
                if (WindowState == WindowState.Normal)
                {
                    // Caps the panel to the free work area, e.g. a 1280 width with leftW 600 gives
                    // 1280 - 600 - 6 - 12 = 662, so a remembered 760 becomes 662; if the cap would
                    // fall to 520 or below, it is skipped and the window width is clipped at the
                    // next step instead.
                    double maxInner = wa.Width - leftW - SplitterWidth - 12.0;
                    if (maxInner > MinPanelWidth) inner = Math.Min(inner, maxInner);
                }
                panelWidth = inner;
                // The left column switches from star to fixed pixels, otherwise the new right
                // column would take space from it.
                LeftColumn.Width = new GridLength(leftW);
                SidePanelGrid.Visibility = Visibility.Visible;
                PanelSplitter.Visibility = Visibility.Visible;
                SplitterColumn.Width = new GridLength(SplitterWidth);
                RightColumn.MinWidth = MinPanelWidth;
                RightColumn.Width = new GridLength(inner);
                if (WindowState == WindowState.Normal)
                {
                    // The new width is the sum of the columns plus the frame, but never wider than
                    // the work area.
                    Width = Math.Min(wa.Width, leftW + SplitterWidth + inner + WindowChromeWidth());
                    // 펼침 후 작업영역 밖으로 나가면 위치 보정
                    if (Left + Width > wa.Right) Left = Math.Max(wa.Left, wa.Right - Width);
                }
                TogglePanelButton.Content = Lang.T("접기 <<", "Hide <<");
            }
            else
            {
                // Remembers a user-dragged panel width only when it still meets the minimum, so
                // the next expand reopens at that width.
                double inner = RightColumn.ActualWidth > 0 ? RightColumn.ActualWidth : panelWidth;
                if (inner >= MinPanelWidth) panelWidth = inner;
                double leftW = LeftColumn.ActualWidth > 0 ? LeftColumn.ActualWidth : lastLeftWidth;
                SidePanelGrid.Visibility = Visibility.Collapsed;
                PanelSplitter.Visibility = Visibility.Collapsed;
                SplitterColumn.Width = new GridLength(0);
                RightColumn.MinWidth = 0;
                RightColumn.Width = new GridLength(0);
                // The left column returns to star sizing so it fills the narrowed window.
                LeftColumn.Width = new GridLength(1, GridUnitType.Star);
                // Shrinks the window back to the left width plus its frame, but not below the
                // window's MinWidth.
                if (WindowState == WindowState.Normal) Width = Math.Max(MinWidth, leftW + WindowChromeWidth());
                TogglePanelButton.Content = Lang.T("결과 보기 >>", "Expand >>");
            }
            resultsExpanded = expand;
        }

        private void ShowProgress(InterferProgress p)
        {
            // Always called through OnProgress on the UI thread; it updates both the inline bar
            // and the popup.
            if (p == null) return;
            ScanProgressBar.Value = p.Percent;
            StatusText.Text = string.Format(Lang.T("{0} — {1}/{2} ({3:F0}%) 발견 {4}건",
                                                   "{0} — {1}/{2} ({3:F0}%) found {4}"),
                p.Phase, p.Done, p.Total, p.Percent, p.Found);
            progressWindow?.ReportProgress(p.Phase, p.Done, p.Total, null);
            progressWindow?.SetProgressText(string.Format(
                Lang.T("{0}/{1} 확인 중 (찾음 {2}건)", "{0}/{1} checked (found {2})"),
                p.Done, p.Total, p.Found));
        }

        private void ShowResult(InterferResult r)
        {
            // This reset runs before the null check, so the controls are restored on every
            // completion path, even for a null result.
            RunButton.IsEnabled = true;
            CancelButton.IsEnabled = false;   // 완료·취소·실패 모든 경로에서 복귀
            SetBusy(false);
            runHandler.Popup = null;  // 완료/취소/실패 시 해제
            progressWindow?.Dispose();
            progressWindow = null;
            if (r == null) return;

            // An error takes priority over cancellation. Only a cancel without an error or hits is
            // reported as a plain cancel.
            bool cancelled = r.Cancelled && string.IsNullOrEmpty(r.Error)
                && (r.Hits == null || r.Hits.Count == 0);
            // A cancel that still produced hits falls through to the normal path, e.g. 3 hits
            // after cancel are shown with the "partial results" message.
            if (cancelled)
            {
                ScanProgressBar.Value = 0;
                StatusText.Text = string.Empty;
                vm.SetStatus(Lang.T("겹침 검사가 취소됨 — 결과 없음", "Interference check cancelled — no results"));
                return;
            }
            // An error message wins over a cancel flag, and no rows are replaced in that case.
            if (!string.IsNullOrEmpty(r.Error))
            {
                ScanProgressBar.Value = 0;
                StatusText.Text = string.Empty;  // "실행 중..." 표시 해제
                vm.SetStatus(Lang.T("겹침 검사 실패: ", "Interference check failed: ") + r.Error);
                return;
            }
            ScanProgressBar.Value = 100;
            // Every hit that is not exact is counted as partial in the status line.
            int exact = r.Hits.Count(h => h.IsExact);
            StatusText.Text = string.Format(Lang.T("완료 — 정확 {0}건, 근접 {1}건 ({2:F1}초)",
                                                   "Done — exact {0}, partial {1} ({2:F1}s)"),
                exact, r.Hits.Count - exact, r.Elapsed.TotalSeconds);

            currentResult = r;
            PopulateResults(r);
            // The panel opens on its own only when there is something to show.
            if (r.Hits.Count > 0)
            {
                SetResultsExpanded(true);
                vm.SetStatus(r.Cancelled
                    ? Lang.T("겹침 검사가 취소됨 — 현재까지 표시", "Check cancelled — partial results shown")
                    : Lang.T("겹침 검사 완료 — 우측 결과 참조", "Interference check done — see results"));
            }
            else
            {
                vm.SetStatus(r.Cancelled
                    ? Lang.T("겹침 검사가 취소됨 — 결과 없음", "Check cancelled — no results")
                    : Lang.T("겹침 없음", "No interference found"));
            }
        }

        #region 결과 패널
        /// <summary>
        /// Sorting puts exact hits first (true before false when descending), then higher
        /// percentages, e.g. exact 100, partial 80, partial 35; a null result yields an empty list.
        /// The summary counts come from all rows, not from the filtered grid.
        /// </summary>
        private void PopulateResults(InterferResult r)
        {
            rows = (r != null ? r.Hits : new List<InterferHit>())
                .OrderByDescending(h => h.IsExact)
                .ThenByDescending(h => h.Percent)
                .Select(h => new InterferRow { Hit = h })
                .ToList();
            ApplyRowFilter();
            int exact = rows.Count(row => row.Hit.IsExact);
            ResultSummaryText.Text = string.Format(
                Lang.T("전체 {0}건 — 정확 {1}건, 부분 {2}건", "Total {0} — exact {1}, partial {2}"),
                rows.Count, exact, rows.Count - exact);
            ShowMessage(Lang.T("행을 더블클릭하면 해당 위치로 이동합니다.", "Double-click a row to zoom to it."));
        }

        private void LoadSavedChecks(string title)
        {
            // An empty or null docKey shares one "default" store; MigrateLegacy runs before Load
            // so entries it migrates are included in the first load.
            storeKey = string.IsNullOrEmpty(docKey) ? "default" : docKey;
            InterferCheckStore.MigrateLegacy(storeKey, title);
            savedChecks = InterferCheckStore.Load(storeKey);
            RefreshSavedList(title);
            if (ResultSummaryText != null)
            {
                int count = savedChecks.Count;
                ResultSummaryText.Text = count <= 0
                    ? Lang.T("저장된 검사가 없습니다.", "No saved checks.")
                    : Lang.T($"저장된 검사 {count}개 — 더블클릭하여 불러오기",
                             $"{count} saved check(s) — double-click one to load it");
            }
        }

        /// <summary>
        /// Clearing and resetting ItemsSource forces the list box to re-read the same List
        /// instance, which raises no change notifications of its own.
        /// </summary>
        private void RefreshSavedList(string title)
        {
            if (SavedChecksListBox == null) return;
            SavedChecksListBox.ItemsSource = null;
            SavedChecksListBox.ItemsSource = savedChecks;
            if (DocTitleText != null)
                DocTitleText.Text = string.IsNullOrWhiteSpace(title) ? string.Empty : "문서: " + title;
        }

        private void OnSaveCheckClick(object sender, RoutedEventArgs e)
        {
            // Saves all rows, not only those visible through the exact/partial filter.
            if (rows.Count == 0)
            {
                ShowMessage(Lang.T("저장할 결과가 없습니다.", "No results to save."));
                return;
            }
            string name = SaveNameTextBox.Text != null ? SaveNameTextBox.Text.Trim() : string.Empty;
            // An empty name becomes a timestamp to the minute, so two saves in the same minute
            // share a name and the second replaces the first.
            if (name.Length == 0)
                name = DateTime.Now.ToString("yyyy-MM-dd HH:mm") + Lang.T(" 검사", " check");

            // Names match case-insensitively, e.g. saving "level 1" replaces "Level 1", which
            // keeps one entry per name.
            var existing = savedChecks.FirstOrDefault(s =>
                s != null && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null) savedChecks.Remove(existing);
            // The newest save goes to index 0, so the list reads newest first.
            savedChecks.Insert(0, new SavedCheck
            {
                Name = name,
                SavedAt = DateTime.Now,
                Hits = rows.Select(row => row.Hit).ToList()
            });
            // The whole list is written back; a null return means success and any other string is
            // shown as the failure.
            string error = InterferCheckStore.Save(storeKey, savedChecks);
            RefreshSavedList(docTitle);
            SaveNameTextBox.Clear();
            ShowMessage(error != null
                ? Lang.T("저장 실패: ", "Save failed: ") + error
                : Lang.T($"저장됨: '{name}' ({rows.Count}건)", $"Saved: '{name}' ({rows.Count} hits)"));
        }

        private void OnDeleteCheckClick(object sender, RoutedEventArgs e)
        {
            // Several saved checks can be deleted at once; the remaining list is persisted in one
            // write.
            var selected = SavedChecksListBox.SelectedItems.OfType<SavedCheck>().ToList();
            if (selected.Count == 0)
            {
                ShowMessage(Lang.T("삭제할 검사를 선택하세요.", "Select checks to delete."));
                return;
            }
            foreach (var s in selected) savedChecks.Remove(s);
            string error = InterferCheckStore.Save(storeKey, savedChecks);
            RefreshSavedList(docTitle);
            ShowMessage(error != null
                ? Lang.T("저장 실패: ", "Save failed: ") + error
                : Lang.T($"{selected.Count}개 삭제됨", $"Deleted {selected.Count} saved check(s)"));
        }

        private void OnSavedCheckDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var saved = SavedChecksListBox.SelectedItem as SavedCheck;
            // Ignores double-clicks on empty space or on saved checks without hits.
            if (saved == null || saved.Hits == null || saved.Hits.Count == 0) return;
            currentResult = new InterferResult
            {
                Hits = saved.Hits.ToList(),
                DocTitle = currentResult != null ? currentResult.DocTitle : null
            };
            PopulateResults(currentResult);
            ShowMessage(Lang.T($"불러옴: '{saved.Name}' ({saved.Count}건)",
                               $"Loaded: '{saved.Name}' ({saved.Count} hits)"));
        }

        private void ApplyRowFilter()
        {
            // Null check covers filter events raised while the XAML is still loading; with both
            // filters unticked the grid is empty.
            if (ResultsDataGrid == null) return;
            bool showExact = ShowExactCheckBox.IsChecked == true;
            bool showPartial = ShowPartialCheckBox.IsChecked == true;
            ResultsDataGrid.ItemsSource = rows
                .Where(row => (row.Hit.IsExact && showExact) || (!row.Hit.IsExact && showPartial))
                .ToList();
        }

        private void OnResultFilterChanged(object sender, RoutedEventArgs e)
        {
            ApplyRowFilter();
        }

        private void ShowMessage(string message)
        {
            // Empty messages are ignored, so this never clears the message line.
            if (!string.IsNullOrEmpty(message) && ErrorText != null)
                ErrorText.Text = message;
        }

        private void OnResultDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var row = ResultsDataGrid.SelectedItem as InterferRow;
            // Does nothing without a selected row or without zoom wiring from the constructor.
            if (row == null || zoomHandler == null || zoomEvent == null) return;
            // The hit is stored on the handler first and the queued external event is raised
            // afterwards.
            zoomHandler.Target = row.Hit;
            SafeEvent.RaiseQueued(zoomEvent);
        }

        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            // A selection in the saved list takes precedence; only with nothing selected are the
            // current rows exported.
            var selected = SavedChecksListBox.SelectedItems.OfType<SavedCheck>().ToList();
            if (selected.Count > 0)
            {
                string message = InterferCsvExport.ExportMany(selected, docTitle);
                if (message != null) ShowMessage(message);
                return;
            }
            // Exports every row regardless of the grid filter.
            var hits = rows.Select(row => row.Hit).ToList();
            if (hits.Count == 0)
            {
                ShowMessage(Lang.T("내보낼 결과가 없습니다.", "No results to export."));
                return;
            }
            ExportHits(hits);
        }

        private void ExportHits(List<InterferHit> hits)
        {
            // The document title comes from the last shown or loaded result; a null message leaves
            // the message line unchanged.
            string message = InterferCsvExport.Export(hits, currentResult != null ? currentResult.DocTitle : null);
            if (message != null) ShowMessage(message);
        }
        #endregion

        #region 테마
        private void OnThemeClick(object sender, RoutedEventArgs e)
        {
            // Flips this window's theme, then reapplies the brushes and syncs the toggle button
            // with the new state.
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Replaces brushes in the window's resource dictionary by key; both branches set the same
        /// 27 keys, so a key added to one branch must also be added to the other.
        /// </summary>
        private void ApplyTheme(bool dark)
        {
            if (dark)
            {
                SetBrush("WindowBackground", "#1E1E1E");
                SetBrush("PanelBackground", "#252526");
                SetBrush("CardBackground", "#252526");
                SetBrush("PanelBorder", "#3F3F46");
                SetBrush("SplitterBrush", "#3F3F46");
                SetBrush("TextPrimary", "#F1F1F1");
                SetBrush("TextSecondary", "#9D9D9D");
                SetBrush("AccentBrush", "#3794FF");
                SetBrush("InputBackground", "#2D2D30");
                SetBrush("InputBorder", "#434346");
                SetBrush("ButtonBackground", "#333337");
                SetBrush("ButtonBorder", "#555555");
                SetBrush("ButtonHoverBackground", "#3F3F46");
                SetBrush("ButtonForeground", "#F1F1F1");
                SetBrush("HeaderBackground", "#3F3F46");
                SetBrush("GridHeaderBackground", "#333337");
                SetBrush("RowBackground", "#2D2D30");
                SetBrush("GridLineBrush", "#434346");
                SetBrush("AltRowBackground", "#28282B");
                SetBrush("ListItemHover", "#3F3F46");
                SetBrush("DividerBrush", "#4D4D50");
                SetBrush("ProgressBackground", "#434346");
                SetBrush("ScrollBarThumb", "#3F3F46");
                SetBrush("CheckBoxBorder", "#434346");
                SetBrush("DisabledBorder", "#555555");
                SetBrush("ErrorForeground", "#F48771");
                SetBrush("ListBackground", "#434346");
                return;
            }
            SetBrush("WindowBackground", "#F3F3F3");
            SetBrush("PanelBackground", "#FFFFFF");
            SetBrush("CardBackground", "#FFFFFF");
            SetBrush("PanelBorder", "#CCCCCC");
            SetBrush("SplitterBrush", "#E5E5E5");
            SetBrush("TextPrimary", "#1E1E1E");
            SetBrush("TextSecondary", "#616161");
            SetBrush("AccentBrush", "#0067C0");
            SetBrush("InputBackground", "#FDFDFD");
            SetBrush("InputBorder", "#BDBDBD");
            SetBrush("ButtonBackground", "#F0F0F0");
            SetBrush("ButtonBorder", "#CCCCCC");
            SetBrush("ButtonHoverBackground", "#E0EEF9");
            SetBrush("ButtonForeground", "#1B1B1B");
            SetBrush("HeaderBackground", "#EBEBEB");
            SetBrush("GridHeaderBackground", "#F7F7F7");
            SetBrush("RowBackground", "#FCFCFC");
            SetBrush("GridLineBrush", "#FDFDFD");
            SetBrush("AltRowBackground", "#EBEBEB");
            SetBrush("ListItemHover", "#F7F7F7");
            SetBrush("DividerBrush", "#E5E5E5");
            SetBrush("ProgressBackground", "#E6E6E6");
            SetBrush("ScrollBarThumb", "#C2C2C2");
            SetBrush("CheckBoxBorder", "#BDBDBD");
            SetBrush("DisabledBorder", "#CCCCCC");
            SetBrush("ErrorForeground", "#C42B1C");
            SetBrush("ListBackground", "#FDFDFD");
        }

        private void SetBrush(string key, string color)
        {
            // Creates a new brush on each call; ColorConverter throws on a string it cannot parse
            // as a color.
            Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }
        #endregion

        #region 필터 탭
        private void OnSelectCategoryClick(object sender, MouseButtonEventArgs e)
        {
            // Finds the clicked category by walking up the visual tree, and uses its index in the
            // list box's item order for range toggles.
            var cat = FindCategoryItem(e.OriginalSource as DependencyObject);
            if (cat == null) return;

            var items = CategoryListBox.Items.Cast<object>().ToList();
            int index = items.IndexOf(cat);
            if (index < 0) return;

            // Shift with an anchor sets the whole range from the anchor to the click to the
            // inverse of the clicked item's state, e.g. anchor 2 and an unchecked item 5 tick
            // items 2–5; the anchor itself does not move.
            if ((Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftShift))
                && lastCategoryIndex >= 0)
            {
                int from = Math.Min(lastCategoryIndex, index);
                int to = Math.Max(lastCategoryIndex, index);
                bool? v = cat.IsChecked != true;
                for (int i = from; i <= to; i++)
                    ((CategoryNode)items[i]).IsChecked = v;
                vm.SelectedCategory = cat;
            }
            else
            {
                // A plain click toggles one item and makes it the new anchor.
                cat.IsChecked = cat.IsChecked != true;
                lastCategoryIndex = index;
                vm.SelectedCategory = cat;
            }
            // The count is refreshed after any change, and the click is marked handled so the list
            // box does not process it further.
            vm.UpdateCount();
            e.Handled = true;
        }

        private void OnSelectTypeClick(object sender, MouseButtonEventArgs e)
        {
            var type = FindTypeItem(e.OriginalSource as DependencyObject);
            if (type == null) return;

            // Shift 범위 토글은 현재 표시된 유형 목록(DisplayedTypes) 기준.
            var items = vm.DisplayedTypes;
            int index = items.IndexOf(type);
            if (index < 0) return;

            if ((Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftShift))
                && lastTypeIndex >= 0)
            {
                int from = Math.Min(lastTypeIndex, index);
                int to = Math.Max(lastTypeIndex, index);
                // Same range rule as categories, but a type click does not change the selected
                // category.
                bool? v = type.IsChecked != true;
                for (int i = from; i <= to; i++)
                    items[i].IsChecked = v;
            }
            else
            {
                type.IsChecked = type.IsChecked != true;
                lastTypeIndex = index;
            }
            vm.UpdateCount();
            e.Handled = true;
        }

        private CategoryNode FindCategoryItem(DependencyObject start)
        {
            // Stops at the items control itself so that a click on empty space returns null
            // instead of a node from an outer DataContext.
            for (DependencyObject obj = start; obj != null; obj = VisualTreeHelper.GetParent(obj))
            {
                if (ReferenceEquals(obj, CategoryListBox)) break;
                if (obj is FrameworkElement fe && fe.DataContext is CategoryNode node)
                    return node;
            }
            return null;
        }

        private TypeNode FindTypeItem(DependencyObject start)
        {
            for (DependencyObject obj = start; obj != null; obj = VisualTreeHelper.GetParent(obj))
            {
                if (ReferenceEquals(obj, TypeItemsControl)) break;
                if (obj is FrameworkElement fe && fe.DataContext is TypeNode node)
                    return node;
            }
            return null;
        }

        // 링크 포함 토글: 링크 전용 카테고리/패밀리/유형을 트리에 추가하거나 제거한다.
        private void OnLinkToggle(object sender, RoutedEventArgs e)
        {
            // The checkbox state is the single source; SetLinkApplied decides whether anything
            // changes.
            SetLinkApplied(IncludeLinksCheckBox.IsChecked == true);
        }

        private void SetLinkApplied(bool apply)
        {
            // Repeated calls with the current state do nothing, which also absorbs the event
            // raised by resetting the checkbox below.
            if (apply == linkApplied) return;
            // With no link data the checkbox is reset to false and the tree is left untouched.
            if (apply && linkData.Count == 0)
            {
                IncludeLinksCheckBox.IsChecked = false;
                vm.SetStatus(Lang.T("포함할 링크가 없습니다.", "No linked models to include."));
                return;
            }
            var seenFamily = new HashSet<FamilyNode>();
            var seenCat = new HashSet<CategoryNode>();
            // Level 0 parts are categories, 1 families and 2 types. Applying adds each one only if
            // it is absent, and removing takes it out. Link categories start unticked, while
            // families and types take their parent's checked state.
            foreach (var part in linkData.Parts)
            {
                switch (part.Level)
                {
                    case 0:
                        if (apply)
                        {
                            part.Category.SetChecked(false, true, false);
                            if (!allCategories.Contains(part.Category))
                                allCategories.Add(part.Category);
                        }
                        else
                        {
                            part.Category.SetChecked(false, true, false);
                            allCategories.Remove(part.Category);
                        }
                        break;
                    case 1:
                        if (apply)
                        {
                            part.Family.SetChecked(
                                part.Category.IsChecked == true, true, false);
                            if (!part.Category.Families.Contains(part.Family))
                                part.Category.Families.Add(part.Family);
                        }
                        else
                        {
                            part.Category.Families.Remove(part.Family);
                            part.Family.SetChecked(false, true, false);
                        }
                        seenCat.Add(part.Category);
                        break;
                    case 2:
                        if (apply)
                        {
                            part.Type.SetChecked(
                                part.Family.IsChecked == true, false, false);
                            if (!part.Family.Types.Contains(part.Type))
                                part.Family.Types.Add(part.Type);
                        }
                        else
                        {
                            part.Family.Types.Remove(part.Type);
                            part.Type.SetChecked(false, false, false);
                        }
                        seenFamily.Add(part.Family);
                        break;
                }
            }
            // Count adjustments for host nodes reverse exactly on removal, e.g. 10 + 3 = 13, then
            // back to 10.
            foreach (var kv in linkData.Extra)
                kv.Key.Count += apply ? kv.Value : -kv.Value;
            // Families are refreshed before categories so each category sees its families' updated
            // states.
            foreach (var f in seenFamily) f.RefreshCheckState();
            foreach (var c in seenCat) c.RefreshCheckState();

            linkApplied = apply;
            // Anchors are reset because the lists' indices change once nodes are added or removed.
            lastCategoryIndex = -1;
            lastTypeIndex = -1;
            // The view model gets a fresh copy of the tree, and the total is the host count plus
            // the link type count while links are applied.
            vm.ApplyRefreshedData(new List<CategoryNode>(allCategories),
                CollectScope.AllViews, hostCount + (apply ? linkData.Count : 0), null);
            vm.UpdateCount();
            vm.SetStatus(apply
                ? string.Format(Lang.T("링크 {0}개 문서, {1}개 유형 표시 — 검사에 링크 포함",
                                       "Links: {0} docs, {1} types added — checks include links"),
                    linkData.Files, linkData.Count)
                : Lang.T("링크 제외로 되돌림 — 본체만 표시", "Links removed — host only"));
        }
        #endregion

        /// <summary>범위/링크 토글 잠금.</summary>
        private void SetBusy(bool busy)
        {
            // Null checks cover calls made before the XAML controls exist.
            foreach (var w in new UIElement[] { OptionsBorder, OptionsGrid, TypeBorder })
                if (w != null) w.IsEnabled = !busy;
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until the handler finishes; ShowResult then restores the
            // controls.
            runHandler.Cancel();
            CancelButton.IsEnabled = false;   // 완료 처리까지 재진입 방지
            StatusText.Text = Lang.T("취소하는 중…", "Cancelling…");
        }

        private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A new DisplayedTypes list makes the old type anchor index meaningless.
            if (e.PropertyName == "DisplayedTypes")
                lastTypeIndex = -1;
        }

        private void OnProgress(InterferProgress p)
        {
            // Invoke blocks the calling thread until the UI update is done.
            Dispatcher.Invoke(new Action(() => ShowProgress(p)));
        }

        private void OnCompleted(InterferResult r)
        {
            Dispatcher.Invoke(new Action(() => ShowResult(r)));
        }

        private void OnZoomMessage(string message)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // Zoom feedback goes to the panel message line while the panel is open, otherwise
                // to the main status.
                if (resultsExpanded)
                {
                    ShowMessage(message);
                    return;
                }
                vm.SetStatus(message);
            }));
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            // Cancels any run and detaches the callbacks so a late report from the handlers cannot
            // reach the closed window's controls.
            runHandler.Cancel();
            runHandler.Popup = null;
            progressWindow?.Dispose();
            progressWindow = null;
            runHandler.OnProgress = null;
            runHandler.OnCompleted = null;
            if (zoomHandler != null) zoomHandler.OnMessage = null;
        }
    }
}

/*
 * Drives a WPF window that pairs model files from two sides (a host document with its links,
 * explicit file lists, or folders), lets the user adjust the pairs, runs one comparison per
 * checked pair through queued Revit work, and shows the resulting difference rows with kind and
 * file filters, element lookup, scene display and spreadsheet backup. Input edits flow into
 * DetectPairs, which builds a key from the paths and options and skips the work when the key is
 * unchanged. Document-mode detection runs through the dispatcher, while file and folder detection
 * runs on a thread-pool task; both return through PostUi into ReplacePairs. Compare first checks
 * for unsaved open documents, then RunCompare seeds the run state, and CompareCore snapshots and
 * compares each job, appending rows to _results. Per-mode path texts live in _paths and _refs and
 * are saved to, and restored from, a line-based settings file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using App.Geometry;
using CheckBoxSelection;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;
using QUANOVIO.SchedulePlus;
using Strings = global::Resources.Strings;

namespace QUANOVIO.CompareModel;

public partial class CompareModelWindow : Window
{
    // 설정·비교 창. 짝 목록과 차이 목록 두 DataGrid·폴더 일괄 감지.
    // 다크 테마는 창의 색상 자원을 테마별 색으로 바꿔 끼운다.

    private readonly ObservableCollection<FilePair> _pairs = new();
    /// <summary>
    /// Holds all difference rows from the last compare run. The diff grid shows a filtered copy
    /// built by ApplyFilters, not this list itself.
    /// </summary>
    private readonly List<DiffRow> _results = new();
    /// <summary>
    /// Queue that hands callbacks a Revit UIApplication. Every Revit API access in this window goes
    /// through it, and results come back through PostUi.
    /// </summary>
    private readonly ActionDispatcher _revitTasks;

    /// <summary>
    /// Set by RunCompare and cleared by CompareCore's final posting. While it is set, mode
    /// switches, grid double-clicks, separation and new compares are ignored.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Tracks whether the right-hand pane is expanded, so SetPanelExpanded can return early when
    /// asked for the state it already has.
    /// </summary>
    private bool _panelOpen;
    /// <summary>
    /// Starting value for the remembered pane width. SetPanelExpanded never opens the pane narrower
    /// than CollapsedMinWindowWidth.
    /// </summary>
    private const double MinSettingsPanelWidth = 700.0;
    private const double CollapsedMinWindowWidth = 480.0;
    private const double SplitterWidth = 6.0;
    /// <summary>
    /// Win32 flag that makes MonitorFromWindow return the nearest monitor when the window
    /// intersects none.
    /// </summary>
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    /// <summary>
    /// Remembered pane width. It is updated when the pane opens (after capping) and when it closes
    /// while at least CollapsedMinWindowWidth wide.
    /// </summary>
    private double _settingsPaneWidth = MinSettingsPanelWidth;
    private int _mode;                                 // 0: 문서 비교, 1: 파일 비교, 2: 폴더 비교
    /// <summary>
    /// Signature of the inputs last sent to detection. A matching key skips detection, and
    /// resetting it to null forces the next DetectPairs to run.
    /// </summary>
    private string? _detectKey;
    /// <summary>
    /// Raised while BuildFilters swaps the combo sources, so the SelectionChanged events this
    /// triggers do not refilter halfway through.
    /// </summary>
    private bool _applyingResultFilters;
    /// <summary>
    /// Captured at compare time as _mode != 0. Lookups and scene export use it instead of the live
    /// mode, so switching modes after a run does not change how its results are revealed.
    /// </summary>
    private bool _compareFile;

    /// <summary>
    /// Text of the first path box for each mode, indexed by _mode (0..2). SetMode stores the
    /// outgoing mode's text here before loading the incoming one.
    /// </summary>
    private readonly string[] _paths = new string[3];
    /// <summary>
    /// Same as _paths, but for the second path box.
    /// </summary>
    private readonly string[] _refs = new string[3];

    /// <summary>
    /// Distinct compared file paths from the last run, taking PathB or else PathA per job. Used as
    /// link targets when revealing elements or showing scene resources.
    /// </summary>
    private List<string> _files = new();
    /// <summary>
    /// Non-empty paths of the host pair from the last run, if there was one. UseComparedFiles
    /// checks the active document against these.
    /// </summary>
    private List<string> _categories = new();

    /// <summary>
    /// P/Invoke pair used only by GetWorkArea to find the work area of the monitor holding the
    /// window.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    private static extern nint MonitorFromWindow(nint hWnd, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    /// <summary>
    /// Field order matches the Win32 RECT layout: four 32-bit ints, left, top, right, bottom, in
    /// device pixels.
    /// </summary>
    private struct RectInt
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Mirrors the Win32 MONITORINFO layout. Size must hold the struct size before GetMonitorInfo
    /// is called, and GetWorkArea sets it.
    /// </summary>
    private struct MonitorInfo
    {
        public int Size;
        public RectInt Monitor;
        public RectInt Work;
        public uint Flags;
    }

    /// <summary>
    /// InitializeComponent must create the controls before they are bound, and the theme is applied
    /// before settings load. LoadSettings restores texts and mode through SetMode without
    /// detecting. Detection itself waits for the Loaded event.
    /// </summary>
    internal CompareModelWindow(ActionDispatcher revitTasks, string? activePath)
    {
        _revitTasks = revitTasks;
        InitializeComponent();
        pairGrid.ItemsSource = _pairs;
        // Both controls show the same pair collection, so a change to a pair appears in both.
        diffItemsControl.ItemsSource = _pairs;
        FontScaler.Attach(this);

        ThemeManager.Initialize();
        ApplyTheme(ThemeManager.ForWindow(this));
        ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));

        // Fills the kind and file combos before any results exist, so both start on the all-items
        // entry.
        BuildFilters();
        LoadSettings(activePath);
        UpdateEnv();
    }

    // === UI 스레드에서 상태 문구를 갱신한다.

    private void SetStatus(string text) =>
        progressText.Text = text ?? Strings.p();

    /// <summary>
    /// Writes to the footer line, which carries lookup, scene and backup feedback; SetStatus writes
    /// the progress line instead.
    /// </summary>
    private void SetPreview(string text) =>
        footerText.Text = text ?? Strings.p();

    // === 창이 닫혀 Dispatcher 가 멈춰 있으면 조용히 건너뜀.

    private void PostUi(Action action)
    {
        // BeginInvoke queues the action without waiting, so callers never block on the window.
        // Exceptions from the queuing call itself are swallowed.
        try { base.Dispatcher.BeginInvoke(action); } catch { }
    }

    // ============================================================ 비교 기준 전환

    private void SetMode(object sender, RoutedEventArgs e)
    {
        // Mode buttons carry their mode number in Tag. Buttons without a parsable Tag are ignored,
        // as is any click while a compare runs.
        if (_isBusy || sender is not Button b || !int.TryParse(b.Tag as string, out int m)) return;
        SetMode(m);
    }

    /// <summary>
    /// Saves the current box texts into the outgoing mode's slot, then clamps the new mode and
    /// loads that mode's texts, so each mode keeps its own paths. Example: switching from 1 to 2
    /// stores the file lists in slot 1 and shows the folders from slot 2.
    /// </summary>
    private void SetMode(int m, bool detect = true)
    {
        _paths[_mode] = pathABox.Text;
        _refs[_mode] = pathBBox.Text;

        // Out-of-range values are clamped: -1 becomes 0 and 5 becomes 2.
        _mode = Math.Max(0, Math.Min(2, m));

        pathABox.Text = _paths[_mode] ?? Strings.p();
        pathBBox.Text = _refs[_mode] ?? Strings.p();

        // The labels differ only between folder mode and the other two modes.
        sourceLabel.Text = _mode == 2
            ? Lang.T(Strings.Cre(), Strings.CrF())
            : Lang.T(Strings.Crd(), Strings.CrE());
        retentionLabel.Text = _mode == 2
            ? Lang.T(Strings.Crg(), Strings.CrH())
            : Lang.T(Strings.Crf(), Strings.CrG());

        // Browse buttons show only in document mode, and the folder options only in folder mode.
        browseAButton.Visibility = browseBButton.Visibility = _mode == 0 ? Visibility.Visible : Visibility.Collapsed;
        folderOptionsPanel.Visibility = latestOnlyCheck.Visibility = _mode == 2 ? Visibility.Visible : Visibility.Collapsed;

        // Highlights the button whose Tag equals the current mode. The others have their local
        // values cleared, so they fall back to their style.
        foreach (var b in new[] { revitModeButton, filesModeButton, folderModeButton })
        {
            if (string.Equals((b.Tag as string), _mode.ToString()))
            {
                b.SetResourceReference(Button.BackgroundProperty, Strings.en());   // AccentBrush
                b.Foreground = Brushes.White;
            }
            else
            {
                b.ClearValue(Button.BackgroundProperty);
                b.ClearValue(Button.ForegroundProperty);
            }
        }

        UpdateEnv();
        _detectKey = null;         // 모드가 바뀌면 다음 감지를 새로 실행
        // LoadSettings passes false here, because the first detection waits for the Loaded event.
        if (detect) DetectPairs();
    }

    // === 파일 목록 정제 ==============================================================

    private static List<string> ParseFiles(string? raw) =>
        (raw ?? Strings.p()).Split(';')
            .Select(s => s.Trim().Trim('"'))
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    // ============================================================ 참조 선택

    private void PickRef(object sender, RoutedEventArgs e)
    {
        // The Tag decides which box receives the pick; any other or missing Tag targets the second
        // box.
        var tb = ((sender as Button)?.Tag as string) == Strings.Bcf() ? pathABox : pathBBox;

        // Folder mode: the picker starts in the box's folder only when that folder exists.
        if (_mode == 2)
        {
            string? picked = ExplorerFolderPicker.Pick(Lang.T(Strings.bpm(), Strings.Crh()),
                                                       Directory.Exists(tb.Text?.Trim() ?? Strings.p()) ? tb.Text.Trim() : null);
            if (!string.IsNullOrEmpty(picked)) { tb.Text = picked; DetectPairs(); }
            return;
        }

        // File mode allows several files. The dialog opens in the folder of the first listed file
        // that exists, and any failure while working that out is ignored.
        if (_mode == 1)
        {
            var dlg = new OpenFileDialog { Filter = Strings.aoo(), Multiselect = true };
            try
            {
                string? first = ParseFiles(tb.Text).FirstOrDefault(File.Exists);
                if (first != null) dlg.InitialDirectory = Path.GetDirectoryName(first);
            }
            catch { }
            if (dlg.ShowDialog(this) == true)
            {
                tb.Text = string.Join(Strings.CrI(), dlg.FileNames);
                DetectPairs();
            }
            return;
        }

        // Document mode picks a single model file.
        string? file = BrowseModelFile(tb.Text);
        if (file != null) { tb.Text = file; DetectPairs(); }
    }

    /// <summary>
    /// Returns null when the dialog is cancelled. The initial folder is set only when the current
    /// text names an existing file.
    /// </summary>
    private string? BrowseModelFile(string? current)
    {
        var dlg = new OpenFileDialog { Filter = Strings.aoo() };
        try
        {
            if (File.Exists(current)) dlg.InitialDirectory = Path.GetDirectoryName(current);
        }
        catch { }
        return dlg.ShowDialog(this) == true ? dlg.FileName : null;
    }

    // === 현재 활성 문서를 기준으로 삼으며 — 창을 열 때의 활성이 아니다.
    private void PickRefActive(object sender, RoutedEventArgs e)
    {
        // The path is read inside the queued callback, so it belongs to the document that is
        // active when the queue runs the callback. An exception from the Revit calls leaves picked
        // null, which shows the failure status.
        var tb = ((sender as Button)?.Tag as string) == Strings.Bcf() ? pathABox : pathBBox;
        _revitTasks.Enqueue(app =>
        {
            string? picked = null;
            try { picked = app.ActiveUIDocument?.Document?.PathName; }
            catch { }
            // Box and status updates go back through PostUi.
            PostUi(() =>
            {
                if (string.IsNullOrEmpty(picked))
                {
                    SetStatus(Lang.T(Strings.clt(), Strings.clU()));
                    return;
                }
                tb.Text = picked;
                SetStatus(Lang.T(Strings.clu(), Strings.clV()));
                DetectPairs();
            });
        });
    }

    private void OnPathOrReferenceChanged(object sender, RoutedEventArgs e)
    {
        // DetectPairs skips repeat work itself when the paths and options produce the same key.
        DetectPairs();
    }

    private void OnNumberInput(object sender, TextCompositionEventArgs e)
        => e.Handled = (e.Text ?? Strings.p()).Any(c => !char.IsDigit(c));

    /// <summary>
    /// Retention count parsed from the box and clamped to 1..99. Empty, non-numeric, zero or
    /// overflowing text gives 1. Example: "150" gives 99 and "0" gives 1.
    /// </summary>
    private int OldBack =>
        (int.TryParse(retentionBox.Text?.Trim(), out int v) && v >= 1) ? Math.Min(v, 99) : 1;

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        UpdateEnv();
        _detectKey = null;         // 옵션이 바뀌면 다음 감지를 새로 한다
        DetectPairs();
    }

    // 링크 옵션은 문서 모드에서만 고를 수 있고, 짝 맞춤 옵션은 링크를 켰거나 파일·폴더 모드일 때만 쓴다.
    private void UpdateEnv()
    {
        // Document mode is the only case where the links box decides whether the matching options
        // are usable.
        bool document  = _mode == 0;
        bool ci        = !document || (linksCheck.IsChecked ?? false);

        linksCheck.IsEnabled = document;
        // Half opacity greys the control in addition to disabling it.
        linksCheck.Opacity   = document ? 1.0 : 0.5;

        optionsPanel.IsEnabled = ci;
        optionsPanel.Opacity   = ci ? 1.0 : 0.5;
    }

    // ============================================================ 짝 감지

    private void DetectPairs()
    {
        // Surrounding quotes are stripped so pasted quoted paths still resolve.
        string? path       = pathABox.Text?.Trim().Trim('"');
        string? reference  = pathBBox.Text?.Trim().Trim('"');
        bool links      = linksCheck.IsChecked ?? false,
             allowExact = sizeCheck.IsChecked ?? false,
             allowPartial = locationCheck.IsChecked ?? false,
             allowFuzzy = paramsCheck.IsChecked ?? false;

        // File and folder modes use their own readiness check and key, and detect off the
        // dispatcher queue.
        if (_mode != 0)
        {
            BuildPairsFrom(path, reference, allowExact, allowPartial, allowFuzzy);
            return;
        }

        // Document mode needs both paths to be existing files. Otherwise the pairs are cleared and
        // the key is reset, so fixing a path later detects again.
        if (!File.Exists(path ?? Strings.p()) || !File.Exists(reference ?? Strings.p()))
        { _pairs.Clear(); _detectKey = null; UpdateCounts(); return; }

        // The key joins both paths and the four option flags. For example, the same two paths with
        // links switched from False to True give a different key and trigger detection.
        string key = path + Strings.gS() + reference + Strings.gS()
                   + links.ToString() + allowExact.ToString() + allowPartial.ToString() + allowFuzzy.ToString();
        if (key == _detectKey) return;             // 옵션이 바뀌지 않았으면 다시 감지하지 않음
        _detectKey = key;

        // Comparing a file with itself stops here with a status and a warning. The key stays set,
        // so the warning is not repeated until the input changes.
        if (SameFile(path!, reference!))
        {
            _pairs.Clear(); UpdateCounts();
            SetStatus(Lang.T(Strings.Cri(), Strings.CrJ()));
            Msg.Show(this, Lang.T(Strings.Crj(), Strings.CrK()),
                     Strings.Crk(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SetStatus(Lang.T(Strings.CrL(), Strings.Crl()));
        // The values are captured now, so the queued work uses the inputs that produced the key.
        _revitTasks.Enqueue(app => DetectPairsDocumentCore(path!, reference!, links, allowExact, allowPartial, allowFuzzy));
    }

    /// <summary>
    /// Runs inside the dispatcher callback. An error becomes the status text and leaves the
    /// existing pairs untouched.
    /// </summary>
    private void DetectPairsDocumentCore(string path, string reference, bool links, bool allowExact, bool allowPartial, bool allowFuzzy)
    {
        List<FilePair> found;
        try
        {
            found = CompareEngine.CompareFolderTrees(path, reference, links, allowExact, allowPartial, allowFuzzy);
        }
        catch (Exception ex)
        {
            PostUi(() => SetStatus(ex.Message));
            return;
        }

        PostUi(() =>
        {
            ReplacePairs(found);
            // Host rows are left out of the comparable count shown for links, whereas UpdateCounts
            // counts them.
            int compare = found.Count(p => p.CanCompare && !p.IsHost);
            int skip    = found.Count(p => !p.CanCompare);
            // Without links a fixed message is shown. With links it reports the comparable count,
            // plus the skipped count only when that is above zero.
            SetStatus(!links
                ? Lang.T(Strings.clv(), Strings.clW())
                : Lang.T(Strings.clw() + compare + Strings.Tb() + (skip > 0 ? Strings.clX() + skip + Strings.Tb() : Strings.p()),
                         compare + Strings.clx() + (skip > 0 ? Strings.om() + skip + Strings.clY() : Strings.p())));
        });
    }

    /// <summary>
    /// Readiness: in folder mode both folders must exist; in file mode each side needs at least one
    /// listed file that exists.
    /// </summary>
    private void BuildPairsFrom(string? path, string? reference, bool allowExact, bool allowPartial, bool allowFuzzy)
    {
        bool isFolder = _mode == 2;

        bool readyA = isFolder ? Directory.Exists(path ?? Strings.p()) : ParseFiles(path).Any(File.Exists);
        bool readyB = isFolder ? Directory.Exists(reference ?? Strings.p()) : ParseFiles(reference).Any(File.Exists);
        if (!readyA || !readyB) { _pairs.Clear(); _detectKey = null; UpdateCounts(); return; }

        // The per-folder and latest-only options apply only in folder mode, even if their boxes
        // stay checked in other modes.
        bool perFolder   = isFolder && (perFolderCheck.IsChecked ?? false);
        bool latestOnly  = isFolder && (latestOnlyCheck.IsChecked ?? false);
        int  oldBack     = OldBack;

        // The key starts with the mode, so identical texts in file and folder mode do not collide.
        // It also includes the folder options and the retention count.
        string key = _mode.ToString() + Strings.gS() + path + Strings.gS() + reference + Strings.gS()
                   + allowExact.ToString() + allowPartial.ToString() + allowFuzzy.ToString()
                   + Strings.gS() + perFolder.ToString() + latestOnly.ToString() + oldBack.ToString();
        if (key == _detectKey) return;              // 같은 입력은 다시 감지하지 않음
        _detectKey = key;

        // Using one folder for both sides is refused unless per-folder picking is on.
        if (isFolder && SameFile(path!, reference!) && !perFolder)
        {
            _pairs.Clear(); UpdateCounts();
            SetStatus(Lang.T(Strings.CrM(), Strings.Crm()));
            return;
        }

        SetStatus(isFolder ? Lang.T(Strings.CrO(), Strings.Cro()) : Lang.T(Strings.CrN(), Strings.Crn()));
        // Detection runs on the thread pool. The key is passed along so a stale result can be
        // recognised when it returns.
        _ = Task.Run(() => DetectPairsFromFiles(isFolder, path, reference, perFolder, latestOnly, oldBack,
                                                allowExact, allowPartial, allowFuzzy, key));
    }

    /// <summary>
    /// Lists the files, then trims side A with PerFolder.Pick using oldBack and side B with
    /// PerFolder.Latest. The counts are taken after trimming. Subfolder matching is used only when
    /// both folder options are on; otherwise the flat lists are matched.
    /// </summary>
    private void DetectPairsFromFiles(bool isFolder, string? path, string? reference, bool perFolder, bool latestOnly,
                                      int oldBack, bool allowExact, bool allowPartial, bool allowFuzzy, string key)
    {
        List<FilePair> found;
        int countA, countB;
        try
        {
            List<string> filesA = isFolder ? CompareEngine.ListFolderFiles(path) : ParseFiles(path).Where(File.Exists).ToList();
            List<string> filesB = isFolder ? CompareEngine.ListFolderFiles(reference) : ParseFiles(reference).Where(File.Exists).ToList();
            if (perFolder) filesA = PerFolder.Pick(filesA, oldBack);
            if (latestOnly) filesB = PerFolder.Latest(filesB);
            countA = filesA.Count;
            countB = filesB.Count;
            found = perFolder & latestOnly
                ? CompareEngine.MatchSubfolders(path, filesA, reference, filesB, allowExact, allowPartial, allowFuzzy)
                : CompareEngine.MatchFileLists(filesA, filesB, allowExact, allowPartial, allowFuzzy);
        }
        catch (Exception ex)
        {
            PostUi(() => SetStatus(ex.Message));
            return;
        }

        PostUi(() =>
        {
            if (key != _detectKey) return;          // 그 사이 입력이 바뀌었으면 버린다
            ReplacePairs(found);
            // Here every comparable row counts, including any host rows.
            int compare = found.Count(p => p.CanCompare);
            int skip    = found.Count(p => !p.CanCompare);
            SetStatus(Lang.T(
                Strings.cly() + countA + Strings.clZ() + countB + Strings.clz() + compare + Strings.Tb()
                    + (skip > 0 ? Strings.cMA() + skip + Strings.Tb() : Strings.p()),
                Strings.cMa() + countA + Strings.cMB() + countB + Strings.Cu() + compare + Strings.CrQ()
                    + (skip > 0 ? Strings.om() + skip + Strings.Crq() : Strings.p())));
        });
    }

    /// <summary>
    /// Rows that cannot be compared get their State copied into Result, so the grid shows why.
    /// UpdateCounts runs once, after all the adds.
    /// </summary>
    private void ReplacePairs(List<FilePair> found)
    {
        _pairs.Clear();
        foreach (var p in found)
        {
            if (!p.CanCompare) p.Result = p.State;
            _pairs.Add(p);
        }
        UpdateCounts();
    }

    /// <summary>
    /// Compares full paths case-insensitively, so "C:\x\..\m.rvt" equals "c:\M.rvt". When
    /// GetFullPath throws, it falls back to comparing the raw strings the same way.
    /// </summary>
    private static bool SameFile(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// summaryText is left at the fallback text when there are no pairs. pairCountText shows the
    /// checked comparable count, then the comparable count, for example 3 and 5.
    /// </summary>
    private void UpdateCounts()
    {
        int compare = _pairs.Count(p => p.CanCompare);
        int skip    = _pairs.Count(p => !p.CanCompare);
        summaryText.Text = _pairs.Count == 0 ? Strings.p() : Lang.T(Strings.CrP() + compare + Strings.Tb() +
            (skip > 0 ? Strings.Crp() + skip + Strings.Tb() : Strings.p()),
            compare + Strings.CrQ() + (skip > 0 ? Strings.om() + skip + Strings.Crq() : Strings.p()));
        int picked = _pairs.Count(p => p.IsChecked && p.CanCompare);
        pairCountText.Text = Lang.T(
            $"{picked}{Strings.eP()}{compare}{Strings.Tb()}",
            $"{picked}{Strings.eP()}{compare}");
    }

    /// <summary>
    /// A double-click on a pair row replaces one side's file with a browsed one and marks the pair
    /// as manually matched.
    /// </summary>
    private void PairsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_isBusy) return;
        // The clicked cell is found by walking up from the event source; when there is none, the
        // selected item is used.
        var cell = FindParent<DataGridCell>(e.OriginalSource as DependencyObject);
        var p = ((cell?.DataContext ?? pairGrid.SelectedItem) as FilePair);
        if (p == null || p.IsHost) return;                        // 빈 줄 또는 호스트

        // 셀 안의 체크 상자(머리글 없는 템플릿 열)는 자기 처리를 하므로 두 번 처리하지 않는다.
        if (cell != null && cell.Column is DataGridTemplateColumn && cell.Column.Header == null) return;

        // Side A is replaced when column A was clicked, or when the click was not on column B and
        // the row has no A path; otherwise side B is replaced. Example: double-clicking another
        // column of a row that has only PathB fills PathA.
        bool replaceA = (cell != null && cell.Column == pathAColumn) || ((cell == null || cell.Column != pathBColumn) && p.PathA == null);
        var file = BrowseModelFile(replaceA ? (p.PathA ?? p.PathB) : (p.PathB ?? p.PathA));
        if (file == null) return;

        // 같은 주 문서의 다른 줄이 이미 이 파일이면 빈 줄을 남기지 않고 합친다.
        var dup = _pairs.FirstOrDefault(o => o != p && !o.IsHost
            && string.Equals(replaceA ? o.PathA : o.PathB, file, StringComparison.OrdinalIgnoreCase)
            && (replaceA ? o.PathB : o.PathA) == null);
        // The duplicate is a single-sided row holding the same file on the side being set.
        // Removing it keeps the file from appearing twice.
        if (dup != null) _pairs.Remove(dup);

        if (replaceA) p.PathA = file; else p.PathB = file;
        // IsChecked and Result follow CanCompare after the change. A pair that is now complete
        // becomes checked with a reset result, and an incomplete one shows its state.
        p.Match    = PairMatch.Manual;
        p.IsChecked = p.CanCompare;
        p.Result    = p.CanCompare ? Strings.p() : p.State;
        UpdateCounts();
    }

    /// <summary>
    /// The button Tag selects check or uncheck. Rows that cannot be compared always end up
    /// unchecked.
    /// </summary>
    private void SelectAll(object sender, RoutedEventArgs e)
    {
        bool on = ((sender as Button)?.Tag as string) == Strings.W();
        foreach (var p in _pairs) p.IsChecked = on && p.CanCompare;
        UpdateCounts();
    }

    /// <summary>
    /// Splits each selected, complete, non-host pair into two rows: the original keeps only PathA,
    /// and a new unchecked row with only PathB is inserted right after it.
    /// </summary>
    private void SeparateSelected(object sender, RoutedEventArgs e)
    {
        if (_isBusy) return;
        var picked = pairGrid.SelectedItems.OfType<FilePair>()
            .Where(p => !p.IsHost && p.PathA != null && p.PathB != null).ToList();
        if (picked.Count == 0) { SetStatus(Lang.T(Strings.CrR(), Strings.Crr())); return; }

        foreach (var p in picked)
        {
            // The index is looked up for each pair, because earlier insertions shift positions.
            int at = _pairs.IndexOf(p);
            var single = new FilePair { PathB = p.PathB, IsChecked = false };
            p.PathB = null; p.Match = PairMatch.None; p.IsChecked = false;
            p.Result = p.State;
            single.Result = single.State;
            _pairs.Insert(at + 1, single);
        }
        UpdateCounts();
    }

    /// <summary>
    /// Uses the visual tree for Visual and Visual3D nodes and the logical tree otherwise, because
    /// VisualTreeHelper.GetParent rejects other kinds of element. Returns null when no ancestor of
    /// type T exists.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null && current is not T)
            current = (current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D)
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        return current as T;
    }

    /// <summary>
    /// Refuses same-path inputs except in file mode and in folder mode with per-folder picking. It
    /// then takes the checked comparable pairs, reads the compare options, saves settings and
    /// queues the unsaved-document check.
    /// </summary>
    private void Compare(object sender, RoutedEventArgs e)
    {
        if (_isBusy) return;

        if (_mode != 1 && !(_mode == 2 && (perFolderCheck.IsChecked ?? false))
            && SameFile(pathABox.Text?.Trim().Trim('"')!, pathBBox.Text?.Trim().Trim('"')!))
        { Msg.Show(this, Lang.T(Strings.Crj(), Strings.CrK()), Strings.Crk(), MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var jobs = _pairs.Where(p => p.IsChecked && p.CanCompare).ToList();
        if (jobs.Count == 0) { SetStatus(Lang.T(Strings.CrS(), Strings.Crs())); return; }

        // These option boxes are separate from sizeCheck, locationCheck and paramsCheck, which
        // drive pair matching.
        var opts = new CompareOptions
        {
            Links    = linksCheck.IsChecked ?? false,
            Size     = sizeOptionCheck.IsChecked ?? false,
            Location = locationOptionCheck.IsChecked ?? false,
            Params   = paramsOptionCheck.IsChecked ?? false,
        };

        // Settings are saved before any work starts, so the inputs survive even if the run fails.
        SaveSettings();
        _revitTasks.Enqueue(app => ConfirmUnsavedAndRun(app, jobs, opts));
    }

    // 비교할 파일이 저장되지 않은 채 열려 있으면 계속할지 묻는다.
    private void ConfirmUnsavedAndRun(Autodesk.Revit.UI.UIApplication app, List<FilePair> jobs, CompareOptions opts)
    {
        // Collects the file names of open, modified documents whose path matches either side of
        // any job. An error while reading the document list is swallowed and keeps whatever was
        // gathered so far.
        var unsaved = new List<string>();
        try
        {
            foreach (Autodesk.Revit.DB.Document doc in app.Application.Documents)
            {
                string? docPath = null;
                try { docPath = doc.PathName; }
                catch { }
                if (!string.IsNullOrEmpty(docPath) && doc.IsModified
                    && jobs.Any(p => SameFile(p.PathA ?? Strings.p(), docPath) || SameFile(p.PathB ?? Strings.p(), docPath)))
                    unsaved.Add(Path.GetFileName(docPath));
            }
        }
        catch { }

        // The question is asked through PostUi. Any answer but Yes cancels the run; with no
        // unsaved files the run starts straight away.
        PostUi(() =>
        {
            if (unsaved.Count > 0)
            {
                // Distinct drops repeats when a document matches several jobs.
                string names = string.Join(Strings.aC(), unsaved.Distinct());
                if (Msg.Show(this, Lang.T(Strings.cMb() + names + Strings.cMC(), Strings.cMc() + names + Strings.cMD()),
                             Strings.Crk(), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }
            RunCompare(jobs, opts);
        });
    }

    // === 비교 실행·결과 ==============================================================

    private void RunCompare(List<FilePair> jobs, CompareOptions opts)
    {
        // The busy flag and the disabled button block re-entry until CompareCore's final posting
        // clears them.
        _isBusy = true;
        compareButton.IsEnabled = false;
        // Clearing the results and refiltering empties the diff grid before the run starts.
        _results.Clear();
        _compareFile = _mode != 0;   // 파일·폴더 비교는 열린 문서를 기준으로 보여 주지 않는다
        // Each job contributes PathB, or PathA when PathB is null. Blanks are dropped and
        // duplicates removed case-insensitively.
        _files = jobs.Select(p => p.PathB ?? p.PathA).Where(s => !string.IsNullOrEmpty(s))
                     .Distinct(StringComparer.OrdinalIgnoreCase).ToList()!;
        // Only the first host job is used, and its non-empty paths go into _categories.
        var host = jobs.FirstOrDefault(p => p.IsHost);
        _categories = host == null
            ? new List<string>()
            : new[] { host.PathA, host.PathB }.Where(s => !string.IsNullOrEmpty(s)).ToList()!;
        ApplyFilters();

        // Every job row is marked as queued. CompareCore later turns any queued or running marks
        // that remain into skipped.
        foreach (var p in _pairs)
            if (jobs.Contains(p)) p.Result = Lang.T(Strings.aon(), Strings.aoO());

        SetStatus(Lang.T(Strings.aAf() + jobs.Count + Strings.CrT(),
                         Strings.Crt() + jobs.Count + Strings.CrU()));

        // Queued so the whole run executes in one dispatcher callback together with the progress
        // window.
        _revitTasks.Enqueue(app => CompareCore(app, jobs, opts));
    }

    /// <summary>
    /// Walks the jobs in order. For each job it checks pause or cancel, skips files with identical
    /// content, builds a snapshot for each side, compares them and posts the rows and a summary. A
    /// null snapshot counts as cancellation and ends the loop; any other exception marks only that
    /// job as failed.
    /// </summary>
    private void CompareCore(Autodesk.Revit.UI.UIApplication app, List<FilePair> jobs, CompareOptions opts)
    {
        bool cancelled = false;
        // One-based job counter shown as progress, for example job 2 of 5.
        int no = 0;

        // 파일을 여는 동안 경고를 숨기며, 진행창에서 취소하면 남은 짝을 건너뛴다.
        using (OpenQuiet.Scope())
        using (var prog = ProgressWindow.Create(Strings.Crk(), true, (ParameterHelper?)null, false))
            foreach (var job in jobs)
            {
                no++;
                // WaitWhilePaused returning false is treated as cancel, and the remaining jobs
                // keep their queued mark.
                if (!prog.WaitWhilePaused())
                { cancelled = true; break; }
                prog.SetProgressText(Lang.T(Strings.aAf() + no + Strings.aGN() + jobs.Count, Strings.aGp() + no + Strings.aGN() + jobs.Count));
                // Pair changes go through PostUi because the pairs are bound to the window's
                // grids.
                PostUi(() => job.Result = Lang.T(Strings.cMH(), Strings.cMh()));

                try
                {
                    prog.ReportProgress(job.Display + Lang.T(Strings.cMd(), Strings.cME()), -1, -1, null);

                    // Identical content ends the job early with its own result text, without
                    // building either snapshot.
                    if (CompareEngine.SameFileContent(job.PathA, job.PathB))
                    { PostUi(() => job.Result = Lang.T(Strings.cMk(), Strings.cML())); continue; }

                    // 이미 열려 있는 문서의 경로를 모은다.
                    var openPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The set is rebuilt for each job from the documents open at that moment.
                    try
                    {
                        foreach (Autodesk.Revit.DB.Document doc in app.Application.Documents)
                        {
                            try { if (!string.IsNullOrEmpty(doc.PathName)) openPaths.Add(Path.GetFullPath(doc.PathName)); }
                            catch { }
                        }
                    }
                    catch { }

                    // Local helper that returns false when the path is null or GetFullPath throws.
                    bool IsOpen(string? file)
                    {
                        try { return openPaths.Contains(Path.GetFullPath(file!)); }
                        catch { return false; }
                    }

                    // The last argument tells the snapshot builder whether the file is already
                    // open.
                    var snapA = CompareEngine.BuildModelSnapshot(app.Application, job.PathA, opts.Params, prog,
                                    job.Display + Lang.T(Strings.BBf(), Strings.BBG()), IsOpen(job.PathA));
                    if (snapA == null) { cancelled = true; break; }
                    var snapB = CompareEngine.BuildModelSnapshot(app.Application, job.PathB, opts.Params, prog,
                                    job.Display + Lang.T(Strings.cMe(), Strings.cMF()), IsOpen(job.PathB));
                    if (snapB == null) { cancelled = true; break; }

                    // An empty row list gives a no-difference text. Otherwise kinds are tallied
                    // across rows, and a row may hold several kinds: two rows with kinds A and A
                    // plus B give A twice and B once.
                    var rows = CompareEngine.CompareSnapshots(job, snapA, snapB, opts);
                    string kinds = rows.Count == 0 ? Lang.T(Strings.cMf(), Strings.bZs())
                        : string.Join(Strings.om(), rows.SelectMany(DiffKinds).GroupBy(k => k)
                             .Select(g => g.Key + Strings.gI() + g.Count()).ToArray());
                    // The element counts of both snapshots are appended to the summary.
                    string countA = snapA.Values.Count.ToString(Strings.zJ());
                    string countB = snapB.Values.Count.ToString(Strings.zJ());
                    string summary = kinds + Lang.T($"{Strings.cMG()}{countA}{Strings.bj()}{countB}{Strings.bA()}",
                                                    $"{Strings.cMg()}{countA}{Strings.bj()}{countB}{Strings.bA()}");

                    PostUi(() =>
                    {
                        // Rows are appended and the filters reapplied per job, so the grid gains
                        // each job's rows as they are posted.
                        _results.AddRange(rows);
                        job.Result = summary;
                        ApplyFilters();
                    });
                }
                catch (Exception ex)
                {
                    // The message is copied into a local before posting, so the lambda holds only
                    // the text.
                    string message = ex.Message;
                    PostUi(() => job.Result = Lang.T(Strings.bEU(), Strings.qg()) + message);
                }
            }

        // This final posting runs after the loop ends, whether it completed, broke on a null
        // snapshot or was cancelled.
        PostUi(() =>
        {
            _isBusy = false;
            compareButton.IsEnabled = true;
            // Rebuilds the file combo from the collected rows, keeping the previous choices where
            // they still exist.
            BuildFilters();
            // 대기·진행 중으로 남은 짝은 건너뜀으로 표시한다.
            foreach (var p in _pairs)
                if (p.Result == Lang.T(Strings.aon(), Strings.aoO()) || p.Result == Lang.T(Strings.cMH(), Strings.cMh()))
                    p.Result = Lang.T(Strings.ank(), Strings.anL());
            string total = _results.Count.ToString(Strings.zJ());
            SetStatus((cancelled ? Lang.T(Strings.cMJ(), Strings.cMj()) : Lang.T(Strings.cMI(), Strings.cMi()))
                      + Lang.T(Strings.CrV() + total + Strings.QW(), total + Strings.cMK()));
            // Opens the results pane once the run ends.
            SetPanelExpanded(true);
        });
    }

    /// <summary>
    /// A row's Kind may list several labels joined by the separator. Empty parts are dropped, and a
    /// null Kind gives no labels.
    /// </summary>
    private static string[] DiffKinds(DiffRow r) =>
        (r.Kind ?? Strings.p()).Split(new[] { Strings.om() }, StringSplitOptions.RemoveEmptyEntries);

    // ============================================================ 표시 필터 콤보

    private void BuildFilters()
    {
        // Setting ItemsSource and SelectedItem raises SelectionChanged. The flag makes
        // ApplyFilters ignore those events until the one explicit call at the end.
        _applyingResultFilters = true;
        string? kind = kindCombo.SelectedItem as string;
        string? file = fileCombo.SelectedItem as string;
        string all = Lang.T(Strings.CPx(), Strings.Cru());

        // Kind choices are the fixed labels from CompareEngine, and file choices are the distinct
        // row files in sorted order. Both lists start with the all-items entry.
        var kinds = new[] { all }.Concat(CompareEngine.DiffLabels.All).ToList();
        var files = new[] { all }.Concat(_results.Select(r => r.File).Distinct().OrderBy(f => f)).ToList();
        kindCombo.ItemsSource = kinds;
        fileCombo.ItemsSource = files;
        // Previous selections survive when they are still present; otherwise the combo reverts to
        // all-items.
        kindCombo.SelectedItem = kind != null && kinds.Contains(kind) ? kind : all;
        fileCombo.SelectedItem = file != null && files.Contains(file) ? file : all;
        _applyingResultFilters = false;
        ApplyFilters();
    }

    private void FilterChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        // The diffGrid check guards calls made before the controls exist.
        if (_applyingResultFilters || diffGrid == null) return;

        string all = Lang.T(Strings.CPx(), Strings.Cru());
        string? kind = kindCombo.SelectedItem as string;
        string? file = fileCombo.SelectedItem as string;
        // A kind matches when any of the row's labels equals it, so a row with two kinds passes
        // either filter.
        var shown = _results.Where(r => (kind == null || kind == all || DiffKinds(r).Contains(kind))
                                     && (file == null || file == all || r.File == file)).ToList();
        diffGrid.ItemsSource = shown;

        // With no results, the count line shows a fixed message instead of totals.
        if (_results.Count == 0)
        {
            diffCountText.Text = Lang.T(Strings.CrX(), Strings.Crx());
            return;
        }
        string total = _results.Count.ToString(Strings.zJ());
        string visible = shown.Count.ToString(Strings.zJ());
        // Shows the total and the shown row counts, then a tally per kind taken over all results,
        // not just the shown ones.
        diffCountText.Text = Lang.T(Strings.CrV() + total + Strings.Crv() + visible + Strings.CrW(),
                                    total + Strings.Crw() + visible + Strings.Bzb())
            + string.Join(Strings.om(), _results.SelectMany(DiffKinds).GroupBy(k => k)
                 .Select(g => g.Key + Strings.gI() + g.Count()).ToArray());
    }

    /// <summary>
    /// Only the rows currently shown by the filters are checked or unchecked.
    /// </summary>
    private void SelectAllCheckboxes(object sender, RoutedEventArgs e)
    {
        bool on = ((sender as Button)?.Tag as string) == Strings.W();
        foreach (var r in diffGrid.ItemsSource as IEnumerable<DiffRow> ?? Enumerable.Empty<DiffRow>()) r.IsChecked = on;
    }

    // === 표시 필터 ==

    private List<DiffRow> ResultsOnScreen() =>
        (diffGrid.ItemsSource as IEnumerable<DiffRow> ?? Enumerable.Empty<DiffRow>())
            .Where(r => r.IsChecked).ToList();

    // 차이 행을 더블클릭하면 해당 요소를 모델에서 찾아 보여 준다.
    private void DiffGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks on a row's checkbox are left to the checkbox.
        if (FindParent<CheckBox>(e.OriginalSource as DependencyObject) != null) return;
        if (diffGrid.SelectedItem is not DiffRow row) return;

        // Deleted elements exist only on side A, so their path is PathA; every other kind uses
        // PathB.
        bool deleted = row.Kind == CompareEngine.DiffLabels.Deleted;
        string? path = deleted ? row.PathA : row.PathB;
        long elementId = row.Id;

        // Host rows from a document compare are revealed in the active document; everything else
        // goes through the link or file lookup.
        if (_compareFile || !row.IsHost)
        {
            // A file compare targets only this row's file, while a document compare passes all
            // compared files.
            var paths = _compareFile ? RowPaths(row) : ComparedFiles();
            SetPreview(Lang.T(Strings.CrY(), Strings.Cry()));
            _revitTasks.Enqueue(app =>
            {
                // Whether to search the compared files is decided when the callback runs, against
                // the document active at that point.
                string? result = UseComparedFiles(app)
                    ? SceneManager.FindElementInLinks(app, paths, path, elementId)
                    : SceneManager.FindElement(app, path, elementId);
                // A null result falls back to a message with the file name and the element id.
                PostUi(() => SetPreview(result ?? Lang.T(
                    Strings.cMP() + Path.GetFileName(path) + Strings.om() + elementId,
                    Strings.cMp() + Path.GetFileName(path) + Strings.om() + elementId)));
            });
            return;
        }

        _revitTasks.Enqueue(app => RevealInActiveDocument(app, path, elementId));
    }

    /// <summary>
    /// Selects and shows the element only when the active document is the row's file and the id
    /// resolves; otherwise it reports why.
    /// </summary>
    private void RevealInActiveDocument(Autodesk.Revit.UI.UIApplication app, string? path, long elementId)
    {
        Autodesk.Revit.UI.UIDocument? uidoc = app.ActiveUIDocument;
        string? active = null;
        try { active = uidoc?.Document?.PathName; }
        catch { }

        string message;
        // Paths are compared after full-path normalisation and case-insensitively. A null path is
        // replaced with a fallback text before normalising.
        if (string.IsNullOrEmpty(active)
            || !string.Equals(Path.GetFullPath(active), Path.GetFullPath(path ?? Strings.PU()), StringComparison.OrdinalIgnoreCase))
        {
            message = Lang.T(Strings.cMl() + Path.GetFileName(path) + Strings.cMM(),
                             Strings.cMm() + Path.GetFileName(path) + Strings.cMN());
        }
        else
        {
            // ElementIdHelper builds the Revit id from the stored long value.
            Autodesk.Revit.DB.ElementId id = ElementIdHelper.Create(elementId);
            if (uidoc!.Document.GetElement(id) == null)
            {
                message = Lang.T(Strings.cMn(), Strings.cMO());
            }
            else
            {
                try
                {
                    // The selection is replaced with just this element before the view shows it.
                    uidoc.Selection.SetElementIds(new List<Autodesk.Revit.DB.ElementId> { id });
                    uidoc.ShowElements(id);
                    message = Lang.T(Strings.cMo() + elementId, Strings.bhO() + elementId);
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                }
            }
        }
        PostUi(() => SetPreview(message));
    }

    /// <summary>
    /// Returns a new list, so queued callbacks keep their targets even if a later run replaces
    /// _files.
    /// </summary>
    private List<string> ComparedFiles() => _files.ToList();

    /// <summary>
    /// Prefers PathB, else PathA, and returns an empty list when both are empty.
    /// </summary>
    private static List<string> RowPaths(DiffRow row)
    {
        string? path = !string.IsNullOrEmpty(row.PathB) ? row.PathB : row.PathA;
        return !string.IsNullOrEmpty(path) ? new List<string> { path } : new List<string>();
    }

    // 활성 문서가 비교한 호스트 문서가 아니면 비교한 파일을 따로 열어 보여 준다.
    private bool UseComparedFiles(Autodesk.Revit.UI.UIApplication app)
    {
        if (_compareFile) return true;
        string? active = null;
        try { active = app.ActiveUIDocument?.Document?.PathName; }
        catch { }
        // With no active document path, lookups always use the compared files.
        if (string.IsNullOrEmpty(active)) return true;
        // The active document is used directly only when it matches one of the host paths.
        return !_categories.Any(p => SameFile(p, active));
    }

    /// <summary>
    /// Sends the checked rows on screen to the scene as resource infos; in a file compare they are
    /// first restricted to a single file.
    /// </summary>
    private void ExportToScene(object sender, RoutedEventArgs e)
    {
        if (_results.Count == 0) { SetPreview(Lang.T(Strings.CrZ(), Strings.Crz())); return; }
        var rows = ResultsOnScreen();
        if (rows.Count == 0) { SetPreview(Lang.T(Strings.CSA(), Strings.CSa())); return; }

        string? skipNote = null;
        List<string>? paths = null;
        if (_compareFile)
        {
            // 파일 비교는 한 번에 한 파일만 보여 준다 — 선택한 행의 파일, 없으면 첫 행의 파일.
            var selected = diffGrid.SelectedItem as DiffRow;
            // The selected row is used only when it is among the checked, shown rows.
            paths = RowPaths(selected != null && rows.Contains(selected) ? selected : rows[0]);
            string fileKey = paths.FirstOrDefault() ?? Strings.p();
            int before = rows.Count;
            // Rows from other files are dropped and counted. For example, 10 checked rows with 4
            // from the chosen file leave 4 and note 6 as skipped.
            rows = rows.Where(r => SameFile(RowPaths(r).FirstOrDefault() ?? Strings.p(), fileKey)).ToList();
            int skipped = before - rows.Count;
            if (skipped > 0)
                skipNote = Lang.T(Strings.CSB() + skipped.ToString(Strings.zJ()) + Strings.CSb(),
                                  Strings.om() + skipped.ToString(Strings.zJ()) + Strings.CSC());
        }

        // Version encodes the kind: 0 for added, 1 for deleted, 2 for anything else.
        var infos = rows.Select(r => new ResourceInfo
        {
            Name        = r.PathA,
            Description = r.PathB,
            Sequence    = r.Id,
            Version     = r.Kind == CompareEngine.DiffLabels.Added ? 0 : r.Kind == CompareEngine.DiffLabels.Deleted ? 1 : 2
        }).ToList();
        SetPreview(Lang.T(Strings.CSc(), Strings.CSD()));
        // A document compare falls back to all compared files as targets.
        var targets = paths ?? ComparedFiles();

        _revitTasks.Enqueue(app =>
        {
            if (UseComparedFiles(app)) SceneManager.ShowResourcesForLinks(app, infos, targets);
            else SceneManager.ShowResources(app, infos);
            // skipNote adds text only when rows were dropped; when it is null, the concatenation
            // adds nothing.
            PostUi(() => SetPreview(Lang.T(Strings.cMQ(), Strings.cMq()) + skipNote));
        });
    }

    /// <summary>
    /// Writes two sheets, the pair list and the checked shown diff rows, to a chosen spreadsheet
    /// file, then offers to open it.
    /// </summary>
    private void BackupResults(object sender, RoutedEventArgs e)
    {
        // There is nothing to export when there are neither pairs nor results. When results exist,
        // at least one shown row must be checked.
        if (_pairs.Count == 0 && _results.Count == 0) { SetPreview(Lang.T(Strings.bCt(), Strings.aCD())); return; }
        var kept = ResultsOnScreen();
        if (_results.Count > 0 && kept.Count == 0) { SetPreview(Lang.T(Strings.CSd(), Strings.CSE())); return; }

        // OverwritePrompt is off because Msg.ConfirmOverwrite asks instead.
        var dlg = new SaveFileDialog
        {
            Filter     = Lang.T(Strings.aCG(), Strings.aCg()),
            DefaultExt = Strings.zu(),
            FileName   = DocKey.SafeName(BaseName()) + Strings.CSe() + DateTime.Now.ToString(Strings.aAZ()),
            OverwritePrompt = false
        };
        if (dlg.ShowDialog(this) != true) return;
        if (!Msg.ConfirmOverwrite(this, dlg.FileName)) return;

        var refs = new DataTable();
        foreach (var c in new[] { Lang.T(Strings.bLE(), Strings.bLe()), Lang.T(Strings.BAH(), Strings.BAh()),
                                  Lang.T(Strings.CSF(), Strings.CSf()), Lang.T(Strings.CSG(), Strings.bYJ()),
                                  Lang.T(Strings.CSg(), Strings.CRu()) })
            refs.Columns.Add(c);
        // The result column falls back to State when no result text has been set.
        foreach (var p in _pairs)
            refs.Rows.Add(p.Display, p.MatchText, p.PathA ?? Strings.p(), p.PathB ?? Strings.p(),
                          string.IsNullOrEmpty(p.Result) ? p.State : p.Result);

        var tab = new DataTable();
        foreach (var c in new[] { Lang.T(Strings.bLE(), Strings.bLe()), Strings.bXi(), Lang.T(Strings.we(), Strings.wF()),
                                  Lang.T(Strings.aZS(), Strings.acq()), Lang.T(Strings.CSH(), Strings.CSh()),
                                  Lang.T(Strings.CSI(), Strings.CSi()), Lang.T(Strings.bXe(), Strings.CSJ()) })
            tab.Columns.Add(c);
        foreach (var r in kept)
            tab.Rows.Add(r.File, r.Id.ToString(), r.Kind, r.Category, r.TypeA, r.TypeB, r.Detail);

        try
        {
            // Any export failure goes to the footer with its message. Opening the file afterwards
            // is attempted, and a failure there is ignored.
            ExcelHelper.ExportSheets(new List<KeyValuePair<string, DataTable>>
            {
                new KeyValuePair<string, DataTable>(Lang.T(Strings.aZD(), Strings.aZd()), refs),
                new KeyValuePair<string, DataTable>(Lang.T(Strings.CSj(), Strings.CSK()), tab)
            }, dlg.FileName);
            SetPreview(Lang.T(Strings.CoX() + dlg.FileName, Strings.Cox() + dlg.FileName));

            if (Msg.Show(this, Lang.T(Strings.CSk() + dlg.FileName + Strings.aai(), Strings.CSL() + dlg.FileName + Strings.aaJ()), Strings.Crk(),
                         MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
        }
        catch (Exception ex) { SetPreview(Lang.T(Strings.CSl(), Strings.aCK()) + ex.Message); }
    }

    // 백업 파일 이름에 넣는 한 줄 식별자 — 폴더는 폴더 이름으로, 파일은 첫 파일 이름으로.
    private string BaseName()
    {
        try
        {
            // The name is taken from the second box.
            string p = pathBBox.Text?.Trim().Trim('"') ?? Strings.p();
            // Folder mode trims trailing slashes first so GetFileName returns the folder name:
            // "C:\x\y\" gives "y".
            if (_mode == 2) return string.IsNullOrEmpty(p) ? Strings.aZr() : Path.GetFileName(p.TrimEnd('\\', '/'));
            // File mode takes the first listed file and document mode the whole text. An empty
            // value or any failure falls back to a fixed name.
            string? one = _mode == 1 ? ParseFiles(p).FirstOrDefault() : p;
            return string.IsNullOrEmpty(one) ? Strings.aZr() : Path.GetFileNameWithoutExtension(one);
        }
        catch { return Strings.aZr(); }
    }

    private void ToggleSidebar(object sender, RoutedEventArgs e) => SetPanelExpanded(!_panelOpen);

    private void CloseSidebar(object sender, RoutedEventArgs e) => SetPanelExpanded(false);

    /// <summary>
    /// Estimates the window's side chrome as Width minus the grid's actual width, accepting values
    /// only between 0 and 40. Example: Width 1216 with a 1200 grid gives 16, while a 60 gap gives
    /// 0.
    /// </summary>
    private double UnavailableSideMargins()
    {
        double gridWidth = layoutGrid != null ? layoutGrid.ActualWidth : 0.0;
        double leftRightMargin = gridWidth > 0.0 ? Width - gridWidth : 0.0;
        return leftRightMargin > 0.0 && leftRightMargin < 40.0 ? leftRightMargin : 0.0;
    }

    /// <summary>
    /// Returns the work area of the monitor nearest the window, converted from device pixels to WPF
    /// units through the composition target's transform. On any failure it returns the primary work
    /// area from SystemParameters.
    /// </summary>
    private Rect GetWorkArea()
    {
        try
        {
            nint hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            nint monitor = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST);
            // Size must be set before GetMonitorInfo fills the struct.
            var mi = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
            if (monitor != nint.Zero && GetMonitorInfo(monitor, ref mi))
            {
                Matrix pixelTransform = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
                    ?? Matrix.Identity;
                Point topLeft = pixelTransform.Transform(new Point(mi.Work.Left, mi.Work.Top));
                Point bottomRight = pixelTransform.Transform(new Point(mi.Work.Right, mi.Work.Bottom));
                return new Rect(topLeft, bottomRight);
            }
        }
        catch { }

        return SystemParameters.WorkArea;
    }

    /// <summary>
    /// Opening keeps the left column at its current width and adds the splitter and pane, widening
    /// the window. Closing remembers the pane width, hides the pane and shrinks the window to the
    /// content width.
    /// </summary>
    private void SetPanelExpanded(bool open)
    {
        if (open == _panelOpen) return;

        Rect workArea = GetWorkArea();
        if (open)
        {
            // The left column width falls back to the window width before the column has been
            // measured.
            double gridWidth = leftColumn.ActualWidth > 0.0 ? leftColumn.ActualWidth : Width;
            double paneWidth = Math.Max(CollapsedMinWindowWidth, _settingsPaneWidth);
            // Cap the pane by the horizontal work area.
            if (WindowState == WindowState.Normal)
            {
                // The room for the pane is the work area minus the left column, the 6 splitter and
                // 12 more; it caps the pane only when above the minimum. Example: a 1920 work area
                // with a 900 column gives 1002, so a remembered 1100 becomes 1002.
                double availablePaneWidth = workArea.Width - gridWidth - 6.0 - 12.0;
                if (availablePaneWidth > CollapsedMinWindowWidth) paneWidth = Math.Min(paneWidth, availablePaneWidth);
            }

            _settingsPaneWidth = paneWidth;
            leftColumn.Width = new GridLength(gridWidth);
            rightPanel.Visibility = Visibility.Visible;
            paneSplitter.Visibility = Visibility.Visible;
            splitterColumn.Width = new GridLength(6.0);
            rightColumn.MinWidth = CollapsedMinWindowWidth;
            rightColumn.Width = new GridLength(paneWidth);

            if (WindowState == WindowState.Normal)
            {
                // The window grows to the left column plus splitter plus pane plus chrome, capped
                // at the work-area width. It then shifts left if its right edge passes the work
                // area.
                Width = Math.Min(workArea.Width, gridWidth + 6.0 + paneWidth + UnavailableSideMargins());
                if (Left + Width > workArea.Right) Left = Math.Max(workArea.Left, workArea.Right - Width);
            }
            collapseButton.Content = Lang.T(Strings.aBQ(), Strings.aBq());
        }
        else
        {
            double visiblePaneWidth = rightColumn.ActualWidth;
            // Only widths of at least the minimum are remembered, so a pane that never got wide
            // enough does not overwrite the stored width.
            if (visiblePaneWidth >= CollapsedMinWindowWidth) _settingsPaneWidth = visiblePaneWidth;

            double currentContentWidth = leftColumn.ActualWidth;
            rightPanel.Visibility = Visibility.Collapsed;
            paneSplitter.Visibility = Visibility.Collapsed;
            splitterColumn.Width = new GridLength(0.0);
            rightColumn.MinWidth = 0.0;
            rightColumn.Width = new GridLength(0.0);
            // The left column returns to star sizing so it fills the window.
            leftColumn.Width = new GridLength(1.0, GridUnitType.Star);

            // The window shrinks only in the Normal state and once the content has a measured
            // width, and never below MinWidth.
            if (WindowState == WindowState.Normal && currentContentWidth > 0.0)
                Width = Math.Max(MinWidth, currentContentWidth + UnavailableSideMargins());
            collapseButton.Content = Lang.T(Strings.aBR(), Strings.aBr());
        }
        _panelOpen = open;
    }

    // ============================================================ 테마

    private void ToggleTheme(object sender, RoutedEventArgs e)
    {
        ThemeManager.ToggleWindow(this);
        ApplyTheme(ThemeManager.ForWindow(this));
        ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
    }

    /// <summary>
    /// Replaces brushes in the window's own resources, key by key, and resource references to those
    /// keys pick up the new brushes. Both branches set the same keys, so switching themes
    /// overwrites the whole previous set.
    /// </summary>
    private void ApplyTheme(bool dark)
    {
        if (dark)
        {
            SetBrush(Strings.Yc(), Strings.Dz());
            SetBrush(Strings.eI(), Strings.da());
            SetBrush(Strings.YD(), Strings.da());
            SetBrush(Strings.Yd(), Strings.db());
            SetBrush(Strings.dG(), Strings.db());
            SetBrush(Strings.YE(), Strings.dd());
            SetBrush(Strings.Ye(), Strings.ek());
            SetBrush(Strings.YF(), Strings.aak());
            SetBrush(Strings.en(), Strings.abG());
            SetBrush(Strings.Yl(), Strings.abg());
            SetBrush(Strings.Ym(), Strings.abH());
            SetBrush(Strings.YG(), Strings.dc());
            SetBrush(Strings.Yg(), Strings.db());
            SetBrush(Strings.YH(), Strings.dd());
            SetBrush(Strings.Yh(), Strings.db());
            SetBrush(Strings.YI(), Strings.abH());
            SetBrush(Strings.ei(), Strings.YJ());
            SetBrush(Strings.abK(), Strings.db());
            SetBrush(Strings.abk(), Strings.abg());
            SetBrush(Strings.abL(), Strings.dc());
            SetBrush(Strings.CSM(), Strings.CSm());
            SetBrush(Strings.CSN(), Strings.CSn());
            return;
        }
        SetBrush(Strings.Yc(), Strings.Bj());
        SetBrush(Strings.eI(), Strings.BH());
        SetBrush(Strings.YD(), Strings.BH());
        SetBrush(Strings.Yd(), Strings.BK());
        SetBrush(Strings.dG(), Strings.eo());
        SetBrush(Strings.YE(), Strings.abN());
        SetBrush(Strings.Ye(), Strings.BN());
        SetBrush(Strings.YF(), Strings.Bg());
        SetBrush(Strings.en(), Strings.abn());
        SetBrush(Strings.Yl(), Strings.abO());
        SetBrush(Strings.Ym(), Strings.abo());
        SetBrush(Strings.YG(), Strings.BK());
        SetBrush(Strings.Yg(), Strings.BK());
        SetBrush(Strings.YH(), Strings.abN());
        SetBrush(Strings.Yh(), Strings.dP());
        SetBrush(Strings.YI(), Strings.abn());
        SetBrush(Strings.ei(), Strings.eo());
        SetBrush(Strings.abK(), Strings.dP());
        SetBrush(Strings.abk(), Strings.abO());
        SetBrush(Strings.abL(), Strings.BK());
        SetBrush(Strings.CSM(), Strings.CSO());
        SetBrush(Strings.CSN(), Strings.abO());
    }

    private void SetBrush(string key, string color)
    {
        // ColorConverter throws on color text it cannot parse.
        Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    // ============================================================ 설정 보관

    private static string LastFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Strings.cg(), Strings.CSo());

    /// <summary>
    /// The order here fixes each box's position in the saved flags line, so adding or moving a box
    /// shifts how older files are read.
    /// </summary>
    private CheckBox[] Checks => new[] { linksCheck, sizeOptionCheck, locationOptionCheck, paramsOptionCheck,
                                         sizeCheck, locationCheck, paramsCheck, perFolderCheck, latestOnlyCheck };

    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LastFile)!);
            _paths[_mode] = pathABox.Text;
            _refs[_mode] = pathBBox.Text;
            File.WriteAllLines(LastFile, new[]
            {
                _paths[0] ?? Strings.p(), _refs[0] ?? Strings.p(),
                string.Join(Strings.T(), Checks.Select(c => (c.IsChecked ?? false) ? Strings.W() : Strings.v())),
                _mode.ToString(), _paths[1] ?? Strings.p(), _refs[1] ?? Strings.p(), _paths[2] ?? Strings.p(), _refs[2] ?? Strings.p(),
                OldBack.ToString()
            });
        }
        catch { }
    }

    /// <summary>
    /// Reads the same layout, and missing lines leave the defaults. Document-mode paths go straight
    /// into the boxes; the other modes go into slots 1 and 2 of _paths and _refs.
    /// </summary>
    private void LoadSettings(string? activePath)
    {
        try
        {
            if (File.Exists(LastFile))
            {
                string[] l = File.ReadAllLines(LastFile);
                if (l.Length > 0) pathABox.Text = l[0];
                if (l.Length > 1) pathBBox.Text = l[1];
                if (l.Length > 2)
                {
                    string[] fl = l[2].Split(',');
                    var chk = Checks;
                    for (int i = 0; i < chk.Length && i < fl.Length; i++)
                        chk[i].IsChecked = fl[i] == Strings.W();
                }
                for (int i = 0; i < 4; i++)
                    if (l.Length > 4 + i)
                    {
                        if (i % 2 == 0) _paths[1 + i / 2] = l[4 + i]; else _refs[1 + i / 2] = l[4 + i];
                    }
                // The restored mode is clamped to 0..2.
                if (l.Length > 3 && int.TryParse(l[3], out int m)) _mode = Math.Max(0, Math.Min(2, m));
                // Retention is restored only when it is 1 or more, and OldBack still caps it at
                // 99.
                if (l.Length > 8 && int.TryParse(l[8], out int days) && days >= 1) retentionBox.Text = days.ToString();
            }
            if (string.IsNullOrWhiteSpace(pathBBox.Text) && !string.IsNullOrEmpty(activePath))
                pathBBox.Text = activePath;   // 처음 쓰는 사람은 비교기준칸이 비지 않도록
        }
        catch { }

        int start = _mode;
        _mode = 0;                 // 읽어 온 입력을 SetMode 가 문서 모드 칸에 보관하도록
        // SetMode then stores the boxes into slot 0 and loads the restored mode's slot, without
        // detecting.
        SetMode(start, false);

        // The first detection waits for the window to load. The collection handler is hooked after
        // the restore, so it only sees pairs added later.
        Loaded += (_, _) => DetectPairs();
        _pairs.CollectionChanged += OnPairsChanged;
    }

    /// <summary>
    /// Hooks each newly added pair, so its property changes can refresh the counts.
    /// </summary>
    private void OnPairsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
            foreach (FilePair p in e.NewItems)
                p.PropertyChanged += OnPairPropertyChanged;
    }

    private void OnPairPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the property named by this string refreshes the counts.
        if (e.PropertyName == Strings.BP()) UpdateCounts();
    }
}

/*
 * A window that does three jobs on spreadsheet-like files: it merges several files into one,
 * splits one sheet into groups by the values of a column, or copies chosen sheets out of a
 * workbook. The radio buttons pick the mode, and each mode gathers its input through file dialogs
 * or drag and drop into its own fields. Sheet names, headers and record previews come from
 * CsvFiles and ExcelPlusService. BtnRun sends the gathered state to the matching ExcelPlusService
 * call, and ShowReport turns the returned Report into a status line and an offer to open the
 * output. Checkbox lists of Pick rows share custom Shift/Ctrl selection and bulk checking.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Failures;
using Microsoft.Win32;
using QUANOVIO.Shared;
using MessageBox = QUANOVIO.Shared.Msg;
using Strings = Resources.Strings;

namespace QUANOVIO.ExcelPlus.Views
{
    /// <summary>
    /// 엑셀 파일 시트 분리 & 합치기 윈도우.
    /// 단일 윈도우 + 라디오 버튼 모드 전환 방식.
    /// </summary>
    public partial class ExcelPlusWindow : Window
    {
        // ───── Split mode runtime state ─────
        string splitPath;
        /// <summary>
        /// Records of the sheet picked in split mode, one string array per row, reloaded by
        /// SplitSheetChanged; rows may differ in length, and null means nothing could be read.
        /// </summary>
        List<string[]> splitData;           // 선택한 시트의 행
        // ───── Extract mode runtime state ─────
        string extractPath;

        /// <summary>
        /// Last click anchor for Shift-range selection, kept per ListBox so the sheet list and the
        /// header list each have their own anchor.
        /// </summary>
        readonly Dictionary<object, Pick> pickAnchor = new();
        /// <summary>
        /// Full paths of the files to merge, in the order added; the visible list shows only the
        /// file names derived from these paths.
        /// </summary>
        readonly List<string> mergeFiles = new();

        /// <summary>Checkbox row — used for Extract (sheets) / Merge (header columns).</summary>
        public class Pick : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing field for On; the constructor writes it directly, so creating a Pick raises
            /// no PropertyChanged event.
            /// </summary>
            bool _on;
            public bool On
            {
                get => _on;
                set
                {
                    // Raising only on a real change keeps bulk updates such as SetAllSheets from
                    // notifying the bound checkbox for rows that already hold the value.
                    if (_on == value) return;
                    _on = value;
                    PropertyChanged?.Invoke(this, new(nameof(On)));
                }
            }
            public string Name { get; set; }
            public Pick(string name, bool on) { Name = name; _on = on; }
            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Walks up the visual tree starting with d itself, so a d that is already a T is returned
        /// as is; reaching the root gives null.
        /// </summary>
        static T FindVisualParent<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null && d is not T)
                d = VisualTreeHelper.GetParent(d);
            return d as T;
        }

        /// <summary>
        /// Works out the selection a click should produce (plain, Ctrl-toggle or Shift-range) from
        /// the clicked Pick and the anchor stored for this list, then forces the ListBox to that
        /// selection.
        /// </summary>
        void PreviewPick(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (s is not ListBox list) return;
            // The click can land on a text or border element inside the row, so the enclosing
            // ListBoxItem is looked up to reach its Pick.
            var item = FindVisualParent<ListBoxItem>(e.OriginalSource as System.Windows.DependencyObject);
            if (item?.DataContext is not Pick picked) return;
            if (list.ItemsSource is not System.Collections.Generic.IEnumerable<Pick> src) return;
            var items = System.Linq.Enumerable.ToList(src);
            if (items is null) return;

            bool shift = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0;
            bool ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
            pickAnchor.TryGetValue(list, out var anchor);

            List<object> targets;
            // A Shift-click only acts as a range when the anchor still belongs to the current
            // items; after the list is rebuilt it falls through to the Ctrl or plain branches.
            if (shift && anchor != null && items.Contains(anchor))
            {
                // Shift+클릭: 앵커~클릭한 항목 범위 선택
                int i1 = items.IndexOf(anchor), i2 = items.IndexOf(picked);
                // Ranges work in either direction: anchor at index 4 and a click at index 1 swap
                // to 1..4, and GetRange takes 4 - 1 + 1 = 4 items.
                if (i1 > i2) (i1, i2) = (i2, i1);
                targets = System.Linq.Enumerable.ToList<object>(System.Linq.Enumerable.Cast<object>(items.GetRange(i1, i2 - i1 + 1)));
                // 앵커는 유지
            }
            else if (ctrl)
            {
                // Ctrl+클릭: 현재 선택에서 클릭한 항목을 토글
                targets = System.Linq.Enumerable.ToList<object>(System.Linq.Enumerable.Cast<object>(list.SelectedItems));
                // Remove returns false when the item was not selected, and in that case it is
                // added, so one call both toggles off and toggles on.
                if (!targets.Remove(picked))
                    targets.Add(picked);
                pickAnchor[list] = picked;   // Ctrl+클릭은 마지막 조작점을 앵커로 갱신
            }
            else
            {
                // 평범한 클릭: 클릭한 항목만 선택
                targets = new List<object> { picked };
                pickAnchor[list] = picked;
            }

            // The selection is applied now and queued again below, so the list ends up in the
            // computed state whichever order the ListBox's own click handling runs in.
            var apply = new Action(() => SyncSelection(list, targets));
            apply();

            // Input priority runs after the pending mouse handling of this click, so the second
            // pass undoes any selection change the default handler makes.
            Dispatcher.BeginInvoke(apply, System.Windows.Threading.DispatcherPriority.Input);  // 뒤따르는 기본 클릭 처리 이후 다시 맞춘다
        }

        /// <summary>
        /// Makes the list's SelectedItems equal targets in two passes: first it drops extra items
        /// from a copied snapshot, because the live collection cannot be changed while it is being
        /// enumerated, then it adds the missing ones.
        /// </summary>
        static void SyncSelection(ListBox list, List<object> targets)
        {
            foreach (var v in System.Linq.Enumerable.ToList<object>(System.Linq.Enumerable.Cast<object>(list.SelectedItems)))
                if (!targets.Contains(v))
                    list.SelectedItems.Remove(v);
            foreach (var i in targets)
                if (!list.SelectedItems.Contains(i))
                    list.SelectedItems.Add(i);
        }

        // 여러 항목이 선택된 상태에서 그중 하나의 체크박스를 누르면 선택된 항목 모두에 같은 값을 적용한다.
        void PickCheckClick(object s, RoutedEventArgs e)
        {
            // When several rows are selected and the clicked checkbox belongs to one of them, its
            // new state is copied to every selected row; single selections and Ctrl-clicks keep
            // the plain one-box behavior.
            if (s is not CheckBox box) return;
            if (box.DataContext is not Pick pick) return;
            var list = FindVisualParent<ListBox>(box);
            if (list == null) return;
            var selected = list.SelectedItems.Cast<Pick>().ToList();
            // The check on Contains stops a click on an unselected row from changing the selected
            // rows as a group.
            if (selected.Count < 2 || !selected.Contains(pick)) return;
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) return;
            bool on = box.IsChecked == true;
            foreach (var p in selected)
                p.On = on;
        }

        /// <summary>
        /// The file filters come from resource pairs through Lang.T, which chooses one of the two
        /// strings.
        /// </summary>
        static string OpenFilter() => Lang.T(Strings.aAc(), Strings.aAD());

        static string SaveFilter() => Lang.T(Strings.aAd(), Strings.aAE());

        /// <summary>
        /// InitializeComponent must run first so that themeButton and the other named controls
        /// exist before the theme and toggle are set.
        /// </summary>
        public ExcelPlusWindow()
        {
            InitializeComponent();
            FontScaler.Attach(this);
            TypeAhead.Attach(this);
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
            // Drop and DragOver are wired in code; OnDrop sends files to the active mode.
            Drop += OnDrop;
            DragOver += OnDragOver;
        }

        // ───── Merge mode ─────

        void BtnAddFiles(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Lang.T(Strings.aAe(), Strings.aAF()),
                Filter = OpenFilter(),
                Multiselect = true
            };
            if (dlg.ShowDialog() != true) return;
            AddMergeFiles(dlg.FileNames);
        }

        /// <summary>
        /// Adds only paths that pass the tabular-extension check and are not already listed
        /// (compared case-insensitively). Duplicates count neither as added nor as skipped, so
        /// adding a.xlsx twice plus notes.txt reports 1 added and 1 skipped.
        /// </summary>
        void AddMergeFiles(IEnumerable<string> paths)
        {
            int added = 0, skipped = 0;
            foreach (var path in paths)
            {
                if (!CsvFiles.HasTabularExtension(path))
                    skipped++;
                else if (!mergeFiles.Any(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase)))
                {
                    mergeFiles.Add(path);
                    added++;
                }
            }
            RefreshMergeList();
            // With nothing skipped, the message reports how many were added and the new total;
            // otherwise it reports added and skipped counts.
            string message = skipped <= 0
                ? Lang.T($"{Strings.aAf()}{added}{Strings.aAG()}{mergeFiles.Count}{Strings.Tb()}",
                         $"{Strings.aAg()}{added}{Strings.aAH()}{mergeFiles.Count}{Strings.aAh()}")
                : Lang.T($"{Strings.aAf()}{added}{Strings.aAI()}{skipped}{Strings.aAi()}",
                         $"{Strings.aAg()}{added}{Strings.aAJ()}{skipped}{Strings.aAj()}");
            SetStatus(message);
        }

        void BtnRemoveFiles(object s, RoutedEventArgs e)
        {
            // The list items are plain file names, so each one is mapped back to the first stored
            // path with that file name before it is removed.
            var names = mergeFileList.SelectedItems.Cast<object>().Select(o => o.ToString()).ToList();
            if (names.Count == 0)
            {
                SetStatus(Lang.T(Strings.aAK(), Strings.aAk()));
                return;
            }
            foreach (var name in names)
            {
                var path = mergeFiles.FirstOrDefault(f => Path.GetFileName(f) == name);
                if (path != null)
                    mergeFiles.Remove(path);
            }
            RefreshMergeList();
        }

        void BtnClearFiles(object s, RoutedEventArgs e)
        {
            mergeFiles.Clear();
            RefreshMergeList();
        }

        /// <summary>
        /// Setting ItemsSource to null first makes the ListBox rebuild even though the new list has
        /// equal contents; the header list is then recomputed because the set of files changed.
        /// </summary>
        void RefreshMergeList()
        {
            mergeFileList.ItemsSource = null;
            mergeFileList.ItemsSource = mergeFiles.Select(f => Path.GetFileName(f)).ToList();
            RefreshHeaders();
        }

        // 파일들의 헤더를 모아 목록을 갱신한다. 이미 있던 항목은 순서와 체크 상태를 유지한다.
        void RefreshHeaders()
        {
            // Guards calls made before the header list control exists, such as a checkbox event
            // fired during InitializeComponent.
            if (headerPickList == null) return;
            if (mergeFiles.Count == 0)
            {
                headerPickList.ItemsSource = null;
                return;
            }
            List<string> headers;
            try
            {
                // The header checkbox tells CollectHeaders whether the first row of each file
                // counts as headers.
                headers = ExcelPlusService.CollectHeaders(mergeFiles, mergeHeadersCheck.IsChecked == true);
            }
            catch
            {
                // If the headers cannot be read, the current list is left as it was, with no
                // status message.
                return;
            }
            // Merges old and new: existing Picks whose names still appear keep their position and
            // check state, and unseen headers are appended checked. Current [B off, A on] with
            // headers [A, C] gives [A on, C on].
            var current = (headerPickList.ItemsSource as IEnumerable<Pick>)?.ToList() ?? new List<Pick>();
            var picks = current.Where(p => headers.Any(h => string.Equals(h, p.Name, StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (var header in headers)
            {
                if (!picks.Any(p => string.Equals(p.Name, header, StringComparison.OrdinalIgnoreCase)))
                    picks.Add(new Pick(header, true));
            }
            headerPickList.ItemsSource = picks;
        }

        /// <summary>
        /// Clearing ItemsSource first leaves RefreshHeaders nothing to keep, so the list is rebuilt
        /// in the collected order with every column checked.
        /// </summary>
        void BtnResetHeaders(object s, RoutedEventArgs e)
        {
            headerPickList.ItemsSource = null;
            RefreshHeaders();
            SetStatus(Lang.T(Strings.aAL(), Strings.aAl()));
        }

        void BtnMoveUp(object s, RoutedEventArgs e) => MovePicked(-1);
        void BtnMoveDown(object s, RoutedEventArgs e) => MovePicked(+1);

        /// <summary>
        /// Moves the selected header rows one step (dir -1 up, +1 down) in a copy of the list and
        /// then rebinds it.
        /// </summary>
        void MovePicked(int dir)
        {
            if ((headerPickList.ItemsSource as System.Collections.Generic.IEnumerable<Pick>)?.ToList<Pick>() is not { } list) return;
            // The selection is sorted by list position so that groups of adjacent selected rows
            // move together.
            var sel = System.Linq.Enumerable.ToList<Pick>(System.Linq.Enumerable.OrderBy<Pick, int>(System.Linq.Enumerable.Cast<Pick>((System.Collections.IEnumerable)headerPickList.SelectedItems), list.IndexOf));
            if (sel.Count == 0) return;

            // Moving up starts from the topmost selected row and moving down from the bottommost,
            // so each row moves into a gap its neighbor has just left. Selecting B and C in A B C
            // D and moving up gives B C A D.
            foreach (var pick in dir < 0 ? sel : System.Linq.Enumerable.ToList<Pick>(System.Linq.Enumerable.Reverse<Pick>((System.Collections.Generic.IEnumerable<Pick>)sel)))
            {
                int i = list.IndexOf(pick), j = i + dir;
                // Once the leading selected row is at the edge, the method returns before changing
                // the copy, so the displayed order stays as it was.
                if (j < 0 || j >= list.Count) return;
                if (!sel.Contains(list[j])) { list.RemoveAt(i); list.Insert(j, pick); }
            }
            // Rebinding clears the ListBox selection, so the moved rows are selected again to
            // allow repeated moves.
            headerPickList.ItemsSource = list;
            foreach (var p in sel) headerPickList.SelectedItems.Add(p);
        }

        // 헤더 목록에서 체크된 컬럼과 그 순서.
        List<string> CurrentColumnOrder()
        {
            // Returns null when there is no header list or it is empty; otherwise the checked
            // names in display order, which RunMerge passes on as the column order.
            if (headerPickList.ItemsSource as System.Collections.Generic.IEnumerable<Pick> is not { } src) return null;
            var items = System.Linq.Enumerable.ToList<Pick>(src);
            if (items is null || items.Count == 0) return null;
            return System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.Select<Pick, string>(System.Linq.Enumerable.Where<Pick>(items, p => p.On), p => p.Name));
        }

        // ───── Extract mode ─────

        void BtnPickExtractFile(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Lang.T(Strings.aAM(), Strings.aAm()),
                Filter = OpenFilter()
            };
            if (dlg.ShowDialog() != true) return;
            LoadExtractFile(dlg.FileName);
        }

        /// <summary>
        /// Each sheet starts checked. If reading fails, the list is cleared but extractPath and the
        /// shown name still point to the chosen file.
        /// </summary>
        void LoadExtractFile(string path)
        {
            extractPath = path;
            extractFileNameText.Text = Path.GetFileName(path);
            try
            {
                var sheets = CsvFiles.GetSheetNames(path);
                extractSheetList.ItemsSource = sheets.Select(n => new Pick(n, true)).ToList();
                SetStatus(Lang.T($"{Path.GetFileName(path)}{Strings.aAN()}{sheets.Count}{Strings.Tb()}",
                                 $"{Path.GetFileName(path)}{Strings.Cu()}{sheets.Count}{Strings.aAn()}"));
            }
            catch (Exception ex)
            {
                extractSheetList.ItemsSource = null;
                SetStatus(Lang.T(Strings.uM() + ex.Message, Strings.um() + ex.Message));
            }
        }

        void BtnSelectAll(object s, RoutedEventArgs e) => SetAllSheets(true);
        void BtnSelectNone(object s, RoutedEventArgs e) => SetAllSheets(false);

        void SetAllSheets(bool on)
        {
            var picks = (extractSheetList.ItemsSource as IEnumerable<Pick>)?.ToList();
            if (picks == null) return;
            foreach (var p in picks)
                p.On = on;
        }

        // ───── Split mode ─────

        void BtnPickSplitFile(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Lang.T(Strings.aAO(), Strings.aAo()),
                Filter = OpenFilter()
            };
            if (dlg.ShowDialog() != true) return;
            LoadSplitFile(dlg.FileName);
        }

        /// <summary>
        /// Clears the sheet and column combos and the summary before loading, so nothing from the
        /// previous file is shown during or after a failed read.
        /// </summary>
        void LoadSplitFile(string path)
        {
            splitPath = path;
            splitFileNameText.Text = Path.GetFileName(path);
            splitSheetCombo.ItemsSource = null;
            splitColumnCombo.ItemsSource = null;
            splitSummaryText.Text = Strings.p();
            try
            {
                var sheets = CsvFiles.GetSheetNames(path);
                splitSheetCombo.ItemsSource = sheets;
                // Selecting index 0 raises SplitSheetChanged, which reads that sheet's records and
                // fills the column combo.
                if (sheets.Count > 0)
                    splitSheetCombo.SelectedIndex = 0;
                SetStatus(Lang.T($"{Path.GetFileName(path)}{Strings.aAN()}{sheets.Count}{Strings.Tb()}",
                                 $"{Path.GetFileName(path)}{Strings.Cu()}{sheets.Count}{Strings.aAn()}"));
            }
            catch (Exception ex)
            {
                SetStatus(Lang.T(Strings.uM() + ex.Message, Strings.um() + ex.Message));
            }
        }

        /// <summary>
        /// Loads every record of the chosen sheet into splitData and then rebuilds the column list;
        /// on a read error splitData becomes null and the column list is left unchanged.
        /// </summary>
        void SplitSheetChanged(object s, SelectionChangedEventArgs e)
        {
            var sheet = splitSheetCombo.SelectedItem as string;
            if (string.IsNullOrEmpty(splitPath) || sheet == null) return;
            try
            {
                splitData = CsvFiles.ReadRecords(splitPath, sheet);
            }
            catch (Exception ex)
            {
                splitData = null;
                SetStatus(Lang.T(Strings.aAP() + ex.Message, Strings.aAp() + ex.Message));
                return;
            }
            RefreshColumns();
        }

        void SplitHeaderChanged(object s, RoutedEventArgs e) => RefreshColumns();

        /// <summary>
        /// Builds one label per column up to the widest row, so ragged data still offers every
        /// column.
        /// </summary>
        void RefreshColumns()
        {
            // The null check covers calls made during InitializeComponent, when the header
            // checkbox can fire before the combo exists.
            if (splitColumnCombo == null) return;
            if (splitData == null || splitData.Count == 0)
            {
                splitColumnCombo.ItemsSource = null;
                splitSummaryText.Text = Strings.p();
                return;
            }
            bool header = splitHeaderCheck.IsChecked == true;
            int width = splitData.Max(r => r.Length);
            var columns = new List<string>(width);
            for (int c = 0; c < width; c++)
            {
                // ColumnLetters takes a 1-based index, hence c + 1 for the 0-based loop counter.
                string letters = SpreadsheetFile.ColumnLetters(c + 1);
                // With the header option on, the first row's trimmed cell is added to the label;
                // columns past the end of the first row, or blank titles, show only the letters.
                string title = header && c < splitData[0].Length ? (splitData[0][c] ?? Strings.p()).Trim() : Strings.p();
                columns.Add(title.Length > 0 ? letters + Strings.om() + title : letters);
            }
            // The chosen column index is kept across rebuilds, for example when the header
            // checkbox changes, if it is still in range; otherwise it falls back to the first
            // column.
            int selected = splitColumnCombo.SelectedIndex;
            splitColumnCombo.ItemsSource = columns;
            splitColumnCombo.SelectedIndex = selected >= 0 && selected < columns.Count ? selected : 0;
        }

        /// <summary>
        /// Counts distinct values in the chosen column to preview how many groups a split would
        /// make.
        /// </summary>
        void SplitColumnChanged(object s, SelectionChangedEventArgs e)
        {
            if (splitData == null || splitColumnCombo.SelectedIndex < 0)
            {
                splitSummaryText.Text = Strings.p();
                return;
            }
            bool header = splitHeaderCheck.IsChecked == true;
            int column = splitColumnCombo.SelectedIndex;
            // Values are trimmed and compared case-insensitively, and missing or blank cells fall
            // into one placeholder group, so "Seoul", "seoul ", "Busan" and "" make 3 groups.
            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in header ? splitData.Skip(1) : splitData)
            {
                string value = column < row.Length ? (row[column] ?? Strings.p()).Trim() : Strings.p();
                values.Add(value.Length == 0 ? Lang.T(Strings.zX(), Strings.zx()) : value);
            }
            // Up to five values from the set form the sample, and a suffix marks that more exist.
            string sample = string.Join(Strings.Bz(), values.Take(5));
            if (values.Count > 5)
                sample += Strings.cs();
            // The group count is shown only when there are at least two groups; with one or none a
            // separate message is shown instead.
            splitSummaryText.Text = values.Count > 1
                ? Lang.T($"{Strings.aAQ()}{values.Count}{Strings.aAq()}{values.Count}{Strings.aAR()}{sample}",
                         $"{values.Count}{Strings.aAr()}{values.Count}{Strings.aAS()}{sample}")
                : Lang.T(Strings.aAs(), Strings.aAT());
        }

        // ───── Run ─────

        void BtnRun(object s, RoutedEventArgs e)
        {
            // Extract is the fallback, so it runs whenever neither the merge nor the split radio
            // is checked.
            if (modeMergeRadio.IsChecked == true)
            {
                RunMerge();
                return;
            }
            if (modeSplitRadio.IsChecked == true)
            {
                RunSplit();
                return;
            }
            RunExtract();
        }

        void RunExtract()
        {
            if (string.IsNullOrEmpty(extractPath))
            {
                MessageBox.Notify(this, Lang.T(Strings.zp(), Strings.zQ()), Strings.aAt());
                return;
            }
            // Only checked sheets are sent, in list order; if the sheet list was never loaded the
            // result is empty and the run stops with a notice.
            var sheets = (extractSheetList.ItemsSource as IEnumerable<Pick>)?.Where(p => p.On).Select(p => p.Name).ToList()
                         ?? new List<string>();
            if (sheets.Count == 0)
            {
                MessageBox.Notify(this, Lang.T(Strings.aAU(), Strings.zR()), Strings.aAt());
                return;
            }
            var dlg = new SaveFileDialog
            {
                Title = Lang.T(Strings.aAu(), Strings.aAV()),
                Filter = SaveFilter(),
                FileName = Path.GetFileNameWithoutExtension(extractPath) + Lang.T(Strings.aAv(), Strings.aAW()),
                DefaultExt = Strings.aAw(),
                OverwritePrompt = false
            };
            // The dialog's own overwrite prompt is turned off and ConfirmOverwrite asks instead,
            // after a name has been chosen.
            if (dlg.ShowDialog() != true) return;
            if (!MessageBox.ConfirmOverwrite(this, dlg.FileName)) return;

            ExcelPlusService.Report report;
            try
            {
                // The wait cursor is reset in finally, so an exception from the service does not
                // leave the cursor stuck.
                Mouse.OverrideCursor = Cursors.Wait;
                report = ExcelPlusService.ExtractSheets(extractPath, sheets, dlg.FileName,
                    extractFormatRadio.IsChecked == true, extractKeepFormatCheck.IsChecked == true);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            ShowReport(report, Lang.T(Strings.aAX(), Strings.zU()));
        }

        /// <summary>
        /// Passes the file order, header handling, the checked column order from CurrentColumnOrder
        /// and the source-column option to MergeFiles.
        /// </summary>
        void RunMerge()
        {
            if (mergeFiles.Count == 0)
            {
                MessageBox.Notify(this, Lang.T(Strings.zF(), Strings.zf()), Strings.aAt());
                return;
            }
            var dlg = new SaveFileDialog
            {
                Title = Lang.T(Strings.aAx(), Strings.aAY()),
                Filter = SaveFilter(),
                FileName = Strings.aAy() + DateTime.Now.ToString(Strings.aAZ()),
                DefaultExt = Strings.aAw(),
                OverwritePrompt = false
            };
            if (dlg.ShowDialog() != true) return;
            if (!MessageBox.ConfirmOverwrite(this, dlg.FileName)) return;

            ExcelPlusService.Report report;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                report = ExcelPlusService.MergeFiles(mergeFiles, dlg.FileName,
                    mergeKeepHeaderRadio.IsChecked == true, mergeHeadersCheck.IsChecked == true,
                    CurrentColumnOrder(), mergeIncludeSourceCheck.IsChecked == true);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            ShowReport(report, Lang.T(Strings.aAz(), Strings.aaA()));
        }

        /// <summary>
        /// Split has two outputs: many files in a folder, or one file, and the save dialog is used
        /// differently for each.
        /// </summary>
        void RunSplit()
        {
            if (string.IsNullOrEmpty(splitPath))
            {
                MessageBox.Notify(this, Lang.T(Strings.aaa(), Strings.aaB()), Strings.aAt());
                return;
            }
            if (splitColumnCombo.SelectedIndex < 0)
            {
                MessageBox.Notify(this, Lang.T(Strings.aab(), Strings.aaC()), Strings.aAt());
                return;
            }
            // In folder mode the chosen file name only supplies a directory and an extension; no
            // overwrite check is made here because the output names are produced later.
            bool toFolder = splitToFolderRadio.IsChecked == true;
            string target;
            string extension = Strings.zu();
            if (toFolder)
            {
                var dlg = new SaveFileDialog
                {
                    Title = Lang.T(Strings.aac(), Strings.aaD()),
                    Filter = SaveFilter(),
                    FileName = Path.GetFileNameWithoutExtension(splitPath),
                    DefaultExt = Strings.aAw(),
                    OverwritePrompt = false
                };
                if (dlg.ShowDialog() != true) return;
                target = Path.GetDirectoryName(dlg.FileName) ?? Strings.p();
                // A typed extension replaces the default extension; a name without one keeps the
                // default.
                string ext = Path.GetExtension(dlg.FileName);
                if (!string.IsNullOrEmpty(ext))
                    extension = ext;
            }
            else
            {
                var dlg = new SaveFileDialog
                {
                    Title = Lang.T(Strings.aad(), Strings.aaE()),
                    Filter = SaveFilter(),
                    FileName = Path.GetFileNameWithoutExtension(splitPath) + Lang.T(Strings.aae(), Strings.aaF()),
                    DefaultExt = Strings.aAw(),
                    OverwritePrompt = false
                };
                if (dlg.ShowDialog() != true) return;
                if (!MessageBox.ConfirmOverwrite(this, dlg.FileName)) return;
                target = dlg.FileName;
            }

            ExcelPlusService.Report report;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // SelectedIndex is a 0-based column position, the same indexing used when the
                // combo and the preview were built from splitData.
                report = ExcelPlusService.SplitByColumn(splitPath, splitSheetCombo.SelectedItem as string,
                    splitColumnCombo.SelectedIndex, splitHeaderCheck.IsChecked == true, toFolder, target, extension);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            ShowReport(report, Lang.T(Strings.aaf(), Strings.aaG()));
        }

        /// <summary>
        /// A null report ends silently; a report with an Error shows it and sets the status without
        /// a summary.
        /// </summary>
        void ShowReport(ExcelPlusService.Report report, string title)
        {
            if (report == null) return;
            if (report.Error != null)
            {
                MessageBox.Notify(this, report.Error, Strings.aAt());
                SetStatus(Strings.Cx() + report.Error);
                return;
            }
            // Exactly one output file is named by its file name; any other count is summarized as
            // a number of files.
            string summary = report.Files.Count != 1
                ? Lang.T($"{Strings.aAf()}{report.Files.Count}{Strings.aag()}{report.SheetCount}{Strings.Tb()}",
                         $"{report.Files.Count}{Strings.aaH()}{report.SheetCount}{Strings.aAn()}")
                : Lang.T($"{Path.GetFileName(report.Files[0])}{Strings.aAN()}{report.SheetCount}{Strings.Tb()}",
                         $"{Path.GetFileName(report.Files[0])}{Strings.Cu()}{report.SheetCount}{Strings.aAn()}");
            // A dropped-row note is added only when the service reports dropped rows, with the
            // count formatted through a resource format string.
            if (report.DroppedCount > 0)
            {
                summary += Lang.T(Strings.zk() + report.DroppedCount.ToString(Strings.zJ()) + Strings.aah(),
                                  Strings.HG() + report.DroppedCount.ToString(Strings.zJ()) + Strings.aaI());
            }
            SetStatus(title + Strings.Cu() + summary);
            string question = summary + Lang.T(Strings.aai(), Strings.aaJ());
            if (MessageBox.Show(this, question, Strings.aAt(), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                OpenFile(report.Files[report.Files.Count - 1]);
        }

        /// <summary>
        /// Opens the file through the shell's default handler; if that throws, it starts a second
        /// program with the path wrapped in resource strings. Errors from both attempts are
        /// swallowed, so a failure to open has no effect on the window.
        /// </summary>
        static void OpenFile(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch
            {
                try
                {
                    Process.Start(Strings.aaj(), Strings.aaK() + path + Strings.aF());
                }
                catch
                {
                }
            }
        }

        // ───── Mode / drag & drop / misc ─────

        void ModeChanged(object s, RoutedEventArgs e)
        {
            // Radio Checked events can fire while the XAML is still loading, before the panels are
            // assigned, so the method waits until all three exist.
            if (mergeOptionsPanel == null || splitOptionsPanel == null || extractOptionsPanel == null) return;
            mergeOptionsPanel.Visibility = modeMergeRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            splitOptionsPanel.Visibility = modeSplitRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            extractOptionsPanel.Visibility = modeExtractRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        void OnDragOver(object s, DragEventArgs e)
        {
            // Only file drops are accepted, as a copy; Handled stops other controls from
            // overriding the effect.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        void OnDrop(object s, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return;
            // Split and extract take a single source file, so only the first file with a tabular
            // extension is used and the others are ignored.
            if (modeSplitRadio.IsChecked == true || modeExtractRadio.IsChecked == true)
            {
                var file = files.FirstOrDefault(f => CsvFiles.HasTabularExtension(f));
                if (file == null) return;
                if (modeSplitRadio.IsChecked == true)
                    LoadSplitFile(file);
                else
                    LoadExtractFile(file);
                return;
            }
            // Merge mode passes every dropped path on, and AddMergeFiles filters them by extension
            // and counts the skipped ones.
            AddMergeFiles(files);
        }

        void BtnClose(object s, RoutedEventArgs e) => Close();

        /// <summary>
        /// The null check lets the status be set safely from handlers that run while the window is
        /// still loading.
        /// </summary>
        void SetStatus(string text)
        {
            if (statusText != null)
                statusText.Text = text;
        }

        /// <summary>
        /// Toggles this window's stored theme, then reads it back so the brushes and the toggle
        /// button match the saved state.
        /// </summary>
        void BtnTheme(object s, RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Both branches set the same 18 resource keys, so switching themes in either direction
        /// replaces every brush the other theme set.
        /// </summary>
        void ApplyTheme(bool dark)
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
                SetBrush(Strings.en(), Strings.aaL());
                SetBrush(Strings.Yl(), Strings.aal());
                SetBrush(Strings.Ym(), Strings.aaM());
                SetBrush(Strings.YG(), Strings.dc());
                SetBrush(Strings.Yg(), Strings.db());
                SetBrush(Strings.YH(), Strings.dd());
                SetBrush(Strings.Yh(), Strings.db());
                SetBrush(Strings.YI(), Strings.aam());
                SetBrush(Strings.ei(), Strings.YJ());
                SetBrush(Strings.aaN(), Strings.db());
                return;
            }
            SetBrush(Strings.Yc(), Strings.Bj());
            SetBrush(Strings.eI(), Strings.BH());
            SetBrush(Strings.YD(), Strings.BH());
            SetBrush(Strings.Yd(), Strings.aan());
            SetBrush(Strings.dG(), Strings.BH());
            SetBrush(Strings.YE(), Strings.Yo());
            SetBrush(Strings.Ye(), Strings.YP());
            SetBrush(Strings.YF(), Strings.aaO());
            SetBrush(Strings.en(), Strings.aao());
            SetBrush(Strings.Yl(), Strings.aaP());
            SetBrush(Strings.Ym(), Strings.aap());
            SetBrush(Strings.YG(), Strings.aaQ());
            SetBrush(Strings.Yg(), Strings.aan());
            SetBrush(Strings.YH(), Strings.Yo());
            SetBrush(Strings.Yh(), Strings.aaq());
            SetBrush(Strings.YI(), Strings.aaR());
            SetBrush(Strings.ei(), Strings.BH());
            SetBrush(Strings.aaN(), Strings.Bj());
        }

        void SetBrush(string key, string color)
        {
            // The color string is parsed at run time, and an unparsable one throws. Replacing the
            // entry in the window's Resources updates elements that refer to the key as a
            // DynamicResource.
            Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }
    }
}

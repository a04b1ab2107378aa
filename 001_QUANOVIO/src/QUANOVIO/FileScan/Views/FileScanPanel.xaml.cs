/*
 * Builds a list of files, either found under a chosen folder by a recursive background scan or
 * picked in a file dialog, and lets the user check rows, copy paths, show them in Explorer and
 * process them. The `items` collection is bound to the grid, and each row's checkbox flag drives
 * the count shown in the status line. With `isVbs` true, checked scripts run one at a time through
 * an external process, with a delay between files and pause or stop through a progress window.
 * Otherwise, targets are opened through `RvtOpener`, either grouped by version or through a split
 * queue run that continues batch by batch. The last folder, the delay and the open choice are kept
 * as small text files under ApplicationData, separately for each mode. `isBusy` stops a scan, a
 * run, removal or clearing from starting while a scan or run is in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using App.Failures;
using CheckBoxSelection;
using QUANOVIO.FileScan.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.FileScan.Views
{
    public partial class FileScanPanel : UserControl
    {
        /// <summary>
        /// Sole source of the grid's rows. `OnItemsChanged` hooks every row added here to
        /// `OnItemPropertyChanged`, so a change to a row's checked flag updates the count.
        /// </summary>
        private readonly ObservableCollection<ScanFileItem> items = new ObservableCollection<ScanFileItem>();

        /// <summary>
        /// Fixed at construction. It picks the search pattern, the visible controls, the dialog
        /// filter and the settings file name, and decides whether backup files are filtered out.
        /// </summary>
        private readonly bool isVbs;
        /// <summary>
        /// Pattern handed to `SafeScan.FilesWithProgress` for each folder scan.
        /// </summary>
        private readonly string searchPattern;

        /// <summary>
        /// True while a scan or a script run is in progress. It is set and cleared only on the UI
        /// thread.
        /// </summary>
        private bool isBusy;
        /// <summary>
        /// Set by the Stop button, or when the progress window's `WaitWhilePaused` returns false.
        /// It is reset at the start of each run and read again before each file.
        /// </summary>
        private bool stopRequested;            // Dur — kalan tüm dosyaları atla
        /// <summary>
        /// True while a `FlushCount` call is waiting on the dispatcher. Many flag changes in a row
        /// therefore cost one count.
        /// </summary>
        private bool countQueued;
        /// <summary>
        /// Anchor for Shift ranges, updated by both checkbox handlers. If that row is later
        /// removed, `IndexOf` returns -1 and the range step is skipped.
        /// </summary>
        private ScanFileItem lastClicked;    // son tıklanan satır (Shift aralığı)

        public FileScanPanel(bool vbs)
        {
            // Must come first: the named controls used below exist only after
            // `InitializeComponent`.
            this.InitializeComponent();
            isVbs = vbs;
            searchPattern = vbs ? "*.vbs" : UiText.Current.Bx;

            this.filesGrid.ItemsSource = items;
            // The select and file name columns, the options panel and the open button appear only
            // in the non-vbs mode.
            this.selectColumn.Visibility = this.fileNameColumn.Visibility =
                (vbs ? Visibility.Collapsed : Visibility.Visible);
            this.optionsPanel.Visibility = this.openButton.Visibility =
                (vbs ? Visibility.Collapsed : Visibility.Visible);
            this.worksetButton.Content = WorksetSkip.ButtonText();

            // Son açma seçimini hatırla.
            try
            {
                // The value compared here is the one `OpenButton_Click` saves when the queue radio
                // is not checked. On a match, the skip radio starts checked. A missing or
                // unreadable file, or vbs mode, leaves the XAML default.
                var f = UiText.Current.iEl;
                if (!vbs && File.Exists(SettingPath(f))
                    && File.ReadAllText(SettingPath(f)).Trim() == UiText.Current.iEg)
                    this.skipRadio.IsChecked = true;
            }
            catch { }
            // The radio panel and the run and stop buttons are the reverse case: shown only in vbs
            // mode.
            this.radioPanel.Visibility = vbs ? Visibility.Visible : Visibility.Collapsed;
            this.runButton.Visibility = this.stopButton.Visibility = vbs ? Visibility.Visible : Visibility.Collapsed;
            this.openFirstButton.Visibility = this.copyButton.Visibility =
                (vbs ? Visibility.Collapsed : Visibility.Visible);

            // `LoadLastFolder` never throws; on any failure it yields the empty text value.
            this.pathTextBox.Text = LoadLastFolder();

            // Bekleme süresi, son değer hatırlanır.
            try { this.delayTextBox.Text = LoadDelay(); } catch { }

            try
            {
                // Adds a text filter over the grid that matches on `FileName`. If wrapping fails,
                // the grid still works without a filter.
                ItemsFilterHelper.WrapWithFilterBox(this.filesGrid, ItemsFilterHelper.FindEnclosingBorder(this.filesGrid),
                    o => (o as ScanFileItem)?.FileName ?? UiText.Current.Q);
            }
            catch { }

            // Hooked after `ItemsSource` is set and while the collection is still empty, so no row
            // is missed. Grouping and sorting wait for `Loaded`.
            items.CollectionChanged += this.OnItemsChanged;
            this.Loaded += this.OnLoaded;
        }

        // ---- yardımcılar ----

        private string SettingPath(string key)
        {
            // Path of one small settings file under the roaming ApplicationData folder. The name
            // joins a fixed prefix, a part that differs by mode, a separator, the key and a
            // suffix, so the two modes never share values.
            return Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.ApplicationData),
                UiText.Current.dT,
                UiText.Current.iEj + (isVbs ? UiText.Current.iEb : UiText.Current.iEh) + UiText.Current.X + key + UiText.Current.ar);
        }

        /// <summary>
        /// Returns the trimmed file content, or the empty text value when the file is absent or
        /// reading fails.
        /// </summary>
        private string LoadLastFolder()
        {
            try
            {
                var f = this.SettingPath(UiText.Current.iEk);
                return File.Exists(f) ? File.ReadAllText(f).Trim() : UiText.Current.Q;
            }
            catch { return UiText.Current.Q; }
        }

        /// <summary>
        /// Unlike `LoadLastFolder`, this does not catch. The constructor wraps the call, and a
        /// missing file yields the default delay text.
        /// </summary>
        private string LoadDelay()
        {
            var f = this.SettingPath(UiText.Current.bhM);
            return File.Exists(f) ? File.ReadAllText(f).Trim() : UiText.Current.iEm;
        }

        /// <summary>
        /// Creates the settings folder on first use. A null value is written as the empty text, and
        /// any I/O error is swallowed, so saving never interrupts the caller.
        /// </summary>
        private void SaveSetting(string key, string value)
        {
            try
            {
                var f = this.SettingPath(key);
                Directory.CreateDirectory(Path.GetDirectoryName(f)!);
                File.WriteAllText(f, value ?? UiText.Current.Q);
            }
            catch { }
        }

        /// <summary>
        /// All status text passes through here, and null becomes the empty text.
        /// </summary>
        private void SetMessage(string text)
        {
            this.messageText.Text = text ?? UiText.Current.Q;
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Besides that property filter, `countQueued` ensures that when "select all" flips 500
            // flags, only one `FlushCount` is posted.
            if (e.PropertyName != UiText.Current.akb || countQueued) return; // yalnız Seçili değişince say
            countQueued = true; // aynı anda birden çok değişiklik olsa bile tek sayım turu
            // Background priority lets the pending flag changes finish before the single count
            // runs.
            this.Dispatcher.BeginInvoke(new Action(FlushCount), DispatcherPriority.Background);
        }

        private void UpdateCount()
        {
            // Counts over all rows, not only the rows the filter shows. With a filter hiding 7 of
            // 10 rows, 3 of which are checked, the text still reports 3 of 10.
            int selected = items.Count(x => x.IsSelected);
            statusText.Text = Lang.T(UiText.Current.iEn + selected + UiText.Current.iV + items.Count + UiText.Current.iEo, UiText.Current.cfJ + selected + UiText.Current.iV + items.Count);
        }

        // ---- Göz At ----

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // The typed path is offered as the starting folder only when it exists; otherwise the
            // picker gets null.
            var folder = ExplorerFolderPicker.Pick(Lang.T(UiText.Current.BBi, UiText.Current.BBs),
                Directory.Exists(pathTextBox.Text.Trim()) ? pathTextBox.Text.Trim() : null);
            // A cancelled picker returns an empty value and leaves the box and the list unchanged.
            if (!string.IsNullOrEmpty(folder))
            {
                pathTextBox.Text = folder;
                this.ScanFolder(); // seçilince doğrudan ara
            }
        }

        private void PathTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter starts a scan, and marking the key as handled keeps it from reaching other
            // handlers.
            if (e.Key == Key.Enter) { this.ScanFolder(); e.Handled = true; }
        }

        private void StartButton_Click(object sender, RoutedEventArgs e) => this.ScanFolder();

        private async void ScanFolder()
        {
            // The async void method can be re-entered by repeated clicks or Enter presses; this
            // guard drops calls during a scan or run.
            if (isBusy) return;

            // Alt klasörler de taranır; tarama arka planda yürür.
            string root = (pathTextBox.Text ?? UiText.Current.Q).Trim().Trim('"');
            // Quotes and spaces are trimmed first, so a pasted `"C:\Data"` becomes C:\Data before
            // the existence check.
            if (!Directory.Exists(root))
            {
                this.SetMessage(Lang.T(UiText.Current.BIS, UiText.Current.BIq));
                return;
            }

            // Saved before scanning, so the folder is remembered even if the scan then fails.
            this.SaveSetting(UiText.Current.iEk, root);

            isBusy = true;
            startButton.IsEnabled = false;
            this.SetMessage(Lang.T(UiText.Current.iEp, UiText.Current.cDc));

            // Önceki seçimleri koruyabilmek için taramadan ÖNCE anlık görüntü.
            var onceki = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // Snapshot keyed by path, case-insensitive, taken from every row, not only rows under
            // this folder.
            foreach (var o in items) onceki[o.FilePath] = o.IsSelected;

            List<ScanFileItem> liste;
            try
            {
                // File enumeration and `CreateItem` run on the thread pool; `items` is not touched
                // there. The result is sorted by SubFolder, then FileName, ignoring case.
                liste = await Task.Run(() =>
                {
                    var l = new List<ScanFileItem>();
                    foreach (var f in SafeScan.FilesWithProgress(root, searchPattern))
                        if (isVbs || !SafeScan.IsRevitBackup(f)) l.Add(CreateItem(f));
                    return l.OrderBy(x => x.SubFolder, StringComparer.CurrentCultureIgnoreCase)
                            .ThenBy(x => x.FileName, StringComparer.CurrentCultureIgnoreCase).ToList();
                });
            }
            catch (Exception ex)
            {
                // On failure, the busy state and start button are restored, and the existing rows
                // stay as they were.
                this.SetMessage(ex.Message);
                isBusy = false;
                startButton.IsEnabled = true;
                return;
            }

            // Bu klasörün altındaki eski sonuçlar yenileriyle değiştirilir;
            // başka klasörlerden gelen satırlar yerinde kalır.
            string kok = root.TrimEnd('\\', '/') + UiText.Current.Gl;
            // Number of rows previously listed under this folder. The prefix is the root with
            // trailing slashes trimmed plus a separator text, so a sibling folder whose name
            // merely starts the same way is not matched.
            int esk = items.Count(x => x.FilePath.StartsWith(kok, StringComparison.OrdinalIgnoreCase));
            // `ToList` copies the matches first, because removing while enumerating `items` would
            // throw.
            foreach (var eski in items.Where(o => o.FilePath.StartsWith(kok, StringComparison.OrdinalIgnoreCase)).ToList())
                items.Remove(eski);
            // Paths of the rows kept from other places. A scanned file that is already among them
            // is skipped, so no path appears twice.
            var tut = new HashSet<string>(items.Select(o => o.FilePath), StringComparer.OrdinalIgnoreCase);
            int yeniSayi = 0;
            foreach (var f in liste)
            {
                if (tut.Contains(f.FilePath)) continue;
                // Önceden listede olan dosya seçim durumunu korur.
                if (onceki.TryGetValue(f.FilePath, out var secili)) f.IsSelected = secili;
                else yeniSayi++;
                // Each add raises `CollectionChanged`, which hooks the row's `PropertyChanged` and
                // refreshes the count.
                items.Add(f);
            }

            isBusy = false;
            startButton.IsEnabled = true;

            // Rows that were under the folder before but were not found again. For example, `esk`
            // = 10, 12 found and 4 new gives 12-4 = 8 re-found, and 10-8 = 2 gone. `Math.Max`
            // keeps the result from going negative.
            int kalan = Math.Max(0, esk - (liste.Count - yeniSayi));
            // The message always states the found count, then appends the new and gone parts only
            // when they are above zero.
            this.SetMessage(Lang.T(UiText.Current.akg + liste.Count + UiText.Current.iV, UiText.Current.akg + liste.Count + UiText.Current.ais)
                 + (yeniSayi > 0 ? Lang.T(UiText.Current.cdX + yeniSayi + UiText.Current.aix, UiText.Current.cdX + yeniSayi + UiText.Current.aiu) : UiText.Current.Q)
                 + (kalan > 0 ? Lang.T(UiText.Current.BNI + kalan + UiText.Current.awB, UiText.Current.cdD + kalan + UiText.Current.cdh) : UiText.Current.Q));
        }

        private static ScanFileItem CreateItem(string path)
        {
            // Size starts as a placeholder text and is replaced only when `FileInfo` reports an
            // existing file. This runs on the scan's background thread.
            var item = new ScanFileItem { FilePath = path, SubFolder = Path.GetDirectoryName(path) ?? UiText.Current.Q, FileSizeText = UiText.Current.ui };
            try
            {
                var f = new FileInfo(path);
                if (f.Exists) item.FileSizeText = ScanFileItem.SizeText(f.Length);
            }
            catch { }
            // Only paths with this ending are read by `RvtInfo.Read`. A read failure leaves
            // `Version` and `Kind` at their defaults, which `OpenButton_Click` then handles
            // through the version fallback.
            if (path.EndsWith(UiText.Current.iO, System.StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var info = RvtInfo.Read(path);
                    item.Version = info.Version ?? UiText.Current.Q;
                    item.Kind = info.Kind;
                }
                catch { }
            }
            return item;
        }

        // ---- Liste ----

        private void AddFilesButton_Click(object sender, RoutedEventArgs e)
        {
            // Multi-select dialog with a filter that differs by mode.
            var d = new OpenFileDialog { Multiselect = true, Filter = isVbs ? UiText.Current.BUP : Lang.T(UiText.Current.iEq, UiText.Current.iEr) };
            // The typed folder becomes the starting directory only if it exists; a bad path just
            // leaves the dialog's own default.
            try { if (Directory.Exists(pathTextBox.Text.Trim())) d.InitialDirectory = pathTextBox.Text.Trim(); }
            catch { }
            if (d.ShowDialog(Window.GetWindow(this)) != true) return;

            // `HashSet.Add` returns false for a path already listed (ignoring case), so picking a
            // listed file again adds nothing. New rows are appended in dialog order, and the
            // view's sort places them.
            var mevcut = new HashSet<string>(items.Select(x => x.FilePath), StringComparer.OrdinalIgnoreCase);
            int eklenen = 0;
            foreach (var f in d.FileNames)
            {
                if (!mevcut.Add(f)) continue; // aynı dosya iki kez eklenmez
                items.Add(CreateItem(f));
                eklenen++;
            }
            this.SetMessage(Lang.T(eklenen + UiText.Current.iEs + items.Count + UiText.Current.Tb, eklenen + UiText.Current.cBn + items.Count + UiText.Current.cdj));
        }

        /// <summary>
        /// Acts on checked rows, not highlighted ones.
        /// </summary>
        private void RemoveSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            if (isBusy) return;
            var secili = items.Where(x => x.IsSelected).ToList();
            if (secili.Count == 0)
            {
                this.SetMessage(Lang.T(UiText.Current.iDR, UiText.Current.bhq));
                return;
            }
            // Asks first only when every row is checked and there are at least two. A single
            // checked row in a one-row list is removed without asking.
            if (secili.Count == items.Count && items.Count > 1)
            {
                var onay = Msg.Show(Window.GetWindow(this),
                    Lang.T(UiText.Current.bdn + secili.Count + UiText.Current.ant,
                           UiText.Current.bdk + secili.Count + UiText.Current.cdS),
                    Lang.T(UiText.Current.bGZ, UiText.Current.apK),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (onay != MessageBoxResult.Yes) return;
            }
            // `secili` is a copied list, so removing from `items` while looping is safe for the
            // enumeration.
            foreach (var o in secili) items.Remove(o);
        }

        /// <summary>
        /// Clearing raises a Reset notification, and `OnItemsChanged` then shows a count of 0.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (isBusy) return;
            items.Clear();
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Only rows that pass the filter are changed. `UpdateCount` runs right away, and the
            // queued flush repeats it later.
            foreach (var o in this.VisibleItems()) o.IsSelected = true;
            this.UpdateCount();
        }

        private void SelectNoneButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var o in this.VisibleItems()) o.IsSelected = false;
            this.UpdateCount();
        }

        private List<ScanFileItem> VisibleItems()
        {
            // Reads the grid's view rather than `items`, so the current filter and sort order
            // apply. `OfType` drops anything that is not a row item.
            return this.filesGrid.Items.OfType<ScanFileItem>().ToList();
        }

        /// <summary>
        /// Highlighted grid rows take precedence. Only when none are highlighted do the visible
        /// checked rows become the targets.
        /// </summary>
        private List<ScanFileItem> TargetItems()
        {
            // Seçili satırlar (çoklu seçim). Hiç seçili satır yoksa işaretli olanlar.
            var s = this.filesGrid.SelectedItems.OfType<ScanFileItem>().ToList();
            return s.Count > 0 ? s : this.VisibleItems().Where(x => x.IsSelected).ToList();
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var liste = this.TargetItems();
            if (liste.Count == 0)
            {
                this.SetMessage(Lang.T(UiText.Current.cjQ, UiText.Current.bhS));
                return;
            }
            // At most the first ten targets get a `ShowInExplorer` call, which limits one click to
            // ten process starts.
            foreach (var o in liste.Take(10)) this.ShowInExplorer(o.FilePath);
        }

        private void FilesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Başlık/boş alana çift tıklama ve checkbox'a tıklama yok sayılır.
            if (FindParent<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is not ScanFileItem o) return;
            // A double click on the checkbox itself toggles the flag and does not open anything.
            if (FindParent<CheckBox>(e.OriginalSource as DependencyObject) != null) return;
            this.ShowInExplorer(o.FilePath);
        }

        private void ShowInExplorer(string path)
        {
            try
            {
                // Starts the shell command with the path placed between two fixed texts. Start
                // failures appear in the status line instead of being thrown.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UiText.Current.VF, UiText.Current.VX + path + UiText.Current.ag)
                { UseShellExecute = true });
            }
            catch (System.Exception ex) { this.SetMessage(ex.Message); }
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            var liste = this.TargetItems();
            if (liste.Count == 0)
            {
                this.SetMessage(Lang.T(UiText.Current.cjR, UiText.Current.bhT));
                return;
            }
            try
            {
                // One path per line, in target order. Clipboard failures, for instance when
                // another process holds it, show the exception message.
                Clipboard.SetText(string.Join(System.Environment.NewLine, liste.Select(x => x.FilePath)));
                this.SetMessage(Lang.T(UiText.Current.iDS + liste.Count + UiText.Current.WX, UiText.Current.iDS + liste.Count + UiText.Current.iEt));
            }
            catch (System.Exception ex) { this.SetMessage(ex.Message); }
        }

        // ---- İşlem ----

        private void WorksetButton_Click(object sender, RoutedEventArgs e)
        {
            // Standalone files are left out. When no target remains, every visible row's path is
            // passed to `WorksetSkip.Pick`.
            var liste = this.TargetItems().Where(x => x.Kind != RvtInfo.Kind.Standalone).Select(x => x.FilePath).ToList();
            if (liste.Count == 0) liste = this.VisibleItems().Select(x => x.FilePath).ToList();
            // The button caption is refreshed only when `Pick` reports a change.
            if (WorksetSkip.Pick(Window.GetWindow(this), liste, UiText.Current.byi))
                this.worksetButton.Content = WorksetSkip.ButtonText();
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            var liste = this.TargetItems();
            if (liste.Count == 0)
            {
                this.SetMessage(Lang.T(UiText.Current.cjQ, UiText.Current.iEu));
                return;
            }
            // Çok sayıda dosya açmadan önce onay.
            if (liste.Count > 5)
            {
                var onay = Msg.Show(Window.GetWindow(this),
                    Lang.T(UiText.Current.cjU + liste.Count + UiText.Current.iEv, UiText.Current.cjV + liste.Count + UiText.Current.BFA),
                    UiText.Current.byi, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (onay != MessageBoxResult.Yes) return;
            }
            // This choice is saved as one of two texts, and the constructor reads it back to
            // preset the radios next time.
            bool sync = useQueueRadio.IsChecked == true;
            this.SaveSetting(UiText.Current.iEl, sync ? UiText.Current.bhW : UiText.Current.iEg);

            string sahipVersiyon = null;
            // Version of the running host application. It stays null if it is not available.
            try { sahipVersiyon = App.UIApp?.Application?.VersionNumber; } catch { }

            var queue = RvtOpener.Queue;
            // Rows to be opened through the queue in the running host.
            var kurulu = new List<ScanFileItem>();            // çalışan sürüme doğrudan
            // Rows for a separate launch, keyed by version text with ordinal comparison, so one
            // `RvtOpener.Launch` call covers all files of one version.
            var dosGrup = new Dictionary<string, List<ScanFileItem>>(StringComparer.Ordinal);
            foreach (var o in liste)
            {
                o.StatusMessage = UiText.Current.Q;
                // Central files are never opened here; they are marked Skipped with
                // `RvtOpener.CentralNote`.
                if (o.Kind == RvtInfo.Kind.Central)
                {
                    o.Status = ScanStatus.Skipped;
                    o.StatusMessage = RvtOpener.CentralNote;
                    continue;
                }
                // A row whose version could not be read is treated as the host's version.
                string ver = !string.IsNullOrEmpty(o.Version) ? o.Version : sahipVersiyon;
                // The queue path requires all three conditions. With sync off, a row matching the
                // host version still goes into `dosGrup` under that version.
                if (sync && queue != null && ver == sahipVersiyon)
                { kurulu.Add(o); continue; }
                // No version from the file or from the host means the row cannot be routed, so it
                // is marked as an error.
                if (string.IsNullOrEmpty(ver))
                {
                    o.Status = ScanStatus.Error;
                    o.StatusMessage = Lang.T(UiText.Current.cju, UiText.Current.iEw);
                    continue;
                }
                if (!dosGrup.TryGetValue(ver, out var g)) dosGrup[ver] = g = new List<ScanFileItem>();
                g.Add(o);
            }

            var sonuc = new List<string>();
            foreach (var gr in dosGrup)
            {
                // A null return means success. Otherwise the returned text is the error shown on
                // every row of that group, and `notu` carries an optional extra note for the
                // summary.
                string orphan = RvtOpener.Launch(gr.Key, gr.Value.Select(x => x.FilePath).ToList(), out string notu);
                foreach (var o in gr.Value)
                {
                    o.Status = orphan == null ? ScanStatus.Done : ScanStatus.Error;
                    o.StatusMessage = orphan ?? Lang.T(UiText.Current.cjv + gr.Key + UiText.Current.ty, UiText.Current.cjw + gr.Key);
                }
                if (notu != null) sonuc.Add(notu);
            }

            // Counts Skipped rows across all targets, including the central files just marked.
            int atlanan = liste.Count(x => x.Status == ScanStatus.Skipped);
            string dosMesaj = dosGrup.Count > 0 ? Lang.T(UiText.Current.cjx + string.Join(UiText.Current.Bz, dosGrup.Keys) + UiText.Current.iEx, UiText.Current.cjy + string.Join(UiText.Current.Bz, dosGrup.Keys) + UiText.Current.iEy) : UiText.Current.Q;

            string splitNot = atlanan > 0
                ? Lang.T(UiText.Current.bIa + atlanan + UiText.Current.iEz, atlanan + UiText.Current.biH)
                : UiText.Current.Q;
            string sonucMesaji = dosMesaj + splitNot + string.Join(UiText.Current.gI, sonuc);
            // The summary is shown before the queue run starts. `OpenWithQueue` prefixes its own
            // progress text with it.
            this.SetMessage(sonucMesaji);
            if (kurulu.Count == 0) return;
            this.OpenWithQueue(kurulu, sonucMesaji);
        }

        private void OpenWithQueue(List<ScanFileItem> list, string basePrefix)
        {
            // `SplitRun.Begin` returns a plan, which may be null, the set of paths still to run,
            // and a cancel flag.
            var plan = SplitRun.Begin(UiText.Current.cMt, Lang.T(UiText.Current.cjz, UiText.Current.cML), UiText.Current.cMF,
                UiText.Current.cMt, UiText.Current.byi, list.Select(x => new KeyValuePair<string, string>(x.FilePath, x.FileName)).ToList(), out var kalanlar, out bool iptal);
            if (iptal)
            {
                // On cancel, rows left in Running go back to None; rows already Done or Error keep
                // their state.
                foreach (var o in list)
                    if (o.Status == ScanStatus.Running) o.Status = ScanStatus.None;
                this.SetMessage(basePrefix + Lang.T(UiText.Current.hQ, UiText.Current.hY));
                return;
            }
            // A null `kalanlar` means run everything. For example, 8 rows with 3 paths in
            // `kalanlar` runs only those 3.
            var run = kalanlar == null ? list : list.Where(x => kalanlar.Contains(x.FilePath)).ToList();
            RunChain(run, basePrefix, () =>
            {
                // Without a plan there is no progress to record and no next batch.
                if (plan == null) return;
                foreach (var o in run)
                    if (o.Status == ScanStatus.Done) plan.MarkDone(o.FilePath);
                plan.Save();
                // The next batch starts only when `AfterBatch` answers `Continue`.
                if (SplitRun.AfterBatch(plan, false) != SplitNext.Continue) return;
                var kalan = SplitRun.RemainingSet(plan);
                var rest = list.Where(x => kalan != null && kalan.Contains(x.FilePath)).ToList();
                if (rest.Count == 0) return;
                SplitRun.EndActive();               // yeniden başlatıyoruz — sahipliği bırak
                ContinueSplit(list, rest, plan, basePrefix);   // kalanlar
            });
        }

        /// <summary>
        /// Runs one batch, records it in the plan and, if `AfterBatch` says continue, calls itself
        /// from the completion callback with the next remainder. The next batch therefore never
        /// starts before the previous one finishes. `EndActive` is called only at the first
        /// hand-over, in `OpenWithQueue`.
        /// </summary>
        private void ContinueSplit(List<ScanFileItem> list, List<ScanFileItem> batch, SplitPlan plan, string basePrefix)
        {
            RunChain(batch, basePrefix, () =>
            {
                foreach (var o in batch)
                    if (o.Status == ScanStatus.Done) plan.MarkDone(o.FilePath);
                plan.Save();
                if (SplitRun.AfterBatch(plan, false) != SplitNext.Continue) return;
                var kalan = SplitRun.RemainingSet(plan);
                // The remainder is taken from the full list, so a file not yet marked done in the
                // plan is offered again.
                var rest = list.Where(x => kalan != null && kalan.Contains(x.FilePath)).ToList();
                if (rest.Count > 0) ContinueSplit(list, rest, plan, basePrefix);
            });
        }

        private void RunChain(List<ScanFileItem> run, string basePrefix, Action then)
        {
            // All rows show Running at once; the per-file callback then moves each one to Done or
            // Error.
            foreach (var o in run) o.Status = ScanStatus.Running;
            this.SetMessage(basePrefix + Lang.T(UiText.Current.bIF + run.Count + UiText.Current.bIf, UiText.Current.bIG + run.Count + UiText.Current.bIg));

            var yollar = run.Select(x => x.FilePath).ToList();
            int islenen = 0;
            int biten = 0;
            // Both callbacks post their work to the Dispatcher, so row state and status text
            // change only on the UI thread, whatever thread `OpenChain` reports from.
            RvtOpener.OpenChain(yollar, (yol, hata) =>
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Rows are matched by path, ignoring case. `islenen` counts every report, even
                    // one that matches no row.
                    var o = run.FirstOrDefault(x =>
                        string.Equals(x.FilePath, yol, StringComparison.OrdinalIgnoreCase));
                    islenen++;
                    if (o == null) return;
                    if (hata == null) { o.Status = ScanStatus.Done; biten++; }
                    else { o.Status = ScanStatus.Error; o.StatusMessage = hata; }
                    SetMessage(basePrefix + Lang.T(UiText.Current.cGw + islenen + UiText.Current.aGN + run.Count, UiText.Current.cGX + islenen + UiText.Current.aGN + run.Count));
                }));
            }, () => Dispatcher.BeginInvoke((Action)(() =>
            {
                // Posted at Background priority, below the per-file posts, so pending per-file
                // updates are applied before this final text. With 5 rows and 3 done, the text
                // adds a part for the 2 not done.
                SetMessage(basePrefix
                    + Lang.T(UiText.Current.bIF + biten + UiText.Current.cGs, UiText.Current.cGT + biten + UiText.Current.cGu)
                    + (biten >= run.Count
                        ? UiText.Current.Q
                        : Lang.T(UiText.Current.cGV + (run.Count - biten) + UiText.Current.cGv, UiText.Current.gI + (run.Count - biten) + UiText.Current.cGW)));
                // An exception from the continuation is swallowed, so it cannot escape into the
                // dispatcher.
                try { then?.Invoke(); } catch { }
            }), DispatcherPriority.Background));
        }

        // ---- Çalıştır / Dur ----

        private async void RunButton_Click(object sender, RoutedEventArgs e)
        {
            // The run is async void. This guard keeps a second click, or a scan in progress, from
            // starting an overlapping run.
            if (isBusy) return;
            // Checked rows in folder, then name order, compared by current culture; only these
            // rows are run.
            var liste = items.Where(x => x.IsSelected)
                .OrderBy(x => x.SubFolder ?? UiText.Current.Q, StringComparer.CurrentCulture)
                .ThenBy(x => x.FileName ?? UiText.Current.Q, StringComparer.CurrentCulture)
                .ToList();
            if (liste.Count == 0)
            {
                this.SetMessage(Lang.T(UiText.Current.cGx, UiText.Current.cGY));
                return;
            }

            int delay;
            // Text that is not a number, or is negative, falls back to 3 seconds. For example,
            // "abc" gives 3, and "0" means no wait. The parsed value is saved back, so " 5 " is
            // stored as "5".
            if (!int.TryParse((delayTextBox.Text ?? UiText.Current.Q).Trim(), out delay) || delay < 0) delay = 3;
            this.SaveSetting(UiText.Current.bhM, delay.ToString());

            isBusy = true;
            stopRequested = false;
            runButton.IsEnabled = false;
            stopButton.IsEnabled = true;
            // The scan button is disabled too, so the list cannot be rebuilt during the run.
            startButton.IsEnabled = false;
            foreach (var o in liste)
            {
                o.Status = ScanStatus.Waiting;
                o.StatusMessage = UiText.Current.Q;
            }

            int biten = 0;
            int hatali = 0;
            // Executable path under the Windows system directory.
            string exe = Path.Combine(System.Environment.SystemDirectory, UiText.Current.cGy);
            ProgressWindow progress = null;
            try
            {
                // If the progress window cannot be created, `progress` stays null. The loop then
                // runs without pause support or per-file display.
                progress = ProgressWindow.Create(Lang.T(UiText.Current.cGZ, UiText.Current.cGz), true, null, false);
                progress.ShowFiles(liste.Select(x => new KeyValuePair<string, string>(x.FilePath, x.FileName)).ToList(), null);
            }
            catch { }

            try
            {
                for (int idx = 0; idx < liste.Count; idx++)
                {
                    var item = liste[idx];
                    // `WaitWhilePaused` blocks while paused and returns false when the window asks
                    // to stop, which turns into a normal stop.
                    if (!stopRequested && progress != null && !progress.WaitWhilePaused()) stopRequested = true;
                    if (stopRequested)
                    {
                        // After a stop, each remaining row is marked Skipped (file state 0)
                        // instead of being run.
                        item.Status = ScanStatus.Skipped;
                        try { progress?.SetFileState(item.FilePath, 0, Lang.T(UiText.Current.cgA, UiText.Current.cga)); } catch { }
                        continue;
                    }

                    item.Status = ScanStatus.Running;
                    try
                    {
                        // File state codes used here: 1 running, 2 done, 3 failed, 0 skipped.
                        progress?.SetFileState(item.FilePath, 1, null);
                        progress?.ReportProgress(item.FileName, idx, liste.Count,
                            Lang.T(UiText.Current.aAf + (idx + 1) + UiText.Current.aGN + liste.Count, UiText.Current.aGp + (idx + 1) + UiText.Current.aGN + liste.Count));
                    }
                    catch { }
                    this.SetMessage(Lang.T(
                        UiText.Current.cgB + (idx + 1) + UiText.Current.aGN + liste.Count + UiText.Current.Cu + item.FileName,
                        UiText.Current.cgb + (idx + 1) + UiText.Current.aGN + liste.Count + UiText.Current.Cu + item.FileName));

                    // The process runs on the thread pool, and the await resumes on the UI thread,
                    // so row updates below are on the UI thread.
                    string hata = await Task.Run(() => RunScript(exe, item.FilePath));
                    if (hata == null)
                    {
                        item.Status = ScanStatus.Done;
                        biten++;
                        // Successful rows are unchecked, so pressing Run again picks up only files
                        // that failed or were skipped.
                        item.IsSelected = false;
                    }
                    else
                    {
                        item.Status = ScanStatus.Error;
                        item.StatusMessage = hata;
                        hatali++;
                    }
                    try { progress?.SetFileState(item.FilePath, hata == null ? 2 : 3, hata); } catch { }

                    // Waits only between files, never after the last one or once stopped. For
                    // example, three files with a delay of 3 wait twice, 6 seconds in all.
                    if (idx < liste.Count - 1 && delay > 0 && !stopRequested)
                        await Task.Delay(delay * 1000);
                }
            }
            finally
            {
                // The window is disposed even if the loop throws; a dispose error is ignored.
                try { progress?.Dispose(); } catch { }
            }

            isBusy = false;
            runButton.IsEnabled = true;
            stopButton.IsEnabled = false;
            startButton.IsEnabled = true;
            // Recounts because successful rows were unchecked during the run.
            this.UpdateCount();

            // The heading depends on whether the run was stopped. The status line adds a hint only
            // when there were failures.
            string baslik = stopRequested ? Lang.T(UiText.Current.cgD, UiText.Current.aJa) : Lang.T(UiText.Current.cgC, UiText.Current.cgc);
            string bitenMetni = Lang.T(UiText.Current.bky + biten + UiText.Current.Tb, biten + UiText.Current.bPo);
            string hataMetni = hatali > 0
                ? Lang.T(UiText.Current.cgd + hatali + UiText.Current.Tb, UiText.Current.om + hatali + UiText.Current.cgE)
                : UiText.Current.Q;
            string ozet = baslik + bitenMetni + hataMetni;
            this.SetMessage(ozet + (hatali > 0 ? Lang.T(UiText.Current.cge, UiText.Current.cgF) : UiText.Current.Q));

            // The dialog text lists at most 20 failed files by name and error. A fixed extra line
            // is added when there are more.
            var hatalar = liste.Where(x => x.Status == ScanStatus.Error).ToList();
            string detay = ozet + (hatalar.Count > 0
                ? Lang.T(UiText.Current.cgf, UiText.Current.cgG)
                  + string.Join(UiText.Current.aC, hatalar.Take(20).Select(x => UiText.Current.aG + x.FileName + UiText.Current.Cu + x.StatusMessage))
                  + (hatalar.Count > 20 ? UiText.Current.BNF : UiText.Current.Q)
                  + Lang.T(UiText.Current.cgg, UiText.Current.cgH)
                : UiText.Current.Q);
            // A failure to show the dialog is swallowed; the status line already holds the
            // summary.
            try
            {
                Msg.Show(Window.GetWindow(this), detay, UiText.Current.byi, MessageBoxButton.OK,
                    hatali > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch { }
        }

        /// <summary>
        /// Returns null on success, or error text otherwise. Every failure, including an exception,
        /// comes back as text, so the caller never needs a catch.
        /// </summary>
        private static string RunScript(string exe, string file)
        {
            try
            {
                // A file deleted since the scan fails here without starting a process.
                if (!File.Exists(file))
                    return Lang.T(UiText.Current.aNz, UiText.Current.bHY);

                // The script path is wrapped in fixed texts as the argument. The working directory
                // is the script's folder, no window is shown, and both output streams are
                // captured.
                using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, UiText.Current.bIH + file + UiText.Current.ag)
                {
                    WorkingDirectory = Path.GetDirectoryName(file) ?? UiText.Current.Q,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                }))
                {
                    if (process == null)
                        return Lang.T(UiText.Current.bIh, UiText.Current.bII);

                    // Both streams are read asynchronously before `WaitForExit`. Otherwise a child
                    // that fills one pipe would block, and the wait would never return.
                    var hataAkisi = process.StandardError.ReadToEndAsync();
                    var ciktiAkisi = process.StandardOutput.ReadToEndAsync();
                    process.WaitForExit();

                    string hata = UiText.Current.Q;
                    try { hata = (hataAkisi.Result ?? UiText.Current.Q).Trim(); } catch { }
                    // Standard output is only drained, for up to a second, and then discarded.
                    try { ciktiAkisi.Wait(1000); } catch { }

                    // Any error text wins over the exit code. Only its last non-empty line is
                    // kept.
                    if (hata.Length > 0)
                    {
                        // Son satır; başındaki dosya yolu atılır.
                        string son = hata.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? hata;
                        int idx = son.IndexOf(UiText.Current.bIi, StringComparison.Ordinal);
                        // If that line starts with the script path and the marker is found at
                        // index 40, the text from index 42 onward is returned. Otherwise the whole
                        // line is returned.
                        return idx > 0 && son.StartsWith(file, StringComparison.OrdinalIgnoreCase) ? son.Substring(idx + 2) : son;
                    }

                    // With no error text, a non-zero exit code becomes a message that includes the
                    // code, and zero means success.
                    return process.ExitCode != 0
                        ? Lang.T(UiText.Current.bIJ + process.ExitCode, UiText.Current.bIj + process.ExitCode)
                        : null;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        // Başlayan dosya biter, kalanlar "Atlandı" olur.
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // A script already running is not interrupted, and a delay already in progress runs
            // out. The loop checks the flag before the next file.
            stopRequested = true;
            stopButton.IsEnabled = false;
            this.SetMessage(Lang.T(UiText.Current.XR, UiText.Current.XV));
        }

        // Satır işareti / Shift aralığı / çoklu seçimin tamamı.
        // PreviewMouseLeftButtonDown ile (olay checkbox'ı değiştirmeden yakalanır).
        private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handles the press before the checkbox toggles. `Handled` below stops the checkbox
            // from flipping itself, so the flag set here is final.
            if ((sender as FrameworkElement)?.DataContext is not ScanFileItem o) return;

            // The new value is the opposite of the clicked row's current flag, and every branch
            // applies that same value.
            bool secim = !o.IsSelected;
            bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            var tum = VisibleItems();
            var eskiSel = filesGrid.SelectedItems.OfType<ScanFileItem>().ToList();

            if (shift && lastClicked != null && lastClicked != o)
            {
                // Indices come from the view order. For example, an anchor at 7 and a click at 2
                // are swapped, and rows 2 through 7 all get the new value.
                int from = tum.IndexOf(lastClicked), to = tum.IndexOf(o);
                if (from >= 0 && to >= 0)
                {
                    if (from > to) { int t = from; from = to; to = t; }
                    for (int k = from; k <= to; k++) tum[k].IsSelected = secim;
                }
            }
            else if (eskiSel.Count > 1 && eskiSel.Contains(o) && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                // Seçili satırlardan birine tıklandı: tüm seçime uygulanır.
                foreach (var s in eskiSel) s.IsSelected = secim;
            }
            else
            {
                // Yalnız Seçili bayrağı ayarlanır; satır yerinde kalır.
                o.IsSelected = secim;
            }

            lastClicked = o;
            e.Handled = true;
            // The count is refreshed immediately, and the flag changes still queue one more flush.
            UpdateCount();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Mouse presses are handled in the preview handler above, so this sees toggles that
            // bypass it. It keeps the Shift anchor current for them.
            if ((sender as FrameworkElement)?.DataContext is ScanFileItem o) lastClicked = o;
            UpdateCount();
        }

        // Görsel ağaçta verilen türdeki ilk üst nesne.
        private static T FindParent<T>(DependencyObject node) where T : DependencyObject
        {
            // Walks visual parents for `Visual` nodes and logical parents otherwise, for example
            // from a text element inside a cell. It returns null when the top is reached without a
            // match.
            while (node != null && node is not T) node = node is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : System.Windows.LogicalTreeHelper.GetParent(node);
            return node as T;
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Unhooks removed rows and hooks added ones, so only listed rows can trigger a count.
            if (e.OldItems != null)
                foreach (ScanFileItem o in e.OldItems)
                    o.PropertyChanged -= this.OnItemPropertyChanged;
            if (e.NewItems != null)
                foreach (ScanFileItem o in e.NewItems)
                    o.PropertyChanged += this.OnItemPropertyChanged;
            // A Reset carries no item lists. Every current row is unhooked and hooked again, and
            // the unhook first prevents a double subscription.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (var o in items)
                {
                    o.PropertyChanged -= this.OnItemPropertyChanged;
                    o.PropertyChanged += this.OnItemPropertyChanged;
                }
            }
            this.UpdateCount();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var view = filesGrid.Items;
            // Groups and sorts only when the view has none yet, so a repeated `Loaded` event adds
            // no duplicate group or sort entries.
            if (view != null && view.CanGroup && view.GroupDescriptions.Count == 0)
                view.GroupDescriptions.Add(new PropertyGroupDescription(UiText.Current.aOy));
            if (view != null && view.CanSort && view.SortDescriptions.Count == 0)
            {
                // Sorted by the group property first, then by the second property, matching the
                // order the scan produces.
                view.SortDescriptions.Add(new SortDescription(UiText.Current.aOy, ListSortDirection.Ascending));
                view.SortDescriptions.Add(new SortDescription(UiText.Current.bIl, ListSortDirection.Ascending));
            }
            this.UpdateCount();
        }

        private void FlushCount()
        {
            // The flag is cleared before counting, so a change arriving during the count can queue
            // a new flush.
            countQueued = false;
            this.UpdateCount();
        }
    }
}

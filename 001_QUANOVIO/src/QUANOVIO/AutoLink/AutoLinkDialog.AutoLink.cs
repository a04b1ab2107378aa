/*
 * Collects the user's choices for four jobs against the active Revit document: linking RVT files,
 * relinking existing RVT links, placing CAD files into views, and relinking CAD links. It also
 * builds a cleanup plan from a link tree that loads on demand. Each job scans a picked folder
 * through FilesWithProgress and fills an ObservableCollection that is bound to a list or grid.
 * Selection handlers keep the summary text and button states in step. On confirm, the chosen items
 * and options are copied into the public result properties and the dialog closes with DialogResult
 * true, so the caller reads those properties after ShowDialog. This code only reads the document;
 * the paths of the model that is currently open are left out of RVT scans.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using App.Failures;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FindView;
using QUANOVIO.Shared;
using QUANOVIO.Beam;
using static QUANOVIO.Shared.SafeScan;
using Strings = Resources.Strings;

namespace QUANOVIO.AutoLink
{
    public partial class AutoLinkDialog : Window
    {
        /// <summary>
        /// Filled only by OnRvtImport with the full paths of the selected list items, in the list's
        /// selection order.
        /// </summary>
        public List<string> SelectedFiles { get; private set; } = new List<string>();
        /// <summary>
        /// Starts as Origin and is overwritten from RvtPlacementCombo when RVT linking is
        /// confirmed.
        /// </summary>
        public ImportPlacement RvtPlacement { get; private set; } = ImportPlacement.Origin;

        /// <summary>
        /// Stays empty unless OnRelinkApply runs, and then holds one entry for each enabled row
        /// that has a chosen candidate.
        /// </summary>
        public List<RelinkResult> RelinkResults { get; private set; } = new List<RelinkResult>();

        /// <summary>
        /// One entry per enabled view row that has at least one assigned file, built in
        /// OnDwgApplyRevit.
        /// </summary>
        public List<DwgLinkResult> DwgLinkResults { get; private set; } = new List<DwgLinkResult>();

        /// <summary>
        /// Built in OnDwgRelinkApply, carrying each row's IsLink and OwnerViewId so the caller can
        /// tell where the link came from.
        /// </summary>
        public List<DwgRelinkResult> DwgRelinkResults { get; private set; } = new List<DwgRelinkResult>();

        /// <summary>
        /// The DWG options below keep these defaults unless OnDwgApplyRevit runs, which overwrites
        /// every one of them from the option controls.
        /// </summary>
        public ImportColorMode DwgColorMode { get; private set; } = ImportColorMode.Inverted;
        public bool DwgVisibleLayersOnly { get; private set; } = false;
        public ImportUnit DwgUnit { get; private set; } = ImportUnit.Default;
        public ImportPlacement DwgPlacement { get; private set; } = ImportPlacement.Origin;
        public bool DwgSpreadInView { get; private set; } = true;
        public bool DwgIsLink { get; private set; } = true;

        /// <summary>
        /// Stays null unless OnCleanupApply accepts a plan, so a null value after the dialog closes
        /// means no cleanup was requested.
        /// </summary>
        public LinkCleanupPlan CleanupPlan { get; private set; }

        /// <summary>
        /// Null when the parameterless constructor is used; the CAD view code then falls back to
        /// QUANOVIO.App.UIApp.
        /// </summary>
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Never null after construction, because a null argument is replaced by an empty list.
        /// </summary>
        private readonly List<ExistingLinkInfo> _existingLinks;
        /// <summary>
        /// Refilled in place by RefreshExistingDwgLinks, so it can differ from the list passed to
        /// the constructor.
        /// </summary>
        private readonly List<ExistingDwgLinkInfo> _existingDwgLinks;
        /// <summary>
        /// Holds full paths, compared case-insensitively; IsCurrent normalises its input the same
        /// way before looking it up.
        /// </summary>
        private readonly HashSet<string> _currentModelPaths;

        private readonly ObservableCollection<RvtFileItem> _rvtFiles = new ObservableCollection<RvtFileItem>();
        private string _rvtFolderPath = string.Empty;
        private readonly ObservableCollection<RelinkItem> _relinkItems = new ObservableCollection<RelinkItem>();
        private string _relinkFolderPath = string.Empty;
        private readonly ObservableCollection<DwgFileItem> _dwgFileItems = new ObservableCollection<DwgFileItem>();
        /// <summary>
        /// Holds the files frozen by OnDwgDoneSelecting; any later change to the list selection
        /// sets it back to null, and view matching then uses the live selection.
        /// </summary>
        private List<DwgFileItem> _selectedDwgFiles;
        private readonly ObservableCollection<DwgMatchItem> _dwgMatchItems = new ObservableCollection<DwgMatchItem>();
        private string _dwgFolderPath = string.Empty;
        private readonly ObservableCollection<DwgRelinkItem> _dwgRelinkItems = new ObservableCollection<DwgRelinkItem>();
        private string _dwgRelinkFolderPath = string.Empty;

        /// <summary>
        /// Expansion flags, toggled by clicking the summary panels of current links.
        /// </summary>
        private bool _currentRvtListExpanded;
        private bool _currentDwgListExpanded;

        /// <summary>
        /// Cleanup-tab rows, replaced by SetLinkTree; never null.
        /// </summary>
        private List<TopLinkInfo> _linkTree = new List<TopLinkInfo>();
        /// <summary>
        /// Set by SetLinkTreeLoader; when it is null, TryLoadLinkTree does nothing and the tree
        /// stays empty.
        /// </summary>
        private Func<List<TopLinkInfo>> _linkTreeLoader;
        /// <summary>
        /// Once true, the loader is not called again, even when the earlier call failed.
        /// </summary>
        private bool _linkTreeLoaded;

        /// <summary>
        /// Builds the set of paths that identify the open model: its own PathName and, for a
        /// workshared document whose central model sits on a local path, the central model's
        /// user-visible path. A null document gives an empty set, and every Revit failure is
        /// swallowed, so the set can also be empty for a real document; IsCurrent then matches
        /// nothing.
        /// </summary>
        private static HashSet<string> CollectDocPaths(Document doc)
        {
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (doc == null) return paths;

            try { Add(doc.PathName); } catch { }

            try
            {
                if (doc.IsWorkshared)
                {
                    ModelPath mp = doc.GetWorksharingCentralModelPath();
                    if (mp != null && !mp.ServerPath) // local path only — never resolve a server/cloud path
                        Add(ModelPathUtils.ConvertModelPathToUserVisiblePath(mp));
                }
            }
            catch { }

            return paths;

            // Empty paths are skipped. When GetFullPath throws on a malformed path, the raw string
            // is stored instead, which is the same fallback IsCurrent uses.
            void Add(string p)
            {
                if (string.IsNullOrEmpty(p)) return;
                try { paths.Add(Path.GetFullPath(p)); }
                catch { paths.Add(p); }
            }
        }

        // Whether a file path is the one currently open in Revit.
        private bool IsCurrent(string path)
        {
            // With an empty set no file counts as current, so every scanned file stays selectable.
            if (_currentModelPaths == null || _currentModelPaths.Count == 0) return false;
            if (string.IsNullOrEmpty(path)) return false;
            // Normalised exactly as CollectDocPaths stored it, so relative and absolute forms of
            // the same file compare equal.
            try { return _currentModelPaths.Contains(Path.GetFullPath(path)); }
            catch { return _currentModelPaths.Contains(path); }
        }

        /// <summary>
        /// The predicate the RVT scan uses to drop the open model from the candidate list.
        /// </summary>
        private bool IsSelectableFile(string path)
        {
            return !IsCurrent(path);
        }

        /// <summary>
        /// Public entry point; always opens on the RVT link tab.
        /// </summary>
        public AutoLinkDialog(UIApplication uiApp, List<ExistingLinkInfo> existing = null, List<ExistingDwgLinkInfo> existingDwg = null)
            : this(uiApp, existing, existingDwg, OpenTab.RvtLink) { }

        /// <summary>
        /// The numeric values are used directly as ModeTabControl.SelectedIndex, so they must
        /// follow the order of the tab control's tabs.
        /// </summary>
        public enum OpenTab { RvtLink = 0, RvtRelink = 1, DwgLink = 2, DwgRelink = 3 }

        /// <summary>
        /// No Revit context: the current-path set is empty, and both link lists are empty, so the
        /// relink tabs show their no-links state.
        /// </summary>
        public AutoLinkDialog() : this(null, null, null, OpenTab.RvtLink) { }

        /// <summary>
        /// Fields are assigned before InitializeComponent, while controls are touched only after
        /// it. ItemsSource is set before the filter boxes are wrapped around the lists, and a
        /// failed wrap is ignored, so a list without an enclosing border still works.
        /// </summary>
        private AutoLinkDialog(UIApplication uiApp, List<ExistingLinkInfo> existing, List<ExistingDwgLinkInfo> existingDwg, OpenTab openTab)
        {
            _uiApp = uiApp;
            _currentModelPaths = CollectDocPaths(uiApp?.ActiveUIDocument?.Document);
            _existingLinks = existing ?? new List<ExistingLinkInfo>();
            _existingDwgLinks = existingDwg ?? new List<ExistingDwgLinkInfo>();
            InitializeComponent();
            ThemeManager.Initialize();
            ApplyThemeResources(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));

            RvtFileListBox.ItemsSource = _rvtFiles;
            RelinkDataGrid.ItemsSource = _relinkItems;
            DwgFileListBox.ItemsSource = _dwgFileItems;
            DwgMatchDataGrid.ItemsSource = _dwgMatchItems;
            DwgRelinkDataGrid.ItemsSource = _dwgRelinkItems;
            // Filter box above each list and grid.
            foreach (System.Windows.Controls.ItemsControl dg in new System.Windows.Controls.ItemsControl[] { RvtFileListBox, RelinkDataGrid, DwgFileListBox, DwgMatchDataGrid, DwgRelinkDataGrid, LinkTreeGrid })
            {
                try { ItemsFilterHelper.WrapWithFilterBox(dg, ItemsFilterHelper.FindEnclosingBorder(dg), null); } catch { }
            }

            // With no RVT links there is nothing to relink, so the rescan button is disabled and
            // the no-links message replaces the status text.
            if (_existingLinks.Count == 0)
            {
                RelinkNoLinksText.Visibility = Visibility.Visible;
                RelinkStatusText.Visibility = Visibility.Collapsed;
                RelinkRescanButton.IsEnabled = false;
            }
            if (_existingDwgLinks.Count == 0)
            {
                DwgNoLinksText.Visibility = Visibility.Visible;
                DwgRelinkStatusText.Visibility = Visibility.Collapsed;
                DwgRelinkRescanButton.IsEnabled = false;
            }

            // Switches the tab before the summaries are filled; for the cleanup tab this does not
            // load the tree, because SetLinkTreeLoader has not been called yet.
            ModeTabControl.SelectedIndex = (int)openTab;

            PopulateCurrentRvtLinks();
            PopulateCurrentDwgLinks();

            // The radio Checked handlers are attached only in OnLoaded, so initial IsChecked
            // values applied during InitializeComponent do not reach them; OnLoaded then sets the
            // confirm text once from the loaded state.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DwgLinkModeRadio != null)
                DwgLinkModeRadio.Checked += OnDwgLinkModeChecked;
            if (DwgRelinkModeRadio != null)
                DwgRelinkModeRadio.Checked += OnDwgRelinkModeChecked;
            UpdateDwgConfirmText();
        }

        private void OnDwgLinkModeChecked(object sender, RoutedEventArgs e)
        {
            UpdateDwgConfirmText();
        }

        private void OnDwgRelinkModeChecked(object sender, RoutedEventArgs e)
        {
            UpdateDwgConfirmText();
        }

        /// <summary>
        /// Sorts the existing RVT links naturally by display name and shows a one-line summary,
        /// e.g. three links give "first name and 2 more". The full list goes into
        /// RvtFileItemsControl, which becomes visible only through OnCurrentRvtListClick.
        /// </summary>
        private void PopulateCurrentRvtLinks()
        {
            var sorted = _existingLinks.Select(x => new CurrentRvtLinkItem { FilePath = x.FilePath }).OrderBy(x => x.DisplayName, NaturalStringComparer.Instance).ToList();
            int count = sorted.Count;
            RvtCountText.Text = Lang.T($"{count}个", $"{count}");

            if (count == 0)
            {
                RvtSummaryText.Text = Lang.T("项目中没有任何RVT链接","There are no RVT links in this project");
                RvtSummaryText.Visibility = Visibility.Visible;
                // An arrow cursor shows that the panel cannot be clicked; OnCurrentRvtListClick
                // also returns early when there are no links.
                RvtCountPanel.Cursor = System.Windows.Input.Cursors.Arrow;
                return;
            }

            RvtSummaryText.Text = $"{sorted[0].DisplayName}{(count > 1 ? Lang.T($" 等{count - 1}个", $" and {count - 1} more") : "")}";
            RvtSummaryText.Visibility = Visibility.Visible;
            RvtFileItemsControl.ItemsSource = sorted;
        }

        /// <summary>
        /// Toggles between the one-line summary and the full list, so exactly one of the two is
        /// visible at a time.
        /// </summary>
        private void OnCurrentRvtListClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_existingLinks.Count == 0) return;
            _currentRvtListExpanded = !_currentRvtListExpanded;
            RvtFileItemsControl.Visibility = _currentRvtListExpanded ? Visibility.Visible : Visibility.Collapsed;
            RvtExpandHint.Text = _currentRvtListExpanded ? "▲" : "▼";
            RvtSummaryText.Visibility = _currentRvtListExpanded ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Same summary scheme as the RVT version. The entries are also counted separately by their
        /// IsLink flag, and each count is shown in its own text block.
        /// </summary>
        private void PopulateCurrentDwgLinks()
        {
            var sorted = _existingDwgLinks.Select(x => new CurrentDwgLinkItem { FilePath = x.FilePath, IsLink = x.IsLink }).OrderBy(x => x.DisplayName, NaturalStringComparer.Instance).ToList();
            int linkCount = sorted.Count(x => x.IsLink);
            int importCount = sorted.Count(x => !x.IsLink);
            int count = sorted.Count;

            DwgTotalText.Text = linkCount.ToString();
            DwgLinkedText.Text = importCount.ToString();

            if (count == 0)
            {
                DwgStatusText.Text = Lang.T("项目中没有任何CAD","There are no CAD in this project");
                DwgStatusText.Visibility = Visibility.Visible;
                DwgCountPanel.Cursor = System.Windows.Input.Cursors.Arrow;
                return;
            }

            DwgStatusText.Text = $"{sorted[0].DisplayName}{(count > 1 ? Lang.T($" 等{count - 1}个", $" and {count - 1} more") : "")}";
            DwgStatusText.Visibility = Visibility.Visible;
            DwgFileItemsControl.ItemsSource = sorted;
        }

        /// <summary>
        /// Toggles the CAD summary and list in the same way as OnCurrentRvtListClick.
        /// </summary>
        private void OnCurrentDwgListClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_existingDwgLinks.Count == 0) return;
            _currentDwgListExpanded = !_currentDwgListExpanded;
            DwgFileItemsControl.Visibility = _currentDwgListExpanded ? Visibility.Visible : Visibility.Collapsed;
            DwgExpandHint.Text = _currentDwgListExpanded ? "▲" : "▼";
            DwgStatusText.Visibility = _currentDwgListExpanded ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnBrowseRvt(object sender, RoutedEventArgs e)
        {
            string folder = PickFolder(_rvtFolderPath, Lang.T("选择包含RVT模型文件的文件夹", "Select folder containing RVT model files"));
            if (string.IsNullOrEmpty(folder))
                return;
            SetRvtFolder(folder);
        }

        private void OnRefreshRvt(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_rvtFolderPath))
                SetRvtFolder(_rvtFolderPath);
        }

        /// <summary>
        /// Shared handler for RvtRecurseCheck and RelinkLatestCheck. Each rescans only the folder
        /// already chosen on its own tab, and does nothing when no folder has been picked yet.
        /// </summary>
        private void OnLatestOnlyChanged(object sender, RoutedEventArgs e)
        {
            if (sender == RvtRecurseCheck)
            {
                if (!string.IsNullOrEmpty(_rvtFolderPath))
                    SetRvtFolder(_rvtFolderPath);
            }
            else if (sender == RelinkLatestCheck && !string.IsNullOrEmpty(_relinkFolderPath))
            {
                OnRelinkRefreshFolder(sender, e);
            }
        }

        /// <summary>
        /// Scans the folder, drops the open model, keeps only PerFolder.Latest per folder when
        /// RvtRecurseCheck is checked, then sorts by path and labels each file relative to the
        /// root. For root C:\P and file C:\P\A\B\x.rvt, the label is "Sub-folder: A\B". Because the
        /// file sequence is enumerated lazily inside the try block, a failure partway through
        /// leaves the items added so far and shows a warning.
        /// </summary>
        private void SetRvtFolder(string folder)
        {
            _rvtFolderPath = folder;
            RvtFolderBox.Text = folder;
            RvtFolderBox.Foreground = Brushes.Black;

            // Server-open + full recursive scan can be slow on network shares — show progress and keep the UI responsive.
            _rvtFiles.Clear();
            try
            {
                IEnumerable<string> files = FilesWithProgress(folder, Strings.aoQ())
                    .Where(IsSelectableFile);
                if (RvtRecurseCheck.IsChecked == true)
                    files = PerFolder.Latest(files);
                foreach (string f in files.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                {
                    string dir = Path.GetDirectoryName(f);
                    string label = dir.Equals(folder, StringComparison.OrdinalIgnoreCase)
                        ? Lang.T("当前文件夹", "Current folder")
                        : Lang.T("子文件夹: ", "Sub-folder: ") + dir.Substring(folder.Length).TrimStart(System.IO.Path.DirectorySeparatorChar);
                    _rvtFiles.Add(new RvtFileItem(f) { FolderLabel = label });
                }
            }
            catch (Exception ex)
            {
                Msg.Show(Lang.T("读取文件出错: " + ex.Message, "Error reading files: " + ex.Message), Lang.T("错误", "Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The group descriptions are cleared first so repeated scans do not stack duplicate
            // groupings on the same default view.
            ICollectionView rvtGroupView = System.Windows.Data.CollectionViewSource.GetDefaultView(_rvtFiles);
            rvtGroupView.GroupDescriptions.Clear();
            rvtGroupView.GroupDescriptions.Add(new PropertyGroupDescription("FolderLabel"));

            bool hasFiles = _rvtFiles.Count > 0;
            RvtEmptyText.Visibility = hasFiles ? Visibility.Collapsed : Visibility.Visible;
            RvtFileListBox.Visibility = hasFiles ? Visibility.Visible : Visibility.Collapsed;
            // Rescan stays enabled even when the folder held no files, so the same folder can be
            // scanned again later.
            RvtRescanButton.IsEnabled = true;
            RvtSelectAllButton.IsEnabled = hasFiles;
            UpdateRvtAllButtonState();
        }

        private void OnRvtSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateRvtAllButtonState();
        }

        /// <summary>
        /// Confirm and clear need at least one selected file; the text shows the found and selected
        /// counts.
        /// </summary>
        private void UpdateRvtAllButtonState()
        {
            RvtSelectionText.Text = Lang.T($"找到 {_rvtFiles.Count} 个文件，已选择 {RvtFileListBox.SelectedItems.Count} 个", $"Found {_rvtFiles.Count} files, {RvtFileListBox.SelectedItems.Count} selected");
            RvtConfirmButton.IsEnabled = RvtFileListBox.SelectedItems.Count > 0;
            RvtClearSelectionButton.IsEnabled = RvtFileListBox.SelectedItems.Count > 0;
        }

        private void OnRvtSelectAll(object sender, RoutedEventArgs e)
        {
            RvtFileListBox.SelectAll();
            RvtFileListBox.Focus();
        }

        private void OnRvtDeselectAll(object sender, RoutedEventArgs e)
        {
            RvtFileListBox.UnselectAll();
        }

        /// <summary>
        /// Copies the selected paths and maps the placement combo index: 0 gives Shared, 2 Site, 3
        /// Centered, and anything else, including 1 and -1 for no selection, gives Origin.
        /// </summary>
        private void OnRvtImport(object sender, RoutedEventArgs e)
        {
            SelectedFiles = RvtFileListBox.SelectedItems.Cast<RvtFileItem>().Select(f => f.FullPath).ToList();
            switch (RvtPlacementCombo.SelectedIndex)
            {
                case 0: RvtPlacement = ImportPlacement.Shared; break;
                case 2: RvtPlacement = ImportPlacement.Site; break;
                case 3: RvtPlacement = ImportPlacement.Centered; break;
                default: RvtPlacement = ImportPlacement.Origin; break;
            }
            // DialogResult true tells the caller that SelectedFiles and RvtPlacement are ready to
            // read.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Cancelling the picker returns null or empty and leaves the current scan untouched.
        /// </summary>
        private void OnBrowseRelinkFolder(object sender, RoutedEventArgs e)
        {
            string folder = PickFolder(_relinkFolderPath, Lang.T("选择包含RVT模型文件的文件夹", "Select folder containing RVT model files"));
            if (string.IsNullOrEmpty(folder))
                return;
            ScanRelinkFolder(folder);
        }

        // Folder picker owned by this window, starting in the given folder. Returns null or empty if cancelled.
        private string PickFolder(string folderDefault, string description)
        {
            return ShellPicker.PickPath(new WindowInteropHelper(this).Handle, description, folderDefault);
        }

        private void OnRelinkRefreshFolder(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_relinkFolderPath))
                ScanRelinkFolder(_relinkFolderPath);
        }

        /// <summary>
        /// Sort key for match kinds: Exact 0, Partial 1, any other kind 2, so an ascending sort
        /// puts exact matches first.
        /// </summary>
        private static int KindOrder(MatchKind kind)
        {
            switch (kind)
            {
                case MatchKind.Partial:
                    return 1;
                case MatchKind.Exact:
                    return 0;
                default:
                    return 2;
            }
        }

        // 判断某个候选项是否“有效”：默认只认“有相似度”的候选
        private static bool IsValidCandidate(CandidateItem item)
        {
            return item != null && item.Score > 0.0;
        }

        /// <summary>
        /// Turns a path into one relative to the scan root. For root C:\P and full path
        /// C:\P\sub\a.rvt the result is "sub\a.rvt". When nothing is left after the root, or when
        /// Substring throws because the path is shorter than the root, the bare file name is
        /// returned.
        /// </summary>
        private static string GetRelativePath(string root, string full)
        {
            try
            {
                string rel = full.Substring(root.Length).TrimStart(new[] { '\\', '/' });
                return string.IsNullOrEmpty(rel) ? Path.GetFileName(full) : rel;
            }
            catch
            {
                return Path.GetFileName(full);
            }
        }

        /// <summary>
        /// "Determined" counts only enabled rows that also have a chosen candidate, and confirming
        /// needs at least one of them. Auto-pick is offered while any row has candidates, and clear
        /// is offered while any row is enabled.
        /// </summary>
        private void UpdateRelinkStats()
        {
            int total = _relinkItems.Count;
            int determined = _relinkItems.Count(r => r.IsEnabled && r.SelectedCandidate != null);
            RelinkSummaryText.Text = Lang.T($"共 {total} 个链接，{determined} 项已定路径，{total - determined} 项未定路径", $"{total} links total, {determined} with paths set, {total - determined} without paths");
            RelinkConfirmButton.IsEnabled = determined > 0;
            RelinkAutoPickButton.IsEnabled = _relinkItems.Any(r => r.HasCandidates);
            RelinkClearButton.IsEnabled = _relinkItems.Any(r => r.IsEnabled);
        }

        /// <summary>
        /// Works only on rows with candidates: a row keeps a candidate that was already chosen,
        /// otherwise it gets the first one, which is the top-ranked. It iterates the grid's Items
        /// view copied with ToList, and the statistics update through each row's PropertyChanged
        /// handler added in ScanRelinkFolder.
        /// </summary>
        private void OnRelinkEnableAll(object sender, RoutedEventArgs e)
        {
            foreach (var item in RelinkDataGrid.Items.OfType<RelinkItem>().Where(r => r.HasCandidates).ToList())
            {
                if (item.SelectedCandidate == null)
                    item.SelectedCandidate = item.Candidates.First();
                item.IsEnabled = true;
            }
        }

        /// <summary>
        /// Disables every row but keeps each SelectedCandidate, so enabling the rows again restores
        /// the earlier choices.
        /// </summary>
        private void OnRelinkDisableAll(object sender, RoutedEventArgs e)
        {
            foreach (var item in RelinkDataGrid.Items.OfType<RelinkItem>().ToList())
                item.IsEnabled = false;
        }

        /// <summary>
        /// Rows that are disabled, or enabled without a candidate, produce no result.
        /// </summary>
        private void OnRelinkApply(object sender, RoutedEventArgs e)
        {
            RelinkResults = _relinkItems
                .Where(r => r.IsEnabled && r.SelectedCandidate != null)
                .Select(r => new RelinkResult
                {
                    LinkTypeId = r.LinkTypeId,
                    NewFilePath = r.SelectedCandidate.FullPath
                })
                .ToList();
            DialogResult = true;
            Close();
        }

        private void OnBrowseDwgFolder(object sender, RoutedEventArgs e)
        {
            string folder = PickFolder(_dwgFolderPath, Lang.T("选择包含CAD文件的文件夹", "Select folder containing CAD files"));
            if (string.IsNullOrEmpty(folder))
                return;
            SetDwgFolder(folder);
        }

        private void OnRefreshDwg(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_dwgFolderPath))
                SetDwgFolder(_dwgFolderPath);
        }

        /// <summary>
        /// Clears both the file list and the previous view matches, because the matches refer to
        /// files of the earlier scan. Files are sorted naturally, and unlike the RVT scan, no file
        /// is excluded and no latest-per-folder filter is applied.
        /// </summary>
        private void SetDwgFolder(string folder)
        {
            _dwgFolderPath = folder;
            DwgFolderBox.Text = folder;
            DwgFolderBox.Foreground = Brushes.Black;
            DwgRescanButton.IsEnabled = true;

            _dwgFileItems.Clear();
            _dwgMatchItems.Clear();
            // The match grid stays hidden until views are picked again.
            DwgMatchDataGrid.Visibility = Visibility.Collapsed;

            try
            {
                // Server-open + full recursive scan can be slow on network shares — show progress and keep the UI responsive.
                IEnumerable<string> files = FilesWithProgress(folder, Strings.BYY()).OrderBy(f => f, new LogicalStringComparer());
                foreach (string f in files)
                {
                    string dir = Path.GetDirectoryName(f);
                    string label = dir.Equals(folder, StringComparison.OrdinalIgnoreCase)
                        ? Lang.T("当前文件夹", "Current folder")
                        : Lang.T("子文件夹: ", "Sub-folder: ") + dir.Substring(folder.Length).TrimStart(System.IO.Path.DirectorySeparatorChar);
                    _dwgFileItems.Add(new DwgFileItem(f) { FolderLabel = label });
                }
            }
            catch (Exception ex)
            {
                Msg.Show(Lang.T("读取文件出错: " + ex.Message, "Error reading files: " + ex.Message), Lang.T("错误", "Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            ICollectionView dwgGroupView = System.Windows.Data.CollectionViewSource.GetDefaultView(_dwgFileItems);
            dwgGroupView.GroupDescriptions.Clear();
            dwgGroupView.GroupDescriptions.Add(new PropertyGroupDescription("FolderLabel"));

            bool hasFiles = _dwgFileItems.Count > 0;
            DwgListEmptyText.Visibility = hasFiles ? Visibility.Collapsed : Visibility.Visible;
            DwgFileListBox.Visibility = hasFiles ? Visibility.Visible : Visibility.Collapsed;
            DwgSelectAllButton.IsEnabled = hasFiles;
            UpdateDwgAllButtonState();
        }

        /// <summary>
        /// Any change to the selection discards the frozen set and disables view picking, so
        /// OnDwgDoneSelecting has to be clicked again before views can be picked.
        /// </summary>
        private void OnDwgSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_selectedDwgFiles != null)
            {
                _selectedDwgFiles = null;
                DwgPickViewButton.IsEnabled = false;
            }
            UpdateDwgAllButtonState();
        }

        /// <summary>
        /// Shows the frozen count when a set is frozen, otherwise the found and selected counts.
        /// The match and clear buttons follow the live selection.
        /// </summary>
        private void UpdateDwgAllButtonState()
        {
            int selCount = DwgFileListBox.SelectedItems.Count;

            if (_selectedDwgFiles != null)
            {
                DwgSelectionText.Text = Lang.T($"{Strings.BYZ()}{_selectedDwgFiles.Count}{Strings.BYz()}", $"{_selectedDwgFiles.Count}{Strings.ByA()}");
            }
            else
            {
                DwgSelectionText.Text = Lang.T($"找到 {_dwgFileItems.Count} 个文件，已选择 {selCount} 项", $"Found {_dwgFileItems.Count} files, {selCount} selected");
            }

            DwgClearSelectionButton.IsEnabled = selCount > 0;
            DwgMatchButton.IsEnabled = selCount > 0;
        }

        private void OnDwgSelectAll(object sender, RoutedEventArgs e)
        {
            DwgFileListBox.SelectAll();
            DwgFileListBox.Focus();
        }

        private void OnDwgDeselectAll(object sender, RoutedEventArgs e)
        {
            DwgFileListBox.UnselectAll();
        }

        /// <summary>
        /// Freezes the current selection as the set of files to distribute and enables view
        /// picking. Matching is disabled until the selection changes again.
        /// </summary>
        private void OnDwgDoneSelecting(object sender, RoutedEventArgs e)
        {
            List<DwgFileItem> selected = DwgFileListBox.SelectedItems.Cast<DwgFileItem>().ToList();
            if (selected.Count == 0)
            {
                Msg.Show(
                    Lang.T("请先选择文件。", "Please select files first."),
                    Lang.T("提示", "Note"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _selectedDwgFiles = selected;
            DwgSelectionText.Text = Lang.T($"{_selectedDwgFiles.Count} 个文件", $"{_selectedDwgFiles.Count} files");
            DwgPickViewButton.IsEnabled = true;
            DwgMatchButton.IsEnabled = false;
        }

        /// <summary>
        /// StartWaiting runs before FindViewWindow is shown, and LastConfirmedIds is read after it
        /// closes. The owner handle keeps the picker in front of this dialog. A null or empty
        /// result leaves the existing matches unchanged.
        /// </summary>
        private void OnDwgPickView(object sender, RoutedEventArgs e)
        {
            UIApplication uiApp = _uiApp ?? QUANOVIO.App.UIApp;
            if (uiApp == null)
            {
                Msg.Show(Lang.T("无法获取Revit上下文。", "Unable to get Revit context.") + Lang.T("请通过Revit功能区选项卡打开此工具。", "Please open this tool from the Revit ribbon tab."), Lang.T("提示", "Hint"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DwgViewSelectionBroker.StartWaiting();
            var win = new FindViewWindow(uiApp, true, null, false);
            new WindowInteropHelper(win).Owner = new WindowInteropHelper(this).Handle;
            win.ShowDialog();

            var selectedIds = DwgViewSelectionBroker.LastConfirmedIds;
            if (selectedIds == null || selectedIds.Count == 0)
            {
                return;
            }

            ApplyViewRefresh(selectedIds);
        }

        /// <summary>
        /// Spreads the files over the picked views in order. With 3 views and 5 files, views 0 and
        /// 1 get f0 and f1 and view 2 gets f2, f3 and f4. With 3 views and 2 files, view 2 gets
        /// nothing and starts disabled. A single view takes every file. Ids that do not resolve to
        /// a View are dropped.
        /// </summary>
        private void ApplyViewRefresh(List<ElementId> viewIds)
        {
            UIApplication uiApp = _uiApp ?? QUANOVIO.App.UIApp;
            Document doc = uiApp?.ActiveUIDocument?.Document;
            if (doc == null) return;
            List<DwgFileItem> filesUsed = _selectedDwgFiles ?? DwgFileListBox.SelectedItems.Cast<DwgFileItem>().ToList();
            if (filesUsed.Count == 0) return;

            var matchedViews = viewIds
                .Select(id => { try { return doc.GetElement(id) as View; } catch { return null; } })
                .Where(v => v != null)
                .ToList();
            if (matchedViews.Count == 0) return;

            // Plan views are sorted by level elevation, other views by name.
            if (matchedViews.All(v => v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan))
            {
                matchedViews = matchedViews
                    .OrderBy(v => { try { return (v as ViewPlan)?.GenLevel?.Elevation ?? double.MaxValue; } catch { return double.MaxValue; } })
                    .ThenBy(v => v.Name, new LogicalStringComparer())
                    .ToList();
            }
            else
            {
                matchedViews = matchedViews.OrderBy(v => v.Name, new LogicalStringComparer()).ToList();
            }

            // Natural ordering, so a file named L2 pairs with an earlier view than one named L10.
            List<DwgFileItem> dwgSorted = filesUsed.OrderBy(f => f.DisplayName, new LogicalStringComparer()).ToList();

            _dwgMatchItems.Clear();
            int viewCount = matchedViews.Count;
            int dwgCount = dwgSorted.Count;

            for (int i = 0; i < viewCount; i++)
            {
                List<DwgFileItem> assigned;
                if (viewCount == 1)
                {
                    assigned = dwgSorted.ToList();
                }
                else if (dwgCount <= viewCount)
                {
                    // Fewer files than views — extra views get nothing
                    assigned = (i < dwgCount) ? new List<DwgFileItem> { dwgSorted[i] } : new List<DwgFileItem>();
                }
                else
                {
                    // More files than views — leftover files go to the last view
                    assigned = (i < viewCount - 1) ? new List<DwgFileItem> { dwgSorted[i] } : dwgSorted.Skip(viewCount - 1).ToList();
                }

                _dwgMatchItems.Add(new DwgMatchItem
                {
                    ViewId = matchedViews[i].Id,
                    ViewName = matchedViews[i].Name,
                    RevitView = matchedViews[i],
                    MatchedDwgs = assigned,
                    IsEnabled = assigned.Count > 0
                });
            }

            bool hasResults = _dwgMatchItems.Count > 0;
            DwgMatchDataGrid.Visibility = hasResults ? Visibility.Visible : Visibility.Collapsed;
            DwgMatchEmptyText.Visibility = hasResults ? Visibility.Collapsed : Visibility.Visible;
            UpdateDwgMatchStats();
        }

        /// <summary>
        /// Enabled rows count only when they have files, and the file total adds up only enabled
        /// rows. The enable and disable handlers call this method directly after changing
        /// IsEnabled.
        /// </summary>
        private void UpdateDwgMatchStats()
        {
            int total = _dwgMatchItems.Count;
            int enabled = _dwgMatchItems.Count(m => m.IsEnabled && m.MatchedDwgs.Count > 0);
            int totalFiles = _dwgMatchItems.Where(m => m.IsEnabled).Sum(m => m.MatchedDwgs.Count);
            DwgMatchSummaryText.Text = Lang.T($"共 {total} 个目标，{enabled} 个已启用，共 {totalFiles} 个文件", $"{total} locations, {enabled} enabled, {totalFiles} files");
            DwgConfirmButton.IsEnabled = enabled > 0;
        }

        private void OnDwgEnableAll(object sender, RoutedEventArgs e)
        {
            foreach (var item in DwgMatchDataGrid.Items.OfType<DwgMatchItem>().ToList())
                item.IsEnabled = item.MatchedDwgs.Count > 0;
            UpdateDwgMatchStats();
        }

        private void OnDwgDisableAll(object sender, RoutedEventArgs e)
        {
            foreach (var item in DwgMatchDataGrid.Items.OfType<DwgMatchItem>().ToList())
                item.IsEnabled = false;
            UpdateDwgMatchStats();
        }

        /// <summary>
        /// The null checks let this run before the controls exist. The button text follows whether
        /// the link-mode radio is checked.
        /// </summary>
        private void UpdateDwgConfirmText()
        {
            bool isLink = DwgLinkModeRadio?.IsChecked == true;
            if (DwgConfirmButton != null)
                DwgConfirmButton.Content = isLink ? Lang.T(Strings.ByI(), Strings.BYy()) : Lang.T(Strings.ByH(), Strings.Byh());
        }

        /// <summary>
        /// Collects the enabled view rows with files and reads every option control. In each
        /// three-way choice, the last value applies when neither of the first two radios is
        /// checked. DwgIsLink is false whenever the link-mode radio is not checked.
        /// </summary>
        private void OnDwgApplyRevit(object sender, RoutedEventArgs e)
        {
            DwgLinkResults = _dwgMatchItems
                .Where(m => m.IsEnabled && m.MatchedDwgs.Count > 0)
                .Select(m => new DwgLinkResult
                {
                    ViewId = m.ViewId,
                    DwgPaths = m.MatchedDwgs.Select(d => d.FullPath).ToList()
                })
                .ToList();

            DwgIsLink = DwgLinkModeRadio.IsChecked == true;
            DwgColorMode = DwgGrayscaleRadio.IsChecked == true ? ImportColorMode.BlackAndWhite
                         : DwgBlackAndWhiteRadio.IsChecked == true ? ImportColorMode.Preserved
                                                                   : ImportColorMode.Inverted;
            DwgVisibleLayersOnly = DwgVisibleLayersRadio.IsChecked == true;
            var unitItem = DwgUnitCombo.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // The unit is taken from the selected item's Tag; with no selection or no Tag it
            // becomes ImportUnit.Default.
            DwgUnit = ParseImportUnit(unitItem?.Tag as string);
            DwgPlacement = DwgPlacementSharedRadio.IsChecked == true ? ImportPlacement.Shared
                         : DwgPlacementOriginRadio.IsChecked == true ? ImportPlacement.Centered
                                                                     : ImportPlacement.Origin;
            DwgSpreadInView = DwgSpreadInViewCheck.IsChecked == true;

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Case-sensitive, exact tag comparison; null or any unrecognised tag gives Default.
        /// </summary>
        private static ImportUnit ParseImportUnit(string tag)
        {
            if (tag == "Decimeter") return ImportUnit.Decimeter;
            if (tag == "Millimeter") return ImportUnit.Millimeter;
            if (tag == "Centimeter") return ImportUnit.Centimeter;
            if (tag == "Meter") return ImportUnit.Meter;
            if (tag == "Foot") return ImportUnit.Foot;
            if (tag == "Inch") return ImportUnit.Inch;
            return ImportUnit.Default;
        }

        /// <summary>
        /// The CAD links are re-read from the document before the picker opens, so the links are
        /// refreshed even when the picker is cancelled.
        /// </summary>
        private void OnDwgRelinkBrowseFolder(object sender, RoutedEventArgs e)
        {
            RefreshExistingDwgLinks();
            string folder = PickFolder(_dwgRelinkFolderPath, Lang.T("选择包含CAD文件的文件夹", "Select folder containing CAD files"));
            if (string.IsNullOrEmpty(folder))
                return;
            ScanDwgRelinkFolder(folder);
        }

        private void OnDwgRelinkRefreshFolder(object sender, RoutedEventArgs e)
        {
            RefreshExistingDwgLinks();
            if (!string.IsNullOrEmpty(_dwgRelinkFolderPath))
                ScanDwgRelinkFolder(_dwgRelinkFolderPath);
        }

        /// <summary>
        /// Same rules as UpdateRelinkStats, applied to the CAD relink rows.
        /// </summary>
        private void UpdateDwgRelinkStats()
        {
            int total = _dwgRelinkItems.Count;
            int determined = _dwgRelinkItems.Count(r => r.IsEnabled && r.SelectedCandidate != null);
            DwgRelinkSummaryText.Text = Lang.T($"共 {total} 个链接，{determined} 项已定路径，{total - determined} 项未定路径", $"{total} links total, {determined} with paths set, {total - determined} without paths");
            DwgRelinkConfirmButton.IsEnabled = determined > 0;
            DwgRelinkAutoPickButton.IsEnabled = _dwgRelinkItems.Any(r => r.HasCandidates);
            DwgRelinkClearButton.IsEnabled = _dwgRelinkItems.Any(r => r.IsEnabled);
        }

        /// <summary>
        /// Same behaviour as OnRelinkEnableAll, applied to the CAD relink grid.
        /// </summary>
        private void OnDwgRelinkEnableAll(object sender, RoutedEventArgs e)
        {
            foreach (var item in DwgRelinkDataGrid.Items.OfType<DwgRelinkItem>().Where(r => r.HasCandidates).ToList())
            {
                if (item.SelectedCandidate == null)
                    item.SelectedCandidate = item.Candidates.First();
                item.IsEnabled = true;
            }
        }

        private void OnDwgRelinkDisableAll(object sender, RoutedEventArgs e)
        {
            foreach (var item in DwgRelinkDataGrid.Items.OfType<DwgRelinkItem>().ToList())
                item.IsEnabled = false;
        }

        /// <summary>
        /// Only enabled rows with a chosen candidate become results.
        /// </summary>
        private void OnDwgRelinkApply(object sender, RoutedEventArgs e)
        {
            DwgRelinkResults = _dwgRelinkItems
                .Where(r => r.IsEnabled && r.SelectedCandidate != null)
                .Select(r => new DwgRelinkResult
                {
                    LinkTypeId = r.LinkTypeId,
                    NewFilePath = r.SelectedCandidate.FullPath,
                    IsLink = r.IsLink,
                    OwnerViewId = r.OwnerViewId
                })
                .ToList();
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Flips this window's theme, then re-applies the brushes and the toggle state from the new
        /// setting.
        /// </summary>
        private void OnThemeToggle(object sender, RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            ApplyThemeResources(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Both branches write the same set of resource keys, so switching themes replaces every
        /// brush. A new key has to be added to both branches, or it keeps the colour of the earlier
        /// theme.
        /// </summary>
        private void ApplyThemeResources(bool dark)
        {
            if (dark)
            {
                SetBrush(Strings.Yc(), Strings.aDf());
                SetBrush(Strings.eI(), Strings.aDg());
                SetBrush(Strings.dB(), Strings.aDh());
                SetBrush(Strings.dC(), Strings.aDP());
                SetBrush(Strings.YE(), Strings.aDM());
                SetBrush(Strings.Ye(), Strings.aDO());
                SetBrush(Strings.ByN(), Strings.Byn());
                SetBrush(Strings.dG(), Strings.aDh());
                SetBrush(Strings.dg(), Strings.aDP());
                SetBrush(Strings.abL(), Strings.aDP());
                SetBrush(Strings.ByO(), Strings.aDh());
                SetBrush(Strings.Byo(), Strings.aJd());
                SetBrush(Strings.ByP(), Strings.aDP());
                SetBrush(Strings.Bvh(), Strings.di());
                SetBrush(Strings.BvI(), Strings.BH());
                SetBrush(Strings.Byp(), Strings.di());
                SetBrush(Strings.ByQ(), Strings.aDh());
                SetBrush(Strings.Byq(), Strings.aDg());
                SetBrush(Strings.ByR(), Strings.aJd());
                SetBrush(Strings.Byr(), Strings.aDg());
                SetBrush(Strings.ByS(), Strings.aDP());
                SetBrush(Strings.Bys(), Strings.aDP());
                SetBrush(Strings.dl(), Strings.aDP());
                SetBrush(Strings.ByT(), Strings.aDf());
                SetBrush(Strings.eO(), Strings.aDh());
                SetBrush(Strings.Uz(), Strings.aDM());
                SetBrush(Strings.Byt(), Strings.aDP());
                return;
            }
            SetBrush(Strings.Yc(), Strings.Bj());
            SetBrush(Strings.eI(), Strings.BH());
            SetBrush(Strings.dB(), Strings.BH());
            SetBrush(Strings.dC(), Strings.ByU());
            SetBrush(Strings.YE(), Strings.Byu());
            SetBrush(Strings.Ye(), Strings.ByV());
            SetBrush(Strings.ByN(), Strings.atR());
            SetBrush(Strings.dG(), Strings.BH());
            SetBrush(Strings.dg(), Strings.ByU());
            SetBrush(Strings.abL(), Strings.afp());
            SetBrush(Strings.ByO(), Strings.Byv());
            SetBrush(Strings.Byo(), Strings.ByV());
            SetBrush(Strings.ByP(), Strings.ByW());
            SetBrush(Strings.Bvh(), Strings.Byw());
            SetBrush(Strings.BvI(), Strings.ByX());
            SetBrush(Strings.Byp(), Strings.Byx());
            SetBrush(Strings.ByQ(), Strings.Byw());
            SetBrush(Strings.Byq(), Strings.ByY());
            SetBrush(Strings.ByR(), Strings.Byy());
            SetBrush(Strings.Byr(), Strings.BH());
            SetBrush(Strings.ByS(), Strings.ByU());
            SetBrush(Strings.Bys(), Strings.ByW());
            SetBrush(Strings.dl(), Strings.BS());
            SetBrush(Strings.ByT(), Strings.ByZ());
            SetBrush(Strings.eO(), Strings.Byz());
            SetBrush(Strings.Uz(), Strings.Byu());
            SetBrush(Strings.Byt(), Strings.atR());
        }

        /// <summary>
        /// Writes into this window's Resources, replacing any brush stored under the key.
        /// ColorConverter.ConvertFromString throws when the text is not a valid colour.
        /// </summary>
        private void SetBrush(string key, string color)
        {
            Resources[key] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        }

        /// <summary>
        /// DialogResult false leaves every result property at its default.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Has to be called for the cleanup tab to fill. The tab-change handler covers switching to
        /// the tab later, and the Loaded handler covers a dialog that opens already on that tab.
        /// </summary>
        public void SetLinkTreeLoader(Func<List<TopLinkInfo>> loader)
        {
            _linkTreeLoader = loader;
            ModeTabControl.SelectionChanged += OnModeTabChanged;
            Loaded += OnLinkTreeHostLoaded;
        }

        // The link tree is loaded once, when the last tab is shown.
        private void TryLoadLinkTree()
        {
            // Runs only while the last tab is selected, because the loader can be slow.
            if (_linkTreeLoaded || _linkTreeLoader == null) return;
            System.Windows.Controls.TabItem tab = ModeTabControl.SelectedItem as System.Windows.Controls.TabItem;
            if (tab == null || ModeTabControl.Items.IndexOf(tab) != ModeTabControl.Items.Count - 1) return;

            // Marked as loaded before the loader is called, so a failure is not retried; the catch
            // shows an empty tree instead.
            _linkTreeLoaded = true;
            // The wait cursor is set for the whole application and is always reset in the finally
            // block.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                SetLinkTree(_linkTreeLoader());
            }
            catch
            {
                SetLinkTree(null);
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Null becomes an empty list, and the empty-text message replaces the grid.
        /// </summary>
        public void SetLinkTree(List<TopLinkInfo> tree)
        {
            _linkTree = tree ?? new List<TopLinkInfo>();
            LinkTreeGrid.ItemsSource = _linkTree;
            LinkTreeEmptyText.Visibility = _linkTree.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            LinkTreeGrid.Visibility = _linkTree.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Three states: no selection shows the details text; a link that is not loaded, or one
        /// with no nested links, shows a message; otherwise its nested links fill the second grid.
        /// </summary>
        private void OnLinkTreeSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            TopLinkInfo top = LinkTreeGrid.SelectedItem as TopLinkInfo;
            if (top == null)
            {
                LinkNestedGrid.Visibility = Visibility.Collapsed;
                LinkDetailsText.Visibility = Visibility.Visible;
                return;
            }

            if (!top.Loaded || top.Nested.Count == 0)
            {
                LinkDetailsText.Text = !top.Loaded
                    ? Lang.T(Strings.BZB(), Strings.BZb())
                    : Lang.T(Strings.BZA(), Strings.BZa());
                LinkNestedGrid.Visibility = Visibility.Collapsed;
                LinkDetailsText.Visibility = Visibility.Visible;
                return;
            }

            LinkNestedGrid.ItemsSource = top.Nested;
            LinkNestedGrid.Visibility = Visibility.Visible;
            LinkDetailsText.Visibility = Visibility.Collapsed;
        }

        // Overlay and attachment exclude each other.
        private void OnOverlayAttachmentChecked(object sender, RoutedEventArgs e)
        {
            // The null guard covers Checked events raised while InitializeComponent is still
            // creating the controls.
            if (ToOverlayCheck == null || ToAttachmentCheck == null) return;
            if (sender == ToOverlayCheck)
            {
                ToAttachmentCheck.IsChecked = false;
                return;
            }
            ToOverlayCheck.IsChecked = false;
        }

        /// <summary>
        /// Builds the plan from the checked tree rows and the option boxes. Reposition combo index
        /// 0 gives Shared, 1 Origin, 3 Centered, and 2 or -1 give Site.
        /// </summary>
        private void OnCleanupApply(object sender, RoutedEventArgs e)
        {
            LinkCleanupPlan plan = new LinkCleanupPlan { Files = _linkTree.Where(f => f.IsChecked).ToList() };
            plan.RemoveRvt = RemoveRvtCheck.IsChecked == true;
            plan.ToOverlay = ToOverlayCheck.IsChecked == true;
            plan.ToAttachment = ToAttachmentCheck.IsChecked == true;
            plan.RemoveCad = RemoveCadCheck.IsChecked == true;
            plan.RemoveBroken = RemoveBrokenCheck.IsChecked == true;
            plan.Reposition = RepositionCheck.IsChecked == true;
            plan.RemoveCoord = RemoveCoordCheck.IsChecked == true;
            int placementIndex = RepositionCombo.SelectedIndex;
            plan.RepositionTo = placementIndex == 0 ? ImportPlacement.Shared
                              : placementIndex == 1 ? ImportPlacement.Origin
                              : placementIndex == 3 ? ImportPlacement.Centered
                                                    : ImportPlacement.Site;

            // The checks run in order: selected files first, then at least one chosen action.
            if (plan.Files.Count == 0)
            {
                Msg.Notify(this, Lang.T(Strings.BZC(), Strings.BZc()), Strings.iG());
                return;
            }
            if (!plan.Any)
            {
                Msg.Notify(this, Lang.T(Strings.BZD(), Strings.BZd()), Strings.iG());
                return;
            }

            // The list is used only for the confirmation text. Among the RVT actions, removal
            // outranks overlay and overlay outranks attachment, and removing broken links is not
            // listed when RVT removal is.
            List<string> actions = new List<string>();
            if (plan.RemoveRvt)
                actions.Add(Lang.T(Strings.BZE(), Strings.BZe()));
            else if (plan.ToOverlay)
                actions.Add(Lang.T(Strings.BZF(), Strings.BZf()));
            else if (plan.ToAttachment)
                actions.Add(Lang.T(Strings.BZG(), Strings.BZg()));
            if (plan.RemoveCad)
                actions.Add(Lang.T(Strings.BZH(), Strings.BZh()));
            if (plan.RemoveBroken && !plan.RemoveRvt)
                actions.Add(Lang.T(Strings.BZI(), Strings.BZi()));
            if (plan.Reposition)
                actions.Add(Lang.T(Strings.BZJ(), Strings.BZj()));
            if (plan.RemoveCoord)
                actions.Add(Lang.T(Strings.BZK(), Strings.BZk()));

            // Only removals need a confirmation.
            bool removes = plan.RemoveRvt || plan.RemoveCad || plan.RemoveBroken || plan.RemoveCoord;
            if (!removes)
            {
                CleanupPlan = plan;
                DialogResult = true;
                Close();
                return;
            }

            // The same joined action list is placed in both language variants.
            string joined = string.Join(Strings.Bz(), actions);
            string zh = $"{Strings.aOa()}{plan.Files.Count}{Strings.BZL()}{joined}{Strings.BZl()}" + Strings.BZM();
            string en = $"{Strings.BZm()}{plan.Files.Count}{Strings.BZN()}{joined}{Strings.BZn()}" + Strings.BZO();
            // Any answer other than Yes keeps the dialog open and leaves CleanupPlan unset.
            if (Msg.Show(this, Lang.T(zh, en), Strings.iG(), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            CleanupPlan = plan;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// SelectionChanged bubbles up from nested selectors such as grids and combo boxes inside
        /// the tabs, so only events raised by the tab control itself are handled.
        /// </summary>
        private void OnModeTabChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (e.OriginalSource != ModeTabControl) return;
            TryLoadLinkTree();
        }

        private void OnLinkTreeHostLoaded(object sender, RoutedEventArgs e)
        {
            TryLoadLinkTree();
        }
    }
}

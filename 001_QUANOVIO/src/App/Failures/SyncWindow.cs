/*
 * Lets the user pair each model in a parameter table (the host row and one row per linked model)
 * with a local RVT file found by scanning a folder, then hands the checked pairs to a push handler
 * through an external event and closes. BuildLinkRows groups the table into LinkRow objects,
 * ScanFolder and BuildCandidates turn files on disk into CandidateFile entries, and
 * MatchCandidates scores them per row and greedily gives each row a distinct file. The grid shows
 * one tab of rows at a time and edits each row's Local through a combo box, while row change
 * events keep the summary line current. Folder paths, push scope, the latest-per-folder option and
 * skipped worksets persist as registry strings. Push optionally re-reads the table, validates the
 * selection, and sets every handler property before raising the event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;
using CheckBoxSelection;
using QUANOVIO.CopyParameter.Models;
using QUANOVIO.SchedulePlus;
using QUANOVIO.Shared;
namespace App.Failures
{
    /// <summary>
    /// 把参数表中的连接按文件名匹配到扫描文件夹里的本地 RVT，
    /// 勾选后推送参数，可选跳过工作集、备份与附带参数复制链接。
    /// </summary>
    internal sealed class SyncWindow : Window
    {
        private const string RegistryPath = "Software\\QUANOVIO";
        private readonly MessageDialog dialog;
        private readonly TextBox scanFolderBox;
        private readonly TextBox exportDirBox;
        private readonly DataGrid grid;
        private readonly TextBlock summaryText;
        private readonly CheckBox backupBox;
        private readonly CheckBox sortedBackupBox;
        private readonly CheckBox nameMatchBox;
        private readonly CheckBox sizeMatchBox;
        private readonly CheckBox dateMatchBox;
        private readonly CheckBox copyLinkBox;
        private readonly CheckBox hostScopeBox;
        private readonly CheckBox linkScopeBox;
        private readonly CheckBox latestOnlyBox;
        /// <summary>
        /// Raw result of the last folder scan, backup copies included; null until the first scan,
        /// which is how OnLatestOnlyClick knows whether there is anything to rebuild.
        /// </summary>
        private List<string> scannedFiles;
        /// <summary>
        /// Scan folder the cached files came from; BuildCandidates strips it from each file's
        /// directory to label the subfolder.
        /// </summary>
        private string scanRoot;
        /// <summary>
        /// True while the host tab is shown; VisibleRows, the tab styling, the second column header
        /// and the summary wording all follow it.
        /// </summary>
        private bool showHost;
        private readonly TextBlock copyLinkText;
        private readonly List<LinkRow> rows;
        /// <summary>
        /// Shared base list of scanned files. MatchCandidates never assigns these objects to rows
        /// directly but copies them per row with that row's own match result.
        /// </summary>
        private List<CandidateFile> candidates = new List<CandidateFile>();
        private readonly DeliveryPushHandler pushHandler;
        private readonly ExternalEvent pushEvent;
        /// <summary>
        /// Both this and parameterNames can be replaced in Push when refreshData returns fresh
        /// data.
        /// </summary>
        private DataTable data;
        private List<string> parameterNames;
        /// <summary>
        /// Only ever holds a result with at least one plan; a result with no plans is stored as
        /// null, both here and in OnCopyLinkReceived.
        /// </summary>
        private CopyParamLinkResult? copyLink;
        /// <summary>
        /// Called by Push just before sending, to re-read the table; a null return aborts the push.
        /// </summary>
        private readonly Func<Tuple<DataTable, List<string>, List<LinkRow>>?>? refreshData;
        /// <summary>
        /// Takes the callback that receives the copy link; the Get copy link button is disabled
        /// when this is null.
        /// </summary>
        private readonly Action<Action<CopyParamLinkResult?>>? requestCopyLink;
        private Border hostTab;
        private Border linksTab;
        private Button worksetsButton;
        /// <summary>
        /// Matches names ending in a dot, four digits and .rvt, case-insensitively:
        /// "Tower.0003.rvt" is dropped from candidates, while "Tower.rvt" and "Tower.003.rvt" are
        /// kept.
        /// </summary>
        private static readonly Regex BackupFilePattern = new Regex(@"\.\d{4}\.rvt$", RegexOptions.IgnoreCase);

        public SyncWindow(DataTable data, List<string> parameterNames, List<LinkRow> rows, DeliveryPushHandler pushHandler, ExternalEvent pushEvent, CopyParamLinkResult? copyLink = null, Action<Action<CopyParamLinkResult?>>? requestCopyLink = null, Func<Window, int?>? modalAction = null, Func<Tuple<DataTable, List<string>, List<LinkRow>>?>? refreshData = null)
        {
            this.refreshData = refreshData;
            this.data = data;
            this.parameterNames = parameterNames;
            this.rows = rows;
            this.pushHandler = pushHandler;
            this.pushEvent = pushEvent;
            // An empty copy link result is normalised to null so that every later check can simply
            // test for null.
            this.copyLink = copyLink != null && copyLink.Plans.Count > 0 ? copyLink : null;
            this.requestCopyLink = requestCopyLink;
            this.dialog = new MessageDialog(this, "RVT 管理", "RVT", Lang.T("RVT 管理", "RVT manager"), string.Empty, 900, 880);
            // Shrinks the window to fit the screen's work area with 20 units to spare; any failure
            // keeps the default height.
            try { Height = Math.Min(Height, SystemParameters.WorkArea.Height - 20); } catch { }

            this.scanFolderBox = this.dialog.CreateTextBox();
            // Registry values restore the last used folders; when no export folder was saved, the
            // desktop is used instead.
            this.scanFolderBox.Text = ReadSetting("BackupDir");
            this.exportDirBox = this.dialog.CreateTextBox();
            this.exportDirBox.Text = ReadSetting("ExportOutDir");
            if (string.IsNullOrWhiteSpace(this.exportDirBox.Text))
            {
                this.exportDirBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }

            Grid folderGrid = new Grid { Margin = new Thickness(8, 6, 8, 8) };
            folderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            folderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(21) });
            folderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            StackPanel scanPanel = new StackPanel();
            scanPanel.Children.Add(this.CreateSectionTitle(Lang.T("扫描文件夹", "Scan folder")));
            scanPanel.Children.Add(CreatePathRow(this.scanFolderBox, this.dialog.CreateSecondaryButton(Lang.T("选择", "Browse"), this.OnBrowseScanFolder, 70)));
            Button scanButton = this.dialog.CreatePrimaryButton(Lang.T("计算连接", "Calculate"), this.OnScanClick, 120);
            scanButton.Height = 30;
            scanButton.HorizontalAlignment = HorizontalAlignment.Left;
            // The option starts checked only when the saved value is exactly "1", which is what
            // OnLatestOnlyClick writes for checked.
            this.latestOnlyBox = this.CreateCheckBox(Lang.T("每个文件夹只取最新", "Latest per folder"), ReadSetting("LatestPerFolder") == "1");
            this.latestOnlyBox.Margin = new Thickness(14, 0, 0, 0);
            this.latestOnlyBox.VerticalAlignment = VerticalAlignment.Center;
            this.latestOnlyBox.Click += this.OnLatestOnlyClick;
            StackPanel scanActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            scanActions.Children.Add(scanButton);
            scanActions.Children.Add(this.latestOnlyBox);
            scanPanel.Children.Add(scanActions);
            folderGrid.Children.Add(scanPanel);
            Border divider = new Border { Width = 1, Margin = new Thickness(10, 0, 10, 0) };
            divider.SetResourceReference(Border.BackgroundProperty, "App.Theme.Border");
            Grid.SetColumn(divider, 1);
            folderGrid.Children.Add(divider);
            StackPanel exportPanel = new StackPanel();
            exportPanel.Children.Add(this.CreateSectionTitle(Lang.T("导出目录", "Export folder")));
            exportPanel.Children.Add(CreatePathRow(this.exportDirBox, this.dialog.CreateSecondaryButton(Lang.T("选择", "Browse"), this.OnBrowseExportDir, 70), this.dialog.CreateSecondaryButton(Lang.T("打开", "Open"), this.OnOpenExportDir, 70)));
            Grid.SetColumn(exportPanel, 2);
            folderGrid.Children.Add(exportPanel);
            this.dialog.AddRow(this.dialog.WrapInCard(folderGrid, null), false);

            StackPanel matchPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 10, 0, 0) };
            TextBlock matchLabel = this.dialog.CreateBodyText(Lang.T("匹配依据：", "Match by:"), 12);
            matchLabel.Margin = new Thickness(0, 0, 12, 0);
            matchPanel.Children.Add(matchLabel);
            this.nameMatchBox = this.CreateCheckBox(Lang.T("名称", "Name"), true);
            this.sizeMatchBox = this.CreateCheckBox(Lang.T("大小", "Size"), true);
            this.dateMatchBox = this.CreateCheckBox(Lang.T("日期", "Date"), true);
            foreach (CheckBox option in new[] { this.nameMatchBox, this.sizeMatchBox, this.dateMatchBox })
            {
                option.Margin = new Thickness(0, 0, 14, 0);
                option.Click += this.OnMatchOptionClick;
                matchPanel.Children.Add(option);
            }
            this.dialog.AddRow(matchPanel, false);

            this.grid = this.BuildGrid();
            // The host tab starts selected only when no link rows exist (including an empty list);
            // otherwise the linked models tab is shown first.
            this.showHost = !this.rows.Any(r => !r.IsHost);
            this.grid.ItemsSource = this.VisibleRows;
            Border tabStrip = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(3), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
            tabStrip.SetResourceReference(Border.BorderBrushProperty, "App.Theme.Border");
            tabStrip.SetResourceReference(Border.BackgroundProperty, "App.Theme.HoverBackground");
            StackPanel tabPanel = new StackPanel { Orientation = Orientation.Horizontal };
            tabStrip.Child = tabPanel;
            // The counts on the tabs are fixed here and are not updated when rows change later.
            this.hostTab = this.CreateTab(Lang.T("主模型", "Host model"), this.rows.Count(r => r.IsHost), true);
            this.linksTab = this.CreateTab(Lang.T("连接模型", "Linked models"), this.rows.Count(r => !r.IsHost), false);
            tabPanel.Children.Add(this.hostTab);
            tabPanel.Children.Add(this.linksTab);
            Grid tabGrid = new Grid();
            tabGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tabGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tabGrid.Children.Add(tabStrip);
            // The filter text for each row is its link name plus the chosen local file's name, so
            // either name can be searched.
            FrameworkElement filterBox = ItemsFilterHelper.CreateFilterBox(this.grid, item => item is LinkRow row ? row.LinkName + " · " + row.Local?.Name : string.Empty, 260);
            filterBox.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetColumn(filterBox, 1);
            tabGrid.Children.Add(filterBox);
            this.dialog.AddRow(tabGrid, false);
            // Runs after both tabs and the grid's columns exist, so it can style the selected tab
            // and rename the second column for the current tab.
            this.UpdateTabs();
            Border gridCard = this.dialog.WrapInCard(this.grid, null);
            gridCard.Margin = new Thickness(0, 8, 0, 0);
            this.dialog.AddRow(gridCard, true);

            StackPanel selectPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 8, 0, 0) };
            this.summaryText = this.dialog.CreateBodyText(string.Empty, 12);
            selectPanel.Children.Add(this.summaryText);
            Button selectAllButton = this.dialog.CreateSecondaryButton(Lang.T("全选", "Select all"), this.OnSelectAll, 64);
            Button selectNoneButton = this.dialog.CreateSecondaryButton(Lang.T("全不选", "Select none"), this.OnSelectNone, 64);
            selectAllButton.Height = selectNoneButton.Height = 26;
            selectAllButton.Margin = new Thickness(10, 0, 4, 0);
            selectPanel.Children.Add(selectAllButton);
            selectPanel.Children.Add(selectNoneButton);
            this.dialog.AddRow(selectPanel, false);

            StackPanel scopePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 10, 0, 0) };
            TextBlock scopeLabel = this.dialog.CreateBodyText(Lang.T("推送范围：", "Push scope:"), 12);
            scopeLabel.Margin = new Thickness(0, 0, 12, 0);
            scopeLabel.VerticalAlignment = VerticalAlignment.Center;
            scopePanel.Children.Add(scopeLabel);
            string scope = ReadSetting("PushScope");
            // Saved scope "host" checks only the host box, "all" checks both, and any other value,
            // including an unset one, checks only the linked models box.
            this.hostScopeBox = this.CreateCheckBox(Lang.T("主模型", "Host model"), scope == "host" || scope == "all");
            this.linkScopeBox = this.CreateCheckBox(Lang.T("连接模型", "Linked models"), scope != "host");
            foreach (CheckBox scopeBox in new[] { this.hostScopeBox, this.linkScopeBox })
            {
                scopeBox.Margin = new Thickness(0, 3, 16, 3);
                scopeBox.Click += this.OnScopeClick;
                scopePanel.Children.Add(scopeBox);
            }
            this.dialog.AddRow(scopePanel, false);

            StackPanel backupPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            this.backupBox = this.CreateCheckBox(Lang.T("备份", "Backup"), true);
            this.sortedBackupBox = this.CreateCheckBox(Lang.T("栏目化备份", "Column backup"), false);
            this.sortedBackupBox.Margin = new Thickness(14, 3, 0, 3);
            // Handling only Checked makes the two backup options mutually exclusive while still
            // letting both be off; Push maps plain backup to mode 1, column backup to 2 and
            // neither to 0.
            this.backupBox.Checked += this.OnBackupChecked;
            this.sortedBackupBox.Checked += this.OnSortedBackupChecked;
            backupPanel.Children.Add(this.backupBox);
            backupPanel.Children.Add(this.sortedBackupBox);
            this.worksetsButton = this.dialog.CreateSecondaryButton(string.Empty, this.OnWorksetsClick, 120);
            this.worksetsButton.Height = 26;
            this.worksetsButton.Margin = new Thickness(18, 0, 0, 0);
            backupPanel.Children.Add(this.worksetsButton);
            this.UpdateWorksetButton();
            this.dialog.AddRow(backupPanel, false);

            StackPanel copyLinkPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            // Starts checked only when a copy link with plans was passed in.
            this.copyLinkBox = this.CreateCheckBox(Lang.T("生成复制链接", "Generate copy link"), this.copyLink != null);
            this.copyLinkBox.VerticalAlignment = VerticalAlignment.Center;
            copyLinkPanel.Children.Add(this.copyLinkBox);
            Button copyLinkButton = this.dialog.CreateSecondaryButton(Lang.T("获取复制链接", "Get copy link"), this.OnCopyLinkClick, 90);
            copyLinkButton.Height = 26;
            copyLinkButton.Margin = new Thickness(10, 0, 0, 0);
            copyLinkButton.Background = new SolidColorBrush(Color.FromRgb(237, 228, 255));
            copyLinkButton.Foreground = new SolidColorBrush(Color.FromRgb(91, 33, 182));
            // Without a requestCopyLink callback there is no way to fetch a copy link, so the
            // button is disabled.
            copyLinkButton.IsEnabled = this.requestCopyLink != null;
            copyLinkPanel.Children.Add(copyLinkButton);
            this.copyLinkText = this.dialog.CreateBodyText(string.Empty, 11.5);
            this.copyLinkText.Margin = new Thickness(10, 0, 0, 0);
            this.copyLinkText.TextTrimming = TextTrimming.CharacterEllipsis;
            this.copyLinkText.MaxWidth = 460;
            copyLinkPanel.Children.Add(this.copyLinkText);
            this.dialog.AddRow(copyLinkPanel, false);
            // Must run after copyLinkBox exists, because it disables and unchecks the box when no
            // copy link is present.
            this.UpdateCopyLinkText();

            this.dialog.AddButtonBar(new[]
            {
                this.dialog.CreatePrimaryButton(Lang.T("推送", "Push"), this.OnPushClick, 100),
                this.dialog.CreateSecondaryButton(Lang.T("取消", "Cancel"), this.OnCancelClick, 80)
            });
            // Checking a row or changing its local file refreshes the summary through
            // OnRowPropertyChanged.
            foreach (LinkRow row in this.rows)
            {
                row.PropertyChanged += this.OnRowPropertyChanged;
            }
            this.UpdateSummary();
            // A saved scan folder that still exists is scanned automatically, deferred until the
            // window has loaded so the scan happens once it is shown.
            if (!string.IsNullOrWhiteSpace(this.scanFolderBox.Text) && Directory.Exists(this.scanFolderBox.Text))
            {
                Loaded += this.OnLoaded;
            }
        }

        private TextBlock CreateSectionTitle(string text)
        {
            TextBlock title = this.dialog.CreateBodyText(text, 12);
            title.FontWeight = FontWeights.SemiBold;
            title.Margin = new Thickness(0, 0, 0, 6);
            return title;
        }

        /// <summary>
        /// Puts the text box in a star column and appends one auto-sized column per button, so any
        /// number of buttons line up after the box.
        /// </summary>
        private static Grid CreatePathRow(TextBox box, params Button[] buttons)
        {
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(box);
            // The tooltip mirrors the text so that long paths cut off in the box can still be
            // read.
            box.ToolTip = box.Text;
            box.TextChanged += (s, e) => box.ToolTip = box.Text;
            foreach (Button button in buttons)
            {
                // Each new column is last, so Count - 1 is that button's column index: the first
                // button goes to column 1, the second to column 2.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                button.Height = 30;
                button.Margin = new Thickness(6, 0, 0, 0);
                Grid.SetColumn(button, row.ColumnDefinitions.Count - 1);
                row.Children.Add(button);
            }
            return row;
        }

        /// <summary>
        /// Builds a clickable tab whose label shows its text and a row count; isHostTab decides
        /// which row set the tab selects.
        /// </summary>
        private Border CreateTab(string text, int count, bool isHostTab)
        {
            TextBlock label = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
            label.Inlines.Add(new System.Windows.Documents.Run(text));
            // The count is a separate, smaller run of text after two spaces.
            label.Inlines.Add(new System.Windows.Documents.Run("  " + count) { FontSize = 11.5 });
            Border tab = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(16, 5, 16, 5), Cursor = Cursors.Hand };
            tab.Child = label;
            tab.MinWidth = 96;
            tab.MouseLeftButtonUp += (s, e) =>
            {
                // Clicking the tab that is already selected does nothing.
                if (this.showHost == isHostTab)
                {
                    return;
                }
                try
                {
                    // Commits any open cell edit before ItemsSource is replaced, so a choice made
                    // in the combo box reaches its row first; failures are ignored.
                    this.grid.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch { }
                this.showHost = isHostTab;
                this.UpdateTabs();
                this.grid.ItemsSource = this.VisibleRows;
                this.UpdateSummary();
            };
            return tab;
        }

        /// <summary>
        /// Restyles both tabs from showHost and renames the second grid column to match; tolerates
        /// being called before the tabs or grid columns exist.
        /// </summary>
        private void UpdateTabs()
        {
            foreach (Border tab in new[] { this.hostTab, this.linksTab })
            {
                if (tab == null)
                {
                    continue;
                }
                // A tab counts as selected when whether it is the host tab agrees with showHost.
                bool selected = (tab == this.hostTab) == this.showHost;
                TextBlock label = (TextBlock)tab.Child;
                label.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
                if (selected)
                {
                    tab.SetResourceReference(Border.BackgroundProperty, "App.Theme.SelectedBackground");
                    label.SetResourceReference(TextBlock.ForegroundProperty, "App.Theme.Foreground");
                }
                else
                {
                    tab.Background = Brushes.Transparent;
                    label.SetResourceReference(TextBlock.ForegroundProperty, "App.Theme.SecondaryForeground");
                }
            }
            // Column 1 is the link file column built in BuildGrid; it reads "Host model" on the
            // host tab.
            if (this.grid != null && this.grid.Columns.Count > 1)
            {
                this.grid.Columns[1].Header = this.showHost ? Lang.T("主模型", "Host model") : Lang.T("连接文件", "Link file");
            }
        }

        /// <summary>
        /// Returns a new list on every call, so the grid only shows changes when ItemsSource is
        /// assigned again.
        /// </summary>
        private List<LinkRow> VisibleRows => this.rows.Where(r => r.IsHost == this.showHost).ToList();

        /// <summary>
        /// Decides from the push scope check boxes whether a row may be pushed: host rows follow
        /// the host box and link rows the linked models box.
        /// </summary>
        private bool IsScopeIncluded(LinkRow row)
        {
            // Before the scope boxes have been created every row counts as in scope.
            if (this.hostScopeBox == null)
            {
                return true;
            }
            if (!row.IsHost)
            {
                return this.linkScopeBox.IsChecked == true;
            }
            return this.hostScopeBox.IsChecked == true;
        }

        /// <summary>
        /// The setting is a newline-separated list; empty entries are dropped and names compare
        /// case-sensitively, so "A\n\nB" gives the set {A, B}.
        /// </summary>
        private static HashSet<string> LoadSkippedWorksets()
        {
            return new HashSet<string>(ReadSetting("SkipedWorksets").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        }

        /// <summary>
        /// Shows the number of skipped worksets on the button, or a plain prompt when none are
        /// saved.
        /// </summary>
        private void UpdateWorksetButton()
        {
            int count = LoadSkippedWorksets().Count;
            this.worksetsButton.Content = count != 0
                ? Lang.T($"跳过工作集（{count}）", $"Skipped worksets ({count})")
                : Lang.T("跳过工作集…", "Skip worksets…");
        }

        /// <summary>
        /// Sends the local files of the current selection to the push handler to read their
        /// worksets; the answer comes back through OnWorksetsScanned.
        /// </summary>
        private void ScanWorksets()
        {
            try
            {
                this.grid.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch { }
            // Uses the same selection rule as Push (checked, matched and in scope) and removes
            // paths that differ only in case.
            List<string> paths = this.rows.Where(r => r.IsChecked && r.Local != null && this.IsScopeIncluded(r)).Select(r => r.Local.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (paths.Count == 0)
            {
                Msg.Notify(this, Lang.T("请先勾选已匹配本地文件的连接", "Please check the links that have a local file"), "RVT 管理");
                return;
            }
            // Disabled until OnWorksetsScanned re-enables it, so a second scan cannot be queued
            // while one is pending.
            this.worksetsButton.IsEnabled = false;
            this.pushHandler.OnWorksets = this.OnWorksetsScanned;
            this.pushHandler.ScanPaths = paths;
            // The callback and paths are set on the handler before the event is raised, because
            // the handler reads them when it runs.
            SafeEvent.RaiseQueued(this.pushEvent);
        }

        private CheckBox CreateCheckBox(string text, bool isChecked)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Content = text;
            checkBox.IsChecked = isChecked;
            checkBox.Margin = new Thickness(2, 3, 0, 3);
            checkBox.FontSize = 12.5;
            checkBox.VerticalContentAlignment = VerticalAlignment.Center;
            checkBox.SetResourceReference(Control.ForegroundProperty, "App.Theme.Foreground");
            return checkBox;
        }

        /// <summary>
        /// Builds the row grid with seven columns in a fixed order: check, link file, arrow, local
        /// file, modified time, row count and match badge; UpdateTabs relies on the link file
        /// column being at index 1.
        /// </summary>
        private DataGrid BuildGrid()
        {
            DataGrid dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserReorderColumns = false,
                CanUserSortColumns = false,
                CanUserResizeRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HeadersVisibility = DataGridHeadersVisibility.Column
            };
            dataGrid.BorderThickness = new Thickness(0);
            dataGrid.Background = Brushes.Transparent;
            dataGrid.FontSize = 12;
            dataGrid.RowHeight = 30;
            dataGrid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "App.Theme.Border");
            dataGrid.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty, "App.Theme.Border");
            dataGrid.SetResourceReference(Control.ForegroundProperty, "App.Theme.Foreground");
            // With horizontal scrolling off, the star-sized columns share the visible width
            // instead of growing past it.
            ScrollViewer.SetHorizontalScrollBarVisibility(dataGrid, ScrollBarVisibility.Disabled);

            Style rowStyle = new Style(typeof(DataGridRow));
            rowStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            Trigger rowSelected = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            rowSelected.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("App.Theme.SelectedBackground")));
            rowStyle.Triggers.Add(rowSelected);
            Trigger rowHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            rowHover.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("App.Theme.RowHoverBackground")));
            rowStyle.Triggers.Add(rowHover);
            dataGrid.RowStyle = rowStyle;

            Style cellStyle = new Style(typeof(DataGridCell));
            cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("App.Theme.Foreground")));
            cellStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            Trigger cellSelected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            cellSelected.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            cellSelected.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("App.Theme.Foreground")));
            cellStyle.Triggers.Add(cellSelected);
            dataGrid.CellStyle = cellStyle;

            Style headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("App.Theme.HoverBackground")));
            headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("App.Theme.SecondaryForeground")));
            headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("App.Theme.Border")));
            headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 6, 6, 6)));
            headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            dataGrid.ColumnHeaderStyle = headerStyle;

            // The check box binds two-way to LinkRow.IsChecked and updates on every click, so the
            // summary changes at once.
            FrameworkElementFactory checkFactory = new FrameworkElementFactory(typeof(CheckBox));
            checkFactory.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            checkFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            checkFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            dataGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "✓",
                Width = new DataGridLength(40),
                CanUserResize = false,
                CellTemplate = new DataTemplate { VisualTree = checkFactory }
            });

            // Shows the link name with the full link path as its tooltip.
            dataGrid.Columns.Add(CreateTextColumn(Lang.T("连接文件", "Link file"), "LinkName", new DataGridLength(1, DataGridLengthUnitType.Star), "LinkPath", 1));

            FrameworkElementFactory arrowFactory = new FrameworkElementFactory(typeof(TextBlock));
            arrowFactory.SetValue(TextBlock.TextProperty, "→");
            arrowFactory.SetValue(TextBlock.FontSizeProperty, 14.0);
            arrowFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            arrowFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            arrowFactory.SetResourceReference(TextBlock.ForegroundProperty, "App.Theme.SecondaryForeground");
            dataGrid.Columns.Add(new DataGridTemplateColumn
            {
                Width = new DataGridLength(28),
                CanUserResize = false,
                IsReadOnly = true,
                CellTemplate = new DataTemplate { VisualTree = arrowFactory }
            });

            // The read-only view of the local file cell: the chosen file's name, dimmed when none
            // is chosen.
            FrameworkElementFactory localFactory = new FrameworkElementFactory(typeof(TextBlock));
            localFactory.SetBinding(TextBlock.TextProperty, new Binding("LocalText") { Mode = BindingMode.OneWay });
            localFactory.SetBinding(UIElement.OpacityProperty, new Binding("LocalOpacity") { Mode = BindingMode.OneWay });
            localFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            localFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            localFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
            // The editing view is a combo box listing the row's ranked Options and bound two-way
            // to Local.
            FrameworkElementFactory comboFactory = new FrameworkElementFactory(typeof(ComboBox));
            comboFactory.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Options"));
            comboFactory.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding("Local") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // Opening the drop-down as soon as the cell enters edit mode lets one click on the
            // cell show the choices.
            comboFactory.SetValue(ComboBox.IsDropDownOpenProperty, true);
            comboFactory.SetValue(Control.FontSizeProperty, 12.0);
            // Commits the row edit as soon as a file is picked, so Local updates and the summary
            // and badge refresh without leaving the cell.
            comboFactory.AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new SelectionChangedEventHandler((sender, e) =>
            {
                ComboBox comboBox = sender as ComboBox;
                // Selection changes raised before the combo box has loaded, such as the first
                // binding of Local, are ignored.
                if (comboBox == null || !comboBox.IsLoaded)
                {
                    return;
                }
                try
                {
                    dataGrid.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch { }
            }));
            // The 1.3 star width makes this column somewhat wider than the link file column.
            dataGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = Lang.T("本地文件", "Local file"),
                Width = new DataGridLength(1.3, DataGridLengthUnitType.Star),
                CellTemplate = new DataTemplate { VisualTree = localFactory },
                CellEditingTemplate = new DataTemplate { VisualTree = comboFactory }
            });

            // Modified time and row count are shown at 0.7 opacity as secondary details.
            dataGrid.Columns.Add(CreateTextColumn(Lang.T("修改时间", "Modified"), "Modified", new DataGridLength(128), null, 0.7));
            dataGrid.Columns.Add(CreateTextColumn(Lang.T("行数", "Rows"), "CountText", new DataGridLength(72), null, 0.7));

            // The match badge is a coloured rounded border whose background and text come from the
            // row's MatchColor and MatchLabel.
            FrameworkElementFactory badgeFactory = new FrameworkElementFactory(typeof(Border));
            badgeFactory.SetBinding(Border.BackgroundProperty, new Binding("MatchColor") { Mode = BindingMode.OneWay });
            badgeFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            badgeFactory.SetValue(Border.PaddingProperty, new Thickness(6, 2, 6, 2));
            badgeFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            badgeFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            FrameworkElementFactory badgeTextFactory = new FrameworkElementFactory(typeof(TextBlock));
            badgeTextFactory.SetBinding(TextBlock.TextProperty, new Binding("MatchLabel") { Mode = BindingMode.OneWay });
            badgeTextFactory.SetValue(TextBlock.ForegroundProperty, Brushes.White);
            badgeTextFactory.SetValue(TextBlock.FontSizeProperty, 11.5);
            badgeTextFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            badgeFactory.AppendChild(badgeTextFactory);
            dataGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = Lang.T("匹配度", "Match"),
                Width = new DataGridLength(84),
                CanUserResize = false,
                IsReadOnly = true,
                CellTemplate = new DataTemplate { VisualTree = badgeFactory }
            });
            return dataGrid;
        }

        /// <summary>
        /// Builds a read-only, ellipsis-trimmed text column bound to path, with an optional tooltip
        /// binding and a fixed opacity.
        /// </summary>
        private static DataGridTemplateColumn CreateTextColumn(string header, string path, DataGridLength width, string? toolTipPath, double opacity = 1)
        {
            FrameworkElementFactory textFactory = new FrameworkElementFactory(typeof(TextBlock));
            textFactory.SetBinding(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay });
            if (toolTipPath != null)
            {
                textFactory.SetBinding(FrameworkElement.ToolTipProperty, new Binding(toolTipPath) { Mode = BindingMode.OneWay });
            }
            textFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            textFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            textFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
            textFactory.SetValue(UIElement.OpacityProperty, opacity);
            return new DataGridTemplateColumn { Header = header, Width = width, IsReadOnly = true, CellTemplate = new DataTemplate { VisualTree = textFactory } };
        }

        /// <summary>
        /// Checks the folder, saves it, collects all .rvt and .kmz files below it and rebuilds the
        /// candidate list; an invalid folder or scan error only shows a message.
        /// </summary>
        private void ScanFolder()
        {
            string folder = (this.scanFolderBox.Text ?? string.Empty).Trim();
            if (folder.Length == 0 || !Directory.Exists(folder))
            {
                Msg.Notify(this, Lang.T("请先选择一个有效的扫描文件夹", "Please select a valid scan folder"), "RVT 管理");
                return;
            }
            // The folder is saved before scanning, so it is remembered even if the scan fails.
            WriteSetting("BackupDir", folder);
            List<string> files;
            try
            {
                // RVT files come first and KMZ files after; BuildCandidates re-sorts them anyway.
                files = SafeScan.FilesWithProgress(folder, "*.rvt").Concat(SafeScan.FilesWithProgress(folder, "*.kmz")).ToList();
            }
            catch (Exception ex)
            {
                Msg.Notify(this, ex.Message, "RVT 管理");
                return;
            }
            // The raw list and its root are cached so the latest-per-folder option can be toggled
            // without scanning the disk again.
            this.scannedFiles = files;
            this.scanRoot = folder;
            this.BuildCandidates();
        }

        /// <summary>
        /// Turns the cached scan into the sorted candidate list and then reruns matching.
        /// </summary>
        private void BuildCandidates()
        {
            string root = this.scanRoot ?? string.Empty;
            // Backup copies matched by BackupFilePattern are dropped before any other step.
            List<string> files = this.scannedFiles.Where(f => !BackupFilePattern.IsMatch(f)).ToList();
            if (this.latestOnlyBox.IsChecked == true)
            {
                // Applied after backup files are gone, so a backup copy can never be taken as a
                // folder's latest file.
                files = PerFolder.Latest(files);
            }
            // Sorted by file name only, in natural order, so the folder does not affect the order.
            this.candidates = files.OrderBy(f => Path.GetFileName(f), NaturalComparer.Default).Select(f =>
            {
                string directory = Path.GetDirectoryName(f) ?? string.Empty;
                // For root "D:\Models" and file "D:\Models\A\B\x.rvt", the directory
                // "D:\Models\A\B" loses its first 9 characters and the leading backslash, giving
                // "A\B" and the name "x.rvt  · A\B"; files directly in the root get no suffix.
                string subFolder = directory.Length > root.Length ? directory.Substring(root.Length).TrimStart('\\') : string.Empty;
                string modified = string.Empty;
                try
                {
                    // If the time cannot be read, the modified text stays empty.
                    modified = File.GetLastWriteTime(f).ToString("yyyy-MM-dd HH:mm");
                }
                catch { }
                return new CandidateFile
                {
                    FilePath = f,
                    ModifiedText = modified,
                    Name = Path.GetFileName(f) + (subFolder.Length > 0 ? "  · " + subFolder : string.Empty)
                };
            }).ToList();
            this.MatchCandidates();
        }

        /// <summary>
        /// Ranks candidates for every row and then gives each row a best file that no other row has
        /// taken; rerunning it replaces any manual choice and check state.
        /// </summary>
        private void MatchCandidates()
        {
            // Guards against being called before the match option boxes exist.
            if (this.nameMatchBox == null)
            {
                return;
            }
            bool includeName = this.nameMatchBox.IsChecked == true;
            bool includeSize = this.sizeMatchBox.IsChecked == true;
            bool includeDate = this.dateMatchBox.IsChecked == true;
            foreach (LinkRow row in this.rows)
            {
                string linkBaseName = BaseName(row.LinkName);
                // Each row gets its own copies of the candidates carrying that row's match result,
                // keeps only those with a non-default match kind, and sorts them by the
                // IsAcceptable value (lower first), then higher score, longer subsequence and
                // shorter base name.
                List<CandidateFile> ordered = this.candidates
                    .Select(c => new CandidateFile
                    {
                        FilePath = c.FilePath,
                        Name = c.Name,
                        ModifiedText = c.ModifiedText,
                        MatchInfo = FuzzyMatch.Match(linkBaseName, BaseName(c.FilePath), includeName, includeSize, includeDate)
                    })
                    .Where(c => c.MatchInfo.Kind != default)
                    .OrderBy(c => FuzzyMatch.IsAcceptable(c.MatchInfo.Kind))
                    .ThenByDescending(c => c.MatchInfo.Score)
                    .ThenByDescending(c => c.MatchInfo.SubsequenceLength)
                    .ThenBy(c => BaseName(c.FilePath).Length)
                    .ToList();
                // FuzzyMatch.Order receives the acceptability, score and path selectors and
                // produces the final option list shown in the combo box.
                row.Options = FuzzyMatch.Order(ordered, c => FuzzyMatch.IsAcceptable(c.MatchInfo.Kind), c => c.MatchInfo.Score, c => c.FilePath);
            }
            // Paths already given to a row, compared case-insensitively, so automatic matching
            // never assigns one file to two rows.
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Rows whose best option ranks highest choose first; rows with no options sort last
            // through int.MaxValue.
            foreach (LinkRow row in this.rows
                .OrderBy(r => r.Options.Count != 0 ? FuzzyMatch.IsAcceptable(r.Options[0].MatchInfo.Kind) : int.MaxValue)
                .ThenByDescending(r => r.Options.Count != 0 ? r.Options[0].MatchInfo.Score : 0))
            {
                // A row whose options are all taken gets no file.
                CandidateFile first = row.Options.FirstOrDefault(c => !used.Contains(c.FilePath));
                if (first != null)
                {
                    used.Add(first.FilePath);
                }
                // Setting Local also checks the row when a file was found and unchecks it when
                // not.
                row.Local = first;
            }
            // Clearing ItemsSource first forces the grid to rebuild from the new visible list.
            this.grid.ItemsSource = null;
            this.grid.ItemsSource = this.VisibleRows;
            this.UpdateSummary();
        }

        /// <summary>
        /// The copy link currently held, which can differ from the one passed to the constructor
        /// after Get copy link is used.
        /// </summary>
        public CopyParamLinkResult? CopyLink => this.copyLink;

        /// <summary>
        /// Shows how many copy-link plans are loaded and their names, and ties the check box's
        /// enabled state to having a copy link.
        /// </summary>
        private void UpdateCopyLinkText()
        {
            if (this.copyLinkText == null)
            {
                return;
            }
            this.copyLinkText.Text = this.copyLink != null
                ? Lang.T($"已导入参数复制链接，共 {this.copyLink.Plans.Count} 条：", $"{this.copyLink.Plans.Count} copy-link plan(s): ") + string.Join("、", this.copyLink.Plans.Select(p => p.Name))
                : Lang.T("未导入参数复制链接", "No parameter copy link imported");
            // The tooltip lists every plan name on its own line, which helps when the single line
            // of text is cut off.
            this.copyLinkText.ToolTip = this.copyLink == null ? null : string.Join("\n", this.copyLink.Plans.Select(p => "• " + p.Name));
            // Without a copy link the box is disabled and unchecked, so Push never sends one.
            this.copyLinkBox.IsEnabled = this.copyLink != null;
            if (this.copyLink == null)
            {
                this.copyLinkBox.IsChecked = false;
            }
        }

        /// <summary>
        /// Returns the file name without its extension; null or a path that makes the call throw
        /// gives an empty string.
        /// </summary>
        private static string BaseName(string path)
        {
            try { return Path.GetFileNameWithoutExtension(path ?? string.Empty) ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// The visible and matched counts cover the current tab only, while the checked count spans
        /// every row in scope; with 2 checked host rows and the links tab open, the checked count
        /// includes them.
        /// </summary>
        private void UpdateSummary()
        {
            if (this.summaryText == null)
            {
                return;
            }
            List<LinkRow> visible = this.VisibleRows;
            int matched = visible.Count(r => r.Local != null);
            // Uses the same rule as Push, so the checked count matches what would be sent.
            int selected = this.rows.Count(r => r.IsChecked && r.Local != null && this.IsScopeIncluded(r));
            string zh = $"{(this.showHost ? "主模型" : "连接文件")} · {visible.Count} 个，已匹配 {matched} 个，已勾选 {selected} 个";
            string en = $"{visible.Count} · {(this.showHost ? "host row(s)" : "link(s)")}, {matched} matched, {selected} checked";
            this.summaryText.Text = Lang.T(zh, en);
        }

        /// <summary>
        /// Validates the selection, optionally refreshes the table data, fills the push handler and
        /// raises the push event, then closes the window; any failed check leaves the window open.
        /// </summary>
        private void Push()
        {
            try
            {
                // Commits a pending combo box choice so the selection below sees it.
                this.grid.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch { }
            this.UpdateSummary();
            // Only checked rows with a local file and within the push scope are sent.
            List<LinkRow> selected = this.rows.Where(r => r.IsChecked && r.Local != null && this.IsScopeIncluded(r)).ToList();
            // Both boxes save "all", only host saves "host", and anything else, including neither
            // box, saves "links".
            WriteSetting("PushScope", this.hostScopeBox.IsChecked == true ? (this.linkScopeBox.IsChecked == true ? "all" : "host") : "links");
            if (selected.Count == 0)
            {
                Msg.Notify(this, Lang.T("请先勾选已匹配本地文件的连接", "Please check the links that have a local file"), "RVT 管理");
                return;
            }
            // A manual choice in the combo box can give two rows the same file; such selections
            // are refused and each shared file is listed with its links.
            List<IGrouping<string, LinkRow>> duplicates = selected.GroupBy(r => r.Local.FilePath, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToList();
            if (duplicates.Count > 0)
            {
                Msg.Notify(this, Lang.T("以下本地文件被多个连接使用：\n", "The following local files are used by more than one link:\n") + string.Join("\n", duplicates.Select(g => "• " + Path.GetFileName(g.Key) + "  ←  " + string.Join("、", g.Select(r => r.LinkName)))), "RVT 管理");
                return;
            }
            // A blank export folder is not saved, but the blank value is still passed to the
            // handler.
            string outDir = (this.exportDirBox.Text ?? string.Empty).Trim();
            if (outDir.Length > 0)
            {
                WriteSetting("ExportOutDir", outDir);
            }
            // The refresh replaces the data table and parameter names and updates each row's data
            // rows in place, so the existing selection list keeps referring to the same row
            // objects.
            if (this.refreshData != null)
            {
                Tuple<DataTable, List<string>, List<LinkRow>>? fresh = this.refreshData();
                if (fresh == null)
                {
                    Msg.Notify(this, Lang.T("无法读取参数数据", "Could not read the parameter data"), "RVT 管理");
                    return;
                }
                this.data = fresh.Item1;
                this.parameterNames = fresh.Item2;
                // Host rows match on a fixed key; link rows match on their path, or their name
                // when the path is null.
                Func<LinkRow, string> keyOf = r => !r.IsHost ? (r.LinkPath ?? r.LinkName ?? string.Empty) : "<host>";
                // When several fresh rows share a key, ignoring case, only the first is used.
                Dictionary<string, LinkRow> freshRows = fresh.Item3.GroupBy(keyOf, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                foreach (LinkRow row in this.rows)
                {
                    // A row not found in the fresh data gets an empty row list and is dropped from
                    // the selection below.
                    if (freshRows.TryGetValue(keyOf(row), out LinkRow match))
                    {
                        row.Rows = match.Rows;
                        // The instance id is replaced only by a known value (zero or more); -1 in
                        // the fresh row keeps the old id.
                        if (match.LinkInstanceId >= 0)
                        {
                            row.LinkInstanceId = match.LinkInstanceId;
                        }
                    }
                    else
                    {
                        // Keeps the row in the grid but with nothing to write.
                        row.Rows = new List<DataRow>();
                    }
                }
                // After the refresh, links with no data rows are left out; when none remain,
                // nothing is pushed.
                selected = selected.Where(r => r.Rows.Count > 0).ToList();
                if (selected.Count == 0)
                {
                    Msg.Notify(this, Lang.T("所选连接没有要写入的行", "The selected links have no rows to write"), "RVT 管理");
                    return;
                }
            }
            // Skipped worksets are read from the registry at push time, so picks made in this
            // window are included.
            this.pushHandler.SkipWorksets = LoadSkippedWorksets();
            this.pushHandler.Data = this.data;
            this.pushHandler.ParameterNames = this.parameterNames;
            // One pair per selected row, joining the model's data rows to the chosen local file.
            this.pushHandler.Pairs = selected.Select(r => new DeliveryPushHandler.Pair
            {
                LinkName = r.LinkName,
                LinkPath = r.LinkPath,
                LocalPath = r.Local.FilePath,
                Rows = r.Rows,
                AnyLinkInstId = r.LinkInstanceId,
                IsHost = r.IsHost
            }).ToList();
            this.pushHandler.SaveAndClose = true;
            this.pushHandler.SyncCentral = true;
            // Plain backup takes precedence over column backup if both are somehow checked;
            // neither gives mode 0.
            this.pushHandler.BackupMode = this.backupBox.IsChecked == true ? 1 : this.sortedBackupBox.IsChecked == true ? 2 : 0;
            this.pushHandler.SkipBlank = true;
            this.pushHandler.OutDir = outDir;
            // The copy link is only sent when its check box is ticked.
            this.pushHandler.CopyLink = this.copyLinkBox.IsChecked == true ? this.copyLink : null;
            this.pushHandler.OnDone = message =>
            {
                try { Msg.Notify(message ?? string.Empty, Lang.T("RVT 管理", "RVT manager")); } catch { }
            };
            // All handler properties are set before the event is raised; the window then closes
            // and the result arrives through OnDone.
            SafeEvent.RaiseQueued(this.pushEvent);
            Close();
        }

        /// <summary>
        /// Settings live under HKCU\Software\QUANOVIO. A missing key, a missing value, a non-string
        /// value or any error yields an empty string.
        /// </summary>
        private static string ReadSetting(string name)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    return key?.GetValue(name) as string ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Creates the key when missing and stores null as an empty string; any registry error is
        /// ignored.
        /// </summary>
        private static void WriteSetting(string name, string value)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key?.SetValue(name, value ?? string.Empty);
                }
            }
            catch { }
        }

        /// <summary>
        /// Groups table rows into one host row, holding every row not marked as linked, plus one
        /// row per linked model, sorted by name with the host first; expects an IsLinked column,
        /// while LinkPath, LinkName and LinkInstanceId are optional.
        /// </summary>
        internal static List<LinkRow> BuildLinkRows(DataTable table, string? hostName = null, string? hostPath = null)
        {
            Dictionary<string, LinkRow> byKey = new Dictionary<string, LinkRow>(StringComparer.OrdinalIgnoreCase);
            LinkRow? hostRow = null;
            foreach (DataRow row in table.Rows)
            {
                // A null, DBNull or false IsLinked value counts as a host row.
                if (!(row["IsLinked"] as bool?).GetValueOrDefault())
                {
                    if (hostRow == null)
                    {
                        hostRow = new LinkRow
                        {
                            IsHost = true,
                            LinkName = string.IsNullOrWhiteSpace(hostName) ? Lang.T("主模型", "Host model") : hostName,
                            LinkPath = hostPath,
                            Options = new List<CandidateFile>()
                        };
                    }
                    hostRow.Rows.Add(row);
                }
            }
            // Column checks are done once so missing optional columns simply read as null.
            bool hasLinkPath = table.Columns.Contains("LinkPath");
            bool hasLinkName = table.Columns.Contains("LinkName");
            bool hasInstanceId = table.Columns.Contains("LinkInstanceId");
            foreach (DataRow row in table.Rows)
            {
                if (!(row["IsLinked"] as bool?).GetValueOrDefault())
                {
                    continue;
                }
                // Values that are not strings, such as DBNull, read as null.
                string? linkPath = hasLinkPath ? row["LinkPath"] as string : null;
                string? linkName = hasLinkName ? row["LinkName"] as string : null;
                // A missing name is taken from the path's file name.
                if (string.IsNullOrWhiteSpace(linkName) && !string.IsNullOrWhiteSpace(linkPath))
                {
                    linkName = Path.GetFileName(linkPath);
                }
                // Rows are grouped by path when present, otherwise by name, ignoring case; rows
                // with neither are skipped.
                string? key = !string.IsNullOrWhiteSpace(linkPath) ? linkPath : linkName;
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }
                if (!byKey.TryGetValue(key, out LinkRow linkRow))
                {
                    // With a path, the displayed name is always the path's file name, even if the
                    // table gave a different name.
                    linkRow = new LinkRow
                    {
                        LinkName = !string.IsNullOrWhiteSpace(linkPath) ? Path.GetFileName(linkPath) : linkName,
                        LinkPath = linkPath,
                        Options = new List<CandidateFile>()
                    };
                    byKey[key] = linkRow;
                }
                // The first row with a convertible instance id sets it for the whole group; later
                // values and conversion errors are ignored.
                if (linkRow.LinkInstanceId < 0 && hasInstanceId && row["LinkInstanceId"] != DBNull.Value)
                {
                    try
                    {
                        linkRow.LinkInstanceId = Convert.ToInt64(row["LinkInstanceId"]);
                    }
                    catch { }
                }
                linkRow.Rows.Add(row);
            }
            // Link rows are ordered by name in natural order before the host row is put in front.
            List<LinkRow> result = byKey.Values.OrderBy(r => r.LinkName, NaturalComparer.Default).ToList();
            if (hostRow != null)
            {
                result.Insert(0, hostRow);
            }
            return result;
        }

        /// <summary>
        /// Picking a folder rescans at once; cancelling the picker leaves the box and candidates
        /// unchanged.
        /// </summary>
        private void OnBrowseScanFolder(object sender, RoutedEventArgs e)
        {
            string folder = ExplorerFolderPicker.Pick(Lang.T("选择扫描文件夹", "Select scan folder"), this.scanFolderBox.Text);
            if (!string.IsNullOrEmpty(folder))
            {
                this.scanFolderBox.Text = folder;
                this.ScanFolder();
            }
        }

        private void OnScanClick(object sender, RoutedEventArgs e)
        {
            this.ScanFolder();
        }

        /// <summary>
        /// Saves the option and rebuilds candidates from the cached scan without rescanning; before
        /// the first scan only the setting changes.
        /// </summary>
        private void OnLatestOnlyClick(object sender, RoutedEventArgs e)
        {
            WriteSetting("LatestPerFolder", this.latestOnlyBox.IsChecked == true ? "1" : "0");
            if (this.scannedFiles != null)
            {
                this.BuildCandidates();
            }
        }

        private void OnBrowseExportDir(object sender, RoutedEventArgs e)
        {
            string folder = ExplorerFolderPicker.Pick(Lang.T("选择导出目录", "Select export folder"), this.exportDirBox.Text);
            if (!string.IsNullOrEmpty(folder))
            {
                this.exportDirBox.Text = folder;
            }
        }

        /// <summary>
        /// Opens the export folder in Explorer when it exists, quoting the path so spaces survive;
        /// errors are ignored.
        /// </summary>
        private void OnOpenExportDir(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Directory.Exists(this.exportDirBox.Text))
                {
                    Process.Start("explorer.exe", "\"" + this.exportDirBox.Text + "\"");
                }
            }
            catch { }
        }

        /// <summary>
        /// Changing any match option reruns matching, which discards manual file choices and check
        /// states.
        /// </summary>
        private void OnMatchOptionClick(object sender, RoutedEventArgs e)
        {
            this.MatchCandidates();
        }

        /// <summary>
        /// Checks only rows currently in the grid that have a local file; rows on the other tab are
        /// untouched.
        /// </summary>
        private void OnSelectAll(object sender, RoutedEventArgs e)
        {
            // Takes a snapshot first, because each change raises events that refresh the summary.
            foreach (LinkRow row in this.grid.Items.OfType<LinkRow>().ToList())
            {
                if (row.Local != null)
                {
                    row.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Unchecks every row currently in the grid, matched or not.
        /// </summary>
        private void OnSelectNone(object sender, RoutedEventArgs e)
        {
            foreach (LinkRow row in this.grid.Items.OfType<LinkRow>().ToList())
            {
                row.IsChecked = false;
            }
        }

        /// <summary>
        /// The checked count depends on the scope boxes, so it is recomputed on each click.
        /// </summary>
        private void OnScopeClick(object sender, RoutedEventArgs e)
        {
            this.UpdateSummary();
        }

        /// <summary>
        /// Checking one backup option clears the other; the null checks cover events raised while
        /// the boxes are still being created.
        /// </summary>
        private void OnBackupChecked(object sender, RoutedEventArgs e)
        {
            if (this.sortedBackupBox != null)
            {
                this.sortedBackupBox.IsChecked = false;
            }
        }

        private void OnSortedBackupChecked(object sender, RoutedEventArgs e)
        {
            if (this.backupBox != null)
            {
                this.backupBox.IsChecked = false;
            }
        }

        private void OnWorksetsClick(object sender, RoutedEventArgs e)
        {
            this.ScanWorksets();
        }

        /// <summary>
        /// Hands the callback to the owner, which decides when and whether to answer.
        /// </summary>
        private void OnCopyLinkClick(object sender, RoutedEventArgs e)
        {
            if (this.requestCopyLink == null)
            {
                return;
            }
            this.requestCopyLink(this.OnCopyLinkReceived);
        }

        /// <summary>
        /// Posts the update to the window's dispatcher so it runs on the UI thread whichever thread
        /// invokes the callback.
        /// </summary>
        private void OnCopyLinkReceived(CopyParamLinkResult? result)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A result with no plans is treated as none; a usable result also checks the box.
                this.copyLink = result != null && result.Plans.Count > 0 ? result : null;
                this.copyLinkBox.IsChecked = this.copyLink != null;
                this.UpdateCopyLinkText();
            }));
        }

        private void OnPushClick(object sender, RoutedEventArgs e)
        {
            this.Push();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Local matters too, because setting it changes IsChecked and the matched count.
        /// </summary>
        private void OnRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsChecked" || e.PropertyName == "Local")
            {
                this.UpdateSummary();
            }
        }

        /// <summary>
        /// Runs the deferred automatic scan set up in the constructor.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.ScanFolder();
        }

        /// <summary>
        /// Receives the workset scan result, shows the picker and merges the choice into the saved
        /// skip list.
        /// </summary>
        private void OnWorksetsScanned(Dictionary<string, int> worksetCounts, int worksetTarget)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Clears the callback so the handler does not call back here again, and re-enables
                // the button disabled in ScanWorksets.
                this.pushHandler.OnWorksets = null;
                this.worksetsButton.IsEnabled = true;
                if (worksetCounts.Count == 0)
                {
                    Msg.Notify(this, Lang.T("所选文件中未发现工作集", "No worksets found in the selected files"), "RVT 管理");
                    return;
                }
                // The picker starts from the saved skip list so earlier choices are shown.
                ScheduleDialog picker = new ScheduleDialog(worksetCounts, LoadSkippedWorksets(), worksetTarget, "RVT 管理") { Owner = this };
                if (picker.ShowDialog().GetValueOrDefault() && picker.Skipped != null)
                {
                    // Saved {A, X}, scanned {A, B} and picked {B} give {X, B}: names seen in this
                    // scan are replaced by the new choice, while skips for worksets not in these
                    // files are kept.
                    HashSet<string> skipped = LoadSkippedWorksets();
                    skipped.ExceptWith(worksetCounts.Keys);
                    skipped.UnionWith(picker.Skipped);
                    WriteSetting("SkipedWorksets", string.Join("\n", skipped));
                    this.UpdateWorksetButton();
                }
            }));
        }

        /// <summary>
        /// A scanned file as offered to one row; each row holds its own copies, so MatchInfo always
        /// describes the match against that row's link name.
        /// </summary>
        internal sealed class CandidateFile
        {
            public string FilePath;
            public string Name;
            public string ModifiedText;
            public FuzzyMatch.MatchResult MatchInfo;

            /// <summary>
            /// The combo box shows this text, naming the file and describing its match.
            /// </summary>
            public string Item => this.Name + "  (" + FuzzyMatch.DescribeMatch(this.MatchInfo) + ")";

            public override string ToString()
            {
                return this.Item;
            }
        }

        /// <summary>
        /// One model in the grid, either the host or a linked model, with its data rows, ranked
        /// file options and chosen file; raises change events for every value the grid binds to.
        /// </summary>
        internal sealed class LinkRow : INotifyPropertyChanged
        {
            private bool isChecked;
            private CandidateFile? local;
            public bool IsHost;
            /// <summary>
            /// -1 means no instance id was found in the table.
            /// </summary>
            public long LinkInstanceId = -1L;
            /// <summary>
            /// The table rows to write into this model; Push may replace them with freshly read
            /// rows.
            /// </summary>
            public List<DataRow> Rows = new List<DataRow>();

            public string LinkName { get; set; }
            public string LinkPath { get; set; }
            /// <summary>
            /// Formats the count with group separators in the current culture, for example 1234 as
            /// "1,234 rows" in English.
            /// </summary>
            public string CountText => Lang.T($"{this.Rows.Count:N0}行", $"{this.Rows.Count:N0} rows");
            public List<CandidateFile> Options { get; set; }

            public bool IsChecked
            {
                get => this.isChecked;
                set
                {
                    if (this.isChecked == value)
                    {
                        return;
                    }
                    this.isChecked = value;
                    this.OnPropertyChanged("IsChecked");
                }
            }

            /// <summary>
            /// Setting a file also checks the row and clearing it unchecks it, then raises changes
            /// for every property derived from the file.
            /// </summary>
            public CandidateFile? Local
            {
                get => this.local;
                set
                {
                    // A candidate without a file path is treated as no file.
                    CandidateFile? v = value != null && value.FilePath == null ? null : value;
                    // Compares by reference, so choosing another copy of a file with the same path
                    // still counts as a change.
                    if (ReferenceEquals(this.local, v))
                    {
                        return;
                    }
                    this.local = v;
                    // IsChecked raises its own change event before Local does, so listeners can
                    // see two events for one choice.
                    this.IsChecked = v != null;
                    this.OnPropertyChanged("Local");
                    this.OnPropertyChanged("LocalText");
                    this.OnPropertyChanged("LocalOpacity");
                    this.OnPropertyChanged("Modified");
                    this.OnPropertyChanged("MatchLabel");
                    this.OnPropertyChanged("MatchColor");
                }
            }

            public string LocalText => this.local?.Name ?? Lang.T("（选择）▾", "(select) ▾");
            /// <summary>
            /// Unmatched rows are shown at 0.55 opacity.
            /// </summary>
            public double LocalOpacity => this.local != null ? 1.0 : 0.55;
            public string Modified => this.local?.ModifiedText ?? string.Empty;
            public string MatchLabel => this.local != null ? FuzzyMatch.DescribeMatch(this.local.MatchInfo) : Lang.T("未匹配", "No match");
            /// <summary>
            /// An unmatched row gets a fixed pink badge; matched rows take their colour from
            /// FuzzyMatch.GetMatchHint.
            /// </summary>
            public string MatchColor => this.local != null ? FuzzyMatch.GetMatchHint(this.local.MatchInfo) : "#FF90B4";

            public event PropertyChangedEventHandler? PropertyChanged;

            private void OnPropertyChanged(string name)
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

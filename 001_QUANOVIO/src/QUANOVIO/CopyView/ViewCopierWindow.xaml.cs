/*
 * Shows a list of Revit views in a WPF window, narrows it by name search and view type, and groups
 * it by up to two parameter values. Each button writes an action and its inputs onto the shared
 * RevitApiHandler and then raises the ExternalEvent, so the work runs later in Revit's API
 * context. That side hands results back through LoadViews and ShowApiFeedback, and both hop onto
 * the UI thread first. Grouping choices are saved per document key, except while LoadViews is
 * refilling the combos. Theme colours are swapped by replacing brushes in the window's resources.
 */
using App.Failures;
using QUANOVIO.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.CopyView
{
    public partial class ViewCopierWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The handler is one shared object that the event runs later, so each button sets Action
        /// and every input that action reads before raising the event.
        /// </summary>
        private readonly ExternalEvent _exEvent;
        private readonly RevitApiHandler _handler;

        /// <summary>
        /// Holds the full, unfiltered list from the last LoadViews. ApplyViewFilter always starts
        /// from this list, and the count text compares against its size.
        /// </summary>
        private List<ViewItem> _allViews = new List<ViewItem>();
        /// <summary>
        /// Source view for style replication, picked by BtnSetTemplate. Null means none is chosen,
        /// and BtnStyleReplication_Click then does nothing.
        /// </summary>
        private ViewItem? _cadNameTemplateSource;
        /// <summary>
        /// Null means all types, because the first entry in the type combo carries a null RawType.
        /// </summary>
        private string _selectedViewType;
        /// <summary>
        /// Document key whose saved grouping was last restored, and the key PersistGrouping saves
        /// under. While it is null or empty, nothing is saved.
        /// </summary>
        private string _lastGroupingDocKey;
        /// <summary>
        /// True while LoadViews replaces the grouping combos' items and selection. This stops the
        /// SelectionChanged handlers from overwriting the saved choice with values that are only
        /// passing through.
        /// </summary>
        private bool _suppressGroupingPersist;
        /// <summary>
        /// Set by the refresh-and-load button and cleared on the next LoadViews. Only that one load
        /// runs AfterRefreshLoad.
        /// </summary>
        private bool _refreshAfterLoad;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// These do not raise PropertyChanged. The combo handlers and LoadViews set them directly,
        /// and ApplyViewFilter reads them.
        /// </summary>
        public string SelectedGroupingParameter { get; set; } = Lang.None;
        public string SelectedGroupingParameter2 { get; set; } = Lang.None;

        private string _viewCountText = string.Empty;
        /// <summary>
        /// Raises PropertyChanged so the bound count label updates, since the window is its own
        /// DataContext.
        /// </summary>
        public string ViewCountText
        {
            get => _viewCountText;
            set
            {
                _viewCountText = value;
                OnPropertyChanged(nameof(ViewCountText));
            }
        }

        public ViewCopierWindow(ExternalEvent apiEvent, RevitApiHandler apiHandler)
        {
            InitializeComponent();
            this.DataContext = this;
            _exEvent = apiEvent; _handler = apiHandler;
            // 폰트 +/- 버튼
            QUANOVIO.Shared.FontScaler.Attach(this);
            QUANOVIO.Shared.TypeAhead.Attach(this);
            // 테마 (다크모드) — 공용 ThemeManager.
            try { QUANOVIO.Shared.ThemeManager.Initialize(); ApplyTheme(QUANOVIO.Shared.ThemeManager.ForWindow(this)); } catch { }
        }

        public void LoadViews(List<ViewItem> views)
        {
            // May be called from a non-UI thread. In that case it calls itself again synchronously
            // through the Dispatcher and returns.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => LoadViews(views)); return; }

            _allViews = views;

            // Anonymous-type equality compares both fields, so each (ViewType, ViewTypeKorean)
            // pair appears once.
            var distinctTypes = views
                .Select(v => new { v.ViewType, v.ViewTypeKorean })
                .Distinct()
                .OrderBy(x => x.ViewTypeKorean)
                .ToList();

            var typeItems = new List<ViewTypeFilterItem> { new ViewTypeFilterItem(Lang.AllViewTypes, null) };
            foreach (var t in distinctTypes)
                typeItems.Add(new ViewTypeFilterItem(t.ViewTypeKorean, t.ViewType));

            // The type chosen before the reload is kept if it still exists; otherwise the
            // selection falls back to the "all types" entry. Setting SelectedItem can fire
            // cmbViewTypeFilter_SelectionChanged, which filters the new _allViews.
            var previousType = _selectedViewType;

            viewTypeCombo.ItemsSource = typeItems;
            viewTypeCombo.DisplayMemberPath = Lang.DisplayMemberKorean;

            var prevMatch = typeItems.FirstOrDefault(v => v.RawType == previousType);
            viewTypeCombo.SelectedItem = prevMatch ?? typeItems[0];

            // 전체 파라미터 키 수집
            var allKeys = new HashSet<string>();
            foreach (var v in views)
                foreach (var key in v.AllParameters.Keys)
                    allKeys.Add(key);

            // The combo offers every parameter name seen on any view, sorted, with Lang.None
            // first.
            var sortedKeys = allKeys.OrderBy(k => k).ToList();
            sortedKeys.Insert(0, Lang.None);

            // 문서별 마지막으로 사용한 그룹화 기준 복원 (문서 경로 변경 시에만)
            var docKey = ViewItem.DocKey;
            // Saved grouping is restored only when the document key changes. Reloading the same
            // document keeps the choices made in this session.
            if (!string.Equals(_lastGroupingDocKey, docKey, StringComparison.OrdinalIgnoreCase))
            {
                _lastGroupingDocKey = docKey;
                var saved = EntryStore.Find(docKey);
                SelectedGroupingParameter = saved?.Item1 ?? Lang.None;
                SelectedGroupingParameter2 = saved?.Item2 ?? Lang.None;
            }

            _suppressGroupingPersist = true;
            try
            {
                var prev = SelectedGroupingParameter;
                groupingCombo.ItemsSource = sortedKeys;
                // A saved or previous parameter that no view has any more falls back to Lang.None.
                groupingCombo.SelectedItem = sortedKeys.Contains(prev) ? prev : Lang.None;

                var prev2 = SelectedGroupingParameter2;
                // Gives the second combo its own list instance, so the two combos do not share one
                // default collection view.
                groupingCombo2.ItemsSource = sortedKeys.ToList();
                groupingCombo2.SelectedItem = sortedKeys.Contains(prev2) ? prev2 : Lang.None;
            }
            finally
            {
                _suppressGroupingPersist = false;
            }

            // Called explicitly because the selection events do not fire when the selected values
            // stay the same.
            ApplyViewFilter();

            if (_refreshAfterLoad)
            {
                _refreshAfterLoad = false;
                AfterRefreshLoad();
            }
        }

        /// <summary>
        /// Builds a fresh filtered list and collection view on each call. It is triggered by
        /// search, type and grouping changes, and by LoadViews.
        /// </summary>
        private void ApplyViewFilter()
        {
            string searchText = searchTextBox?.Text?.Trim().ToLower() ?? string.Empty;
            string g1 = SelectedGroupingParameter;
            string g2 = SelectedGroupingParameter2;

            // Normalises the pair locally without changing the properties. For example, g1=None
            // and g2="Level" becomes g1="Level" and g2=None, and two equal choices drop the
            // second.
            if (g1 == Lang.None) { g1 = g2; g2 = Lang.None; }
            if (g2 == g1) g2 = Lang.None;

            bool useGrouping1 = g1 != Lang.None;
            bool useGrouping2 = useGrouping1 && g2 != Lang.None;

            IEnumerable<ViewItem> query = _allViews;

            if (!string.IsNullOrEmpty(searchText))
                query = query.Where(v => v.Name.ToLower().Contains(searchText));

            if (_selectedViewType != null)
                query = query.Where(v => v.ViewType == _selectedViewType);

            var filtered = query.ToList();

            if (useGrouping1)
            {
                // Writes the group keys onto the shared ViewItem objects. A missing parameter
                // groups under Lang.NoValue, and the second key is left empty when there is no
                // second level.
                foreach (var v in filtered)
                {
                    v.GroupingValue = v.AllParameters.TryGetValue(g1, out string? firstValue) ? firstValue : Lang.NoValue;
                    v.GroupingValue2 = useGrouping2
                        ? (v.AllParameters.TryGetValue(g2, out string? secondValue) ? secondValue : Lang.NoValue)
                        : string.Empty;
                }
            }

            // The cast works because the source is a List, whose default view is a
            // ListCollectionView. CustomSort needs that view type.
            var view = (ListCollectionView)CollectionViewSource.GetDefaultView(filtered);
            view.SortDescriptions.Clear();
            view.GroupDescriptions.Clear();

            view.CustomSort = new ViewItemComparer(useGrouping1, useGrouping2);

            if (useGrouping1)
                view.GroupDescriptions.Add(new PropertyGroupDescription(Lang.GroupingValue));
            if (useGrouping2)
                view.GroupDescriptions.Add(new PropertyGroupDescription(Lang.GroupingValue2));

            viewsList.ItemsSource = view;

            int total = _allViews.Count;
            int filteredCount = filtered.Count;
            // With 12 of 40 views matching, the English text reads "12 shown (total 40)". When
            // nothing is filtered out, only the total is shown.
            ViewCountText = filteredCount != total
                ? Lang.T($"{filteredCount}개 표시 (전체 {total}개)", $"{filteredCount} shown (total {total})")
                : Lang.T($"총 {filteredCount}개의 뷰", $"{filteredCount} views total");
        }

        private void txtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyViewFilter();

        private void ButtonClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing raises TextChanged, which applies the filter again.
            if (searchTextBox != null) searchTextBox.Clear();
        }

        private void cmbViewTypeFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignores the null selection that can occur while ItemsSource is being replaced.
            if (viewTypeCombo.SelectedItem is ViewTypeFilterItem filter)
            {
                _selectedViewType = filter.RawType;
                ApplyViewFilter();
            }
        }

        private void cmbGroupingParameter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The selection can be null while the items are being swapped; in that case the stored
            // choice is left as it is.
            if (groupingCombo.SelectedItem == null) return;
            SelectedGroupingParameter = groupingCombo.SelectedItem.ToString() ?? Lang.None;
            PersistGrouping();
            ApplyViewFilter();
        }

        private void PersistGrouping()
        {
            // Saves both levels together under the current document key.
            if (_suppressGroupingPersist || string.IsNullOrEmpty(_lastGroupingDocKey)) return;
            EntryStore.Save2(_lastGroupingDocKey, SelectedGroupingParameter, SelectedGroupingParameter2);
        }

        private void cmbGroupingParameter2_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (groupingCombo2 == null || groupingCombo2.SelectedItem == null) return;
            SelectedGroupingParameter2 = groupingCombo2.SelectedItem.ToString() ?? Lang.None;
            PersistGrouping();
            ApplyViewFilter();
        }

        private void btnRefreshLoad_Click(object sender, RoutedEventArgs e)
        {
            // The flag makes the next LoadViews call AfterRefreshLoad, which switches grouping to
            // the project-browser levels.
            _refreshAfterLoad = true;
            _handler.Action = ApiAction.RefreshViews;
            SafeEvent.RaiseQueued(_exEvent);
        }

        private void AfterRefreshLoad()
        {
            // Depth 0, which includes an empty list, means no browser level was found. The user is
            // then shown the recorded error, or a message that the organisation category is
            // missing.
            int maxDepth = _allViews.Count == 0 ? 0 : _allViews.Max(v => v.BrowserDepth);
            if (maxDepth == 0)
            {
                var org = ViewItem.BrowserOrgName;
                var msg = !string.IsNullOrEmpty(ViewItem.BrowserError)
                    ? Lang.T("새로고침 실패: " + ViewItem.BrowserError, "Refresh failed: " + ViewItem.BrowserError)
                    : Lang.T($"프로젝트 브라우저의 [{org}] 분류를 찾을 수 없습니다.", $"Couldn't find the [{org}] category in the Project Browser.");
                QUANOVIO.Shared.Msg.Notify(this, msg);
                return;
            }
            // Setting these fires the grouping SelectionChanged handlers, which save the choice
            // and filter again.
            groupingCombo.SelectedItem = ViewItem.BrowserKey(0);
            // A second level is used only when some view is at least two levels deep. At depth 1,
            // the second combo goes to None.
            groupingCombo2.SelectedItem = maxDepth >= 2 ? ViewItem.BrowserKey(1) : Lang.None;
        }

        private void btnRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _handler.Action = ApiAction.RefreshViews;
            SafeEvent.RaiseQueued(_exEvent);
        }

        private void btnCopyView_Click(object sender, RoutedEventArgs e)
        {
            if (viewsList.SelectedItems.Count == 0) { QUANOVIO.Shared.Msg.Notify(this, Lang.Job, Lang.T(Lang.Job, Lang.Notice), MessageBoxButton.OK, MessageBoxImage.Information); return; }
            _handler.ViewIdsToProcess = viewsList.SelectedItems.Cast<ViewItem>().Select(v => v.Id).ToList();
            // Index 0 maps to Duplicate and 2 to AsDependent. Any other index, including 1 or -1
            // for no selection, maps to WithDetailing.
            _handler.DuplicateOption = duplicateOptionCombo.SelectedIndex switch
            {
                0 => ViewDuplicateOption.Duplicate,
                2 => ViewDuplicateOption.AsDependent,
                _ => ViewDuplicateOption.WithDetailing
            };
            var res = QUANOVIO.Shared.Msg.Show(this, Lang.EditParameter, Lang.ParameterTitle, MessageBoxButton.YesNo);
            // Only a Yes answer turns on parameter editing after the copy.
            _handler.EditParametersAfterCopy = (res == MessageBoxResult.Yes);
            _handler.Action = ApiAction.CopyViews;
            SafeEvent.RaiseQueued(_exEvent);
        }

        private void btnRenameView_Click(object sender, RoutedEventArgs e)
        {
            // Needs exactly one selected view and a non-empty trimmed name; otherwise it returns
            // silently.
            if (viewsList.SelectedItems.Count != 1)
            {
                return;
            }
            var selected = viewsList.SelectedItems.Cast<ViewItem>().First();
            var target = renameTextBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(target))
            {
                return;
            }
            // A name clash counts only among other views of the same ViewType, ignoring case. The
            // user can still choose to go ahead.
            if (_allViews.Any(v => v.Id != selected.Id && v.ViewType == selected.ViewType && string.Equals(v.Name, target, StringComparison.OrdinalIgnoreCase)))
            {
                if (QUANOVIO.Shared.Msg.Show(this,
                        Lang.T($"[{target}] 이름의 도면이 이미 존재합니다.\r\n중복된 이름이 생성됩니다. 계속하시겠습니까?", $"A drawing named [{target}] already exists.\r\nCreating a duplicate name. Continue anyway?"),
                        Lang.T("이름 중복", "Duplicate Name"),
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                {
                    return;
                }
            }
            _handler.Action = ApiAction.RenameView;
            _handler.ViewIdsToProcess = new List<ElementId> { selected.Id };
            _handler.NewName = target;
            SafeEvent.RaiseQueued(_exEvent);
        }

        private void btnBatchRenameView_Click(object sender, RoutedEventArgs e)
        {
            _handler.Action = ApiAction.BatchRenameViews;
            _handler.ViewIdsToProcess = viewsList.SelectedItems.Cast<ViewItem>().Select(v => v.Id).ToList();
            // Find and replace texts are passed as typed, without trimming.
            _handler.FindText = findTextBox.Text; _handler.ReplaceText = replaceTextBox.Text;
            SafeEvent.RaiseQueued(_exEvent);
        }

        private void btnSelectedCadNameRename_Click(object sender, RoutedEventArgs e)
        {
            if (viewsList.SelectedItems.Count == 0)
            {
                QUANOVIO.Shared.Msg.Notify(this, Lang.NoEffectiveCadName, Lang.T(Lang.Job, Lang.Notice), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _handler.Action = ApiAction.RenameViewByCadName;
            _handler.ViewIdsToProcess = viewsList.SelectedItems.Cast<ViewItem>().Select(v => v.Id).ToList();
            SafeEvent.RaiseQueued(_exEvent);
        }

        private void BtnSetTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Sets a source only when exactly one view is selected; any other selection leaves the
            // previous source unchanged.
            if (viewsList.SelectedItems.Count == 1)
            {
                _cadNameTemplateSource = viewsList.SelectedItems.Cast<ViewItem>().First();
                selectedViewLabel.Text = Lang.T("템플릿 원본: ", "Template source: ") + _cadNameTemplateSource.Name;
            }
        }

        private void BtnClearTemplate_Click(object sender, RoutedEventArgs e)
        {
            _cadNameTemplateSource = null;
            selectedViewLabel.Text = Lang.T("복사할 뷰의 설정을 정할 원본 뷰를 선택.", "Pick a source view to copy settings from.");
        }

        private void BtnStyleReplication_Click(object sender, RoutedEventArgs e)
        {
            if (_cadNameTemplateSource == null || viewsList.SelectedItems.Count == 0) return;
            // The four checkbox states are copied into CopyOptions on each click. A null checkbox
            // state counts as unchecked.
            _handler.CopyOptions.CopyCropRegion = copyCropCheck.IsChecked == true;
            _handler.CopyOptions.CopyAnnotationCrop = copyAnnotationCropCheck.IsChecked == true;
            _handler.CopyOptions.CopyCategories = copyCategoriesCheck.IsChecked == true;
            _handler.CopyOptions.CopyFilters = copyFiltersCheck.IsChecked == true;
            _handler.Action = ApiAction.CopyViewStyle;
            _handler.SourceViewId = _cadNameTemplateSource.Id;
            _handler.ViewIdsToProcess = viewsList.SelectedItems.Cast<ViewItem>().Select(v => v.Id).ToList();
            SafeEvent.RaiseQueued(_exEvent);
        }

        private void BtnThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            QUANOVIO.Shared.ThemeManager.ToggleWindow(this);
            // The theme state is read back after toggling, so the brushes and the toggle button
            // match whatever ThemeManager now holds for this window.
            ApplyTheme(QUANOVIO.Shared.ThemeManager.ForWindow(this));
            QUANOVIO.Shared.ThemeManager.SetToggle(themeToggleButton, QUANOVIO.Shared.ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Replaces brushes in the window's Resources. Elements pick up the new colours only where
        /// they look these keys up dynamically.
        /// </summary>
        private void ApplyTheme(bool dark)
        {
            if (dark)
            {
                // 다크 — 라이트(어두운 슬레이트)와 또렷이 다르게.
                SetBrush("BgBrush", "#262626"); SetBrush("BgAlt", "#262626");
                SetBrush("HeaderBg", "#23272C"); SetBrush("SectionBg", "#1E1E1E");
                SetBrush("BorderBrush", "#3F3F46"); SetBrush("FgBrush", "#FFFFFF");
                SetBrush("FgMuted", "#AFAFAF"); SetBrush("InputBg", "#303030");
                SetBrush("ButtonBg", "#2D2D30"); SetBrush("ButtonFg", "#E7E7E7");
                SetBrush("ListBg", "#2D2D30"); SetBrush("ListAlt", "#2D2D30");
                SetBrush("GroupHeaderBg", "#2D2D30");
                SetBrush("PrimaryBg", "#007ACC"); SetBrush("PrimaryHover", "#269CF5");
                SetBrush("PrimaryFg", "#0E0E0E");
            }
            else
            {
                // 라이트 (기본)
                SetBrush("BgBrush", "#F8F7F7"); SetBrush("BgAlt", "#F8F7F7");
                SetBrush("HeaderBg", "#f4f8f8"); SetBrush("SectionBg", "#238FC6CC");
                SetBrush("BorderBrush", "#DCDCDC"); SetBrush("FgBrush", "#000000");
                SetBrush("FgMuted", "#6E6D6D"); SetBrush("InputBg", "#E4F0F0");
                SetBrush("ButtonBg", "#F8F7F7"); SetBrush("ButtonFg", "#000000");
                SetBrush("ListBg", "#FFFFFF"); SetBrush("ListAlt", "#F2F6F6");
                SetBrush("GroupHeaderBg", "#F4F8F8");
                SetBrush("PrimaryBg", "#0078D4"); SetBrush("PrimaryHover", "#026DBA");
                SetBrush("PrimaryFg", "#FFFFFF");
            }
        }

        private void SetBrush(string key, string hex)
        {
            // ConvertFromString accepts six-digit and eight-digit hex. In the eight-digit form,
            // the first pair is alpha.
            Resources[key] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        public void ShowApiFeedback(string message, bool isError)
        {
            // Marshals to the UI thread the same way LoadViews does. The error flag picks the
            // dialog's title and icon.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => ShowApiFeedback(message, isError)); return; }
            QUANOVIO.Shared.Msg.Notify(this, message, isError ? Lang.T("오류", "Error") : Lang.T(Lang.T(Lang.Job, Lang.Notice), Lang.Notice), MessageBoxButton.OK, isError ? MessageBoxImage.Error : MessageBoxImage.Information);
        }
    }
}

/*
 * Lists a CAD file's layers as rows grouped by type key, and turns button clicks into Revit
 * visibility requests: isolate, hide, show all, refresh, halftone pick and graphic overrides. Each
 * request writes an operation and its inputs onto the shared handler's public fields first, then
 * raises the external event, so the handler sees a complete request when it runs. Results come
 * back through the public methods: SetData refills the grid, ShowAfterPick brings the window back,
 * and ShowStatusPublic sets the status text. The override and color dialogs are built entirely in
 * code and return null when cancelled. Light and dark themes replace brushes in the window's own
 * resources.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace QUANOVIO.CADOnOff
{
    public partial class CadOnOffWindow : Window
    {
        /// <summary>
        /// Stored for the override dialog, which reads the active document from it to list line
        /// patterns.
        /// </summary>
        private readonly UIApplication              _uiApp;
        /// <summary>
        /// Raised after every request; the requests themselves travel through the handler's fields,
        /// not through this event.
        /// </summary>
        private readonly ExternalEvent              _externalEvent;
        /// <summary>
        /// Shared with the event: this window writes Operation and the target fields, and the
        /// handler reads them when the event runs.
        /// </summary>
        private readonly CadLayerVisibilityHandler  _handler;
        /// <summary>
        /// The grid's source rows. SetData replaces the contents rather than the instance, so the
        /// view built on it in the constructor stays valid.
        /// </summary>
        private readonly ObservableCollection<CadLayerItem> _items
                                         = new ObservableCollection<CadLayerItem>();
        /// <summary>
        /// Grouped by TypeKey, with sorting driven by ApplySort and not by the DataGrid itself.
        /// </summary>
        private ICollectionView _view;

        // 정렬 상태
        private string                 _sortKey = nameof(CadLayerItem.Name);
        /// <summary>
        /// Kept together with _sortKey so that clicking the same header again can flip the
        /// direction.
        /// </summary>
        private ListSortDirection      _sortDir = ListSortDirection.Ascending;

        public CadOnOffWindow(UIApplication uiApp,
                              ExternalEvent externalEvent,
                              CadLayerVisibilityHandler handler)
        {
            InitializeComponent();

            _uiApp         = uiApp;
            _externalEvent = externalEvent;
            _handler       = handler;
            // Cleared again in the Closing handler, so the handler does not keep a reference to a
            // closed window.
            _handler.OwnerWindow = this;       // 핸들러가 이 창을 참조할 수 있도록

            // Must exist before ApplySort below, which writes its SortDescriptions.
            _view = CollectionViewSource.GetDefaultView(_items);
            // 타입 그룹(Type) 유지 + 타입 내에서 정렬
            _view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(CadLayerItem.TypeKey)));

            // 현재 정렬 키로 초기 SortDescription 적용
            ApplySort(_sortKey, _sortDir);
            // Bound after grouping and sorting are set up, so the first render already shows
            // grouped, sorted rows.
            LayerGrid.ItemsSource = _view;

            // 창 닫힘 처리
            this.Closing += (s, e) => _handler.OwnerWindow = null;

            // DocWatch : Revit 문서가 바뀌면 목록을 자동으로 새로고침
            DocWatch.Attach(this, uiApp, _ => OnDocChangedRefresh());

            // 다크 모드
            ThemeManager.Initialize();
            // ThemeManager is initialized first so that ForWindow can report this window's dark or
            // light state.
            ApplyTheme(ThemeManager.ForWindow(this));
            // Syncs the toggle button with the theme just applied, so they match from the start.
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
        }

        private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Flips the stored state first; the next two lines read it back to repaint the brushes
            // and the button.
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// 다크 모드 전환 시 윈도우의 색상 리소스를 덮어씁니다.
        /// </summary>
        private void ApplyTheme(bool dark)
        {
            // Both branches write the same 24 keys, so switching in either direction replaces
            // every brush and leaves nothing from the previous theme. The dark branch returns
            // early so the light values do not overwrite it. Eight-digit values are ARGB, so a
            // value such as #2BFFFFFF is white with a low alpha.
            if (dark)
            {
                SetBrush("RevitPopupBgBrush", "#272727");
                SetBrush("WindowTextBrush", "#F0F0F0");
                SetBrush("ControlBorderBrush", "#F0F0F0");
                SetBrush("ControlBackgroundBrush", "#F0F0F0");
                SetBrush("CardBackgroundBrush", "#333333");
                SetBrush("ProjectInfoRowFillBrush", "#00BDBDBD");
                SetBrush("ProjectInfoRowBorderBrush", "#2BFFFFFF");
                SetBrush("DataGridHeaderBackgroundBrush", "#3C3C3C");
                SetBrush("DataGridHeaderBorderBrush", "#3C3C3C");
                SetBrush("AlterWindowTextBrush", "#2BFFFFFF");
                SetBrush("MutedWindowTextBrush", "#A6FFFFFF");
                SetBrush("TitleBackgroundBrush", "#1E1E1E");
                SetBrush("TitleBorderBrush", "#333333");
                SetBrush("SubtleButtonBackgroundBrush", "#272727");
                SetBrush("PlaceholderBrush", "#F0F0F0");
                SetBrush("SelectionBackgroundBrush", "#3D5A78");
                SetBrush("GroupHeaderBackgroundBrush", "#202020");
                SetBrush("GroupHeaderBorderBrush", "#A6FFFFFF");
                SetBrush("DataGridRowHoverBrush", "#333333");
                SetBrush("DataGridRowHoverBorderBrush", "#1B1B1B");
                SetBrush("SelectionDarkBackgroundBrush", "#6DA6D8");
                SetBrush("WindowBackgroundBrush", "#272727");
                SetBrush("SecondaryTextBrush", "#A6FFFFFF");
                SetBrush("DividerBrush", "#333333");
                return;
            }
            // Light palette, reached when dark is false.
            SetBrush("RevitPopupBgBrush", "#F5F5F5");
            SetBrush("WindowTextBrush", "#202020");
            SetBrush("ControlBorderBrush", "#BDBDBD");
            SetBrush("ControlBackgroundBrush", "#FFFFFF");
            SetBrush("CardBackgroundBrush", "#FAFAFA");
            SetBrush("ProjectInfoRowFillBrush", "#F7F8F9");
            SetBrush("ProjectInfoRowBorderBrush", "#D2D2D2");
            SetBrush("DataGridHeaderBackgroundBrush", "#DCDCDC");
            SetBrush("DataGridHeaderBorderBrush", "#DCDCDC");
            SetBrush("AlterWindowTextBrush", "#D2D2D2");
            SetBrush("MutedWindowTextBrush", "#A6000000");
            SetBrush("TitleBackgroundBrush", "#2B000000");
            SetBrush("TitleBorderBrush", "#E0E0E0");
            SetBrush("SubtleButtonBackgroundBrush", "#202020");
            SetBrush("PlaceholderBrush", "#8C8C8C");
            SetBrush("SelectionBackgroundBrush", "#CCE4F7");
            SetBrush("GroupHeaderBackgroundBrush", "#F2F2F2");
            SetBrush("GroupHeaderBorderBrush", "#E5E5E5");
            SetBrush("DataGridRowHoverBrush", "#EBEBEB");
            SetBrush("DataGridRowHoverBorderBrush", "#D9D9D9");
            SetBrush("SelectionDarkBackgroundBrush", "#0078D7");
            SetBrush("WindowBackgroundBrush", "#F5F5F5");
            SetBrush("SecondaryTextBrush", "#A6000000");
            SetBrush("DividerBrush", "#E8F0FA");
        }

        private void SetBrush(string key, string hex)
        {
            // A new brush replaces the dictionary entry each time instead of changing an existing
            // brush. ColorConverter throws if the hex string is malformed.
            this.Resources[key] = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        public void SetData(List<CadLayerItem> items, string viewName)
        {
            // Cleared and refilled in place. The collection view regroups and resorts the new rows
            // with the current sort state.
            _items.Clear();
            foreach (var it in items) _items.Add(it);

            // The view name goes in the title. The count comes from the incoming list, which now
            // matches _items.
            TitleText.Text = viewName;
            CountText.Text = Lang.T($"Layers: {items.Count}", $"레이어 : {items.Count}");
            ShowStatus(Lang.T("Click an item to select, ctrl + click to multi select.",
                              "항목을 클릭하여 선택 . ctrl + 클릭으로 다중 선택"));
            // Refreshes the selection text, since the rows that were selected before the refill
            // are gone.
            UpdateSelInfo();
        }

        /// <summary>
        /// Called through DocWatch when the Revit document changes. It queues the same Refresh
        /// request as the Refresh button.
        /// </summary>
        private void OnDocChangedRefresh()
        {
            _handler.Operation = CadLayerVisibilityHandler.OperationType.Refresh;
            SafeEvent.RaiseQueued(_externalEvent);
            ShowStatus(Lang.T("The project has changed to refresh from the CAD file...",
                              "프로젝트 변경으로 인해 CAD 파일로부터 다시 불러오는 중..."));
        }

        /// <summary>헤더 클릭 정렬: 같은 열이면 방향 전환, 다른 열이면 오름차순</summary>
        private void LayerDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Cancels the DataGrid's built-in sort, so the only sort descriptions in effect are
            // the ones from ApplySort, with the type grouping kept first.
            e.Handled = true;
            string key = e.Column.SortMemberPath;
            // A column without a SortMemberPath cannot be sorted, so the click is ignored and the
            // sort state is unchanged.
            if (string.IsNullOrEmpty(key)) return;

            // Clicking Name while it is ascending sorts it descending. Clicking another column
            // then starts that column ascending.
            if (_sortKey == key) _sortDir = (_sortDir == ListSortDirection.Ascending)
                                           ? ListSortDirection.Descending : ListSortDirection.Ascending;
            else { _sortKey = key; _sortDir = ListSortDirection.Ascending; }

            ApplySort(_sortKey, _sortDir);
            // 다른 열의 정렬 표시는 지우고 현재 열에만 표시
            foreach (var c in LayerGrid.Columns) c.SortDirection = null;
            // Clears every header arrow first, then shows the arrow on the clicked column only,
            // matching the single key kept in _sortKey.
            e.Column.SortDirection = _sortDir;
        }

        private void ApplySort(string key, ListSortDirection dir)
        {
            // Rebuilt from scratch on each call, so old keys never pile up.
            _view.SortDescriptions.Clear();
            // 타입 그룹(Type) 정렬을 항상 먼저 둔다. 정렬 키가 Type 이면 그 방향을 따른다.
            var typeDir = key == nameof(CadLayerItem.TypeKey) ? dir : ListSortDirection.Ascending;
            // TypeKey always comes first so the rows of each group stay together. It follows the
            // chosen direction only when TypeKey itself is the sort key, as in (TypeKey,
            // Descending).
            _view.SortDescriptions.Add(new SortDescription(nameof(CadLayerItem.TypeKey), typeDir));
            // For any other key K with direction d, the result is TypeKey ascending, then K d,
            // then Name ascending as a tie-breaker. When K is Name, the tie-breaker is skipped.
            if (key != nameof(CadLayerItem.TypeKey))
                _view.SortDescriptions.Add(new SortDescription(key, dir));
            // 2차 정렬: 같은 타입 그룹 내에서 레이어명 오름차순으로 묶이게
            if (key != nameof(CadLayerItem.TypeKey) && key != nameof(CadLayerItem.Name))
                _view.SortDescriptions.Add(new SortDescription(nameof(CadLayerItem.Name),
                                                              ListSortDirection.Ascending));
        }

        /// <summary>
        /// Only Isolate, Hide and Override depend on the selection. Show All, Refresh and the
        /// halftone pick stay enabled whatever is selected.
        /// </summary>
        private void LayerDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelInfo();
            bool any = LayerGrid.SelectedItems.Count > 0;
            IsolateButton.IsEnabled  = any;
            HideButton.IsEnabled     = any;
            OverrideButton.IsEnabled = any;
        }

        private void UpdateSelInfo()
        {
            int sel = LayerGrid.SelectedItems.Count;
            // Two messages: a count when at least one row is selected, otherwise the usage hint
            // that SetData also shows.
            SelectionText.Text = sel > 0
                ? Lang.T($"{sel} layers selected", $"레이어 {sel}개 선택됨")
                : Lang.T("Click an item to select, ctrl + click to multi select.",
                         "항목을 클릭하여 선택 . ctrl + 클릭으로 다중 선택");
        }

        /// <summary>격리 (선택한 레이어만 표시)</summary>
        private void BtnIsolate_Click(object sender, RoutedEventArgs e)
        {
            // Reads the selected rows' category ids in the grid's selection order.
            var targetIds = GetSelectedCategoryIds();
            // With nothing selected, no request is raised and the status text is unchanged.
            if (targetIds.Count == 0) return;

            // All fields are assigned before the raise, because the handler reads them only when
            // the external event runs.
            _handler.Operation        = CadLayerVisibilityHandler.OperationType.Isolate;
            _handler.TargetCategoryIds = targetIds;
            // Isolate also sends the id of every row in _items, not only the rows shown in the
            // current sort order.
            _handler.AllCategoryIds    = GetAllCategoryIds();
            // The status text is set as soon as the raise call returns; no result from the handler
            // is awaited.
            SafeEvent.RaiseQueued(_externalEvent);
            ShowStatus(Lang.T($"{targetIds.Count} of layers are now isolated.",
                              $"레이어 {targetIds.Count}개가 격리되었습니다. "));
        }

        /// <summary>숨기기 (선택한 레이어만 숨김)</summary>
        private void BtnHide_Click(object sender, RoutedEventArgs e)
        {
            // Same empty-selection guard as Isolate. Hide sends only the selected ids.
            var targetIds = GetSelectedCategoryIds();
            if (targetIds.Count == 0) return;

            // AllCategoryIds is not assigned here, so it keeps whatever an earlier Isolate or Show
            // All stored.
            _handler.Operation        = CadLayerVisibilityHandler.OperationType.Hide;
            _handler.TargetCategoryIds = targetIds;
            SafeEvent.RaiseQueued(_externalEvent);
            ShowStatus(Lang.T($"{targetIds.Count} of layers are not visible now.",
                              $"레이어 {targetIds.Count}개가 숨김 상태입니다."));
        }

        /// <summary>전체 보이기</summary>
        private void BtnShowAll_Click(object sender, RoutedEventArgs e)
        {
            // Needs no selection; it sends the id of every listed row.
            _handler.Operation     = CadLayerVisibilityHandler.OperationType.ShowAll;
            _handler.AllCategoryIds = GetAllCategoryIds();
            SafeEvent.RaiseQueued(_externalEvent);
            ShowStatus(Lang.T("All the layers has been displayed.", "모든 레이어가 표시되었습니다."));
        }

        /// <summary>새로고침</summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Sends only the operation; the handler reloads the layers and can pass the result
            // back through SetData.
            _handler.Operation = CadLayerVisibilityHandler.OperationType.Refresh;
            SafeEvent.RaiseQueued(_externalEvent);
            ShowStatus(Lang.T("The CAD file has been reloaded...",
                              "CAD 파일 다시 불러오는 중..."));
        }

        /// <summary>Halftone 하이라이트 — 항목(또는 오브젝트) 선택</summary>
        private void BtnHalftoneAll_Click(object sender, RoutedEventArgs e)
        {
            // No target ids are sent, because the layers are picked in Revit while the window is
            // hidden.
            _handler.Operation = CadLayerVisibilityHandler.OperationType.HalftonePick;
            // The window is hidden before the raise so the Revit view is free for clicking.
            // ShowAfterPick brings it back.
            Hide();
            ShowStatus(Lang.T("Please click a CAD item, or press ESC to exit...",
                              "CAD 항목을 클릭하거나 ESC로 종료하세요..."));
            // Raised last, after the window is hidden and the status is written, so the pick
            // starts with the window out of the way.
            SafeEvent.RaiseQueued(_externalEvent);
        }

        // 선택 작업이 끝나면 핸들러가 호출 — 창을 다시 표시
        public void ShowAfterPick()
        {
            // Activate follows Show so the window returns to the front, not just becomes visible.
            Show();
            Activate();
        }

        // ───────────────────────────────────────
        // Override 대화상자 (코드로 구성)
        // ───────────────────────────────────────
        private void BtnOverride_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied to a list, so the dialog and the id list below work on the
            // same rows even if the selection changes later.
            var selected = LayerGrid.SelectedItems.Cast<CadLayerItem>().ToList();
            if (selected.Count == 0) return;

            // Returns null when the dialog was cancelled or closed, and then nothing is sent.
            var pick = ShowOverrideDialog(selected);
            if (pick == null) return;

            // Every override field is written on each request, so the handler never sees values
            // left from an earlier call.
            _handler.Operation       = CadLayerVisibilityHandler.OperationType.Override;
            _handler.TargetCategoryIds = selected.Select(x => x.CategoryId).ToList();
            // OverrideColorSet carries the Clear All checkbox state, despite its name.
            _handler.OvClearAll      = pick.OverrideColorSet;
            _handler.OvSetColor      = pick.OverrideColorEnabled;
            // A color is always built, red or the last picked color, even when the color box is
            // unchecked. OvSetColor tells the handler whether to use it.
            _handler.OvColor         = new Autodesk.Revit.DB.Color(pick.Red, pick.Green, pick.Blue);
            _handler.OvSetWeight     = pick.OverrideWeight;
            _handler.OvWeight        = pick.Weight;
            _handler.OvSetPattern    = pick.OverridePattern;
            // A missing pattern id is sent as InvalidElementId, so the handler never receives
            // null.
            _handler.OvPatternId     = pick.PatternId ?? ElementId.InvalidElementId;
            SafeEvent.RaiseQueued(_externalEvent);
            // The status text follows the Clear All flag; in every other case it reports that
            // overrides were applied.
            ShowStatus(pick.OverrideColorSet
                ? Lang.T($"{selected.Count} of Layers - Overrides Cleared.",       $"레이어 {selected.Count}개 - 오버라이드 초기화됨")
                : Lang.T($"{selected.Count} of Layers - Overrides Applied.", $"레이어 {selected.Count}개 - 오버라이드 적용됨"));
        }

        /// <summary>색상 / 선 두께 / 선 패턴 오버라이드 대화상자</summary>
        private OverrideOptions ShowOverrideDialog(List<CadLayerItem> selected)
        {
            // Builds a modal dialog in code from four sections (clear all, color, line weight,
            // line pattern) plus OK and Cancel buttons. Returns the user's choices, or null if OK
            // was not pressed.
            int count = selected.Count;
            // Owner is this window, so CenterOwner places the dialog over it, and closing the
            // dialog returns focus here.
            var dlg = new Window
            {
                Title  = Lang.T($"Override - {count} Item(s)", $"오버라이드 - {count}개 항목"),
                Width  = 320,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner   = this,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f0f0f0")),
            };

            // Every section is stacked into this panel, which becomes the dialog's content just
            // before it is shown.
            var panel = new StackPanel { Margin = new Thickness(16) };

            // ① 항목 오버라이드 지우개(Clear All Overrides)
            var chkClear = new CheckBox
            {
                Content = Lang.T("Clear All Overrides for Items", "모든 오버라이드 지우기"),
                Margin  = new Thickness(0, 0, 0, 12)
            };
            panel.Children.Add(chkClear);

            // ② 표면 패턴(선) 색상 (기본: 빨강) — 클릭하면 색상 선택 창
            Document doc = _uiApp.ActiveUIDocument?.Document;

            // Pre-checks the color only when every selected row has a color override and they all
            // share one RGB. For example, two rows both at (0,128,255) start checked with that
            // color; if one of them differs, the box starts unchecked with red.
            bool allHaveOv = count > 0
                              && selected.All(x => x.HasOverrideColor)
                              && selected.Select(x => (x.OvColorR, x.OvColorG, x.OvColorB)).Distinct().Count() == 1;
            // An array rather than three locals, so the picker lambdas can update it and the
            // returned result reads the final values.
            var initRGB = allHaveOv ? new byte[] { selected[0].OvColorR, selected[0].OvColorG, selected[0].OvColorB }
                                     : new byte[] { 255, 0, 0 };

            // The checkbox state decides OvSetColor; picking a color also checks it.
            var chkColor = new CheckBox
            {
                Content = Lang.T("Surface Patterns Color", "표면 패턴 색상"),
                IsChecked = allHaveOv,
                Margin  = new Thickness(0, 0, 0, 4)
            };
            panel.Children.Add(chkColor);

            // Transparent when the rows do not share a color, even though initRGB then holds red.
            var swatch = new Border
            {
                Width = 52, Height = 24,
                CornerRadius = new CornerRadius(3),
                BorderBrush  = new SolidColorBrush(Colors.Gray),
                BorderThickness = new Thickness(1),
                Background = allHaveOv
                    ? (Brush)new SolidColorBrush(Color.FromRgb(initRGB[0], initRGB[1], initRGB[2]))
                    : Brushes.Transparent,
                Cursor = Cursors.Hand
            };
            // The swatch and this button open the same picker with the same result handling.
            var btnColor = new Button
            {
                Content = Lang.T("Color...", "색상..."),
                Height  = 24,
                Padding = new Thickness(10, 0, 10, 0),
                Margin  = new Thickness(8, 0, 0, 0)
            };
            // Opens the picker at the current color. On OK it stores the new color, repaints the
            // swatch and checks the color box. On cancel nothing changes.
            btnColor.Click += (s, ev) =>
            {
                var picked = PickColor(initRGB[0], initRGB[1], initRGB[2]);
                if (picked != null)
                {
                    initRGB[0] = picked.Value.R; initRGB[1] = picked.Value.G; initRGB[2] = picked.Value.B;
                    swatch.Background = new SolidColorBrush(picked.Value);
                    chkColor.IsChecked = true;
                }
            };
            // Clicking the swatch does the same as the Color button.
            swatch.MouseLeftButtonDown += (s, ev) =>
            {
                var picked = PickColor(initRGB[0], initRGB[1], initRGB[2]);
                if (picked != null)
                {
                    initRGB[0] = picked.Value.R; initRGB[1] = picked.Value.G; initRGB[2] = picked.Value.B;
                    swatch.Background = new SolidColorBrush(picked.Value);
                    chkColor.IsChecked = true;
                }
            };
            // Indented under its checkbox, like the weight and pattern combo boxes.
            var swatchRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(18, 0, 0, 12)
            };
            swatchRow.Children.Add(swatch);
            swatchRow.Children.Add(btnColor);
            panel.Children.Add(swatchRow);

            // ③ 표면 패턴 선 두께 (1~16) — 기본: 체크 해제
            var chkWeight = new CheckBox
            {
                Content = Lang.T("Surface Patterns Line Width  Other", "표면 패턴 선 두께  기타"),
                Margin  = new Thickness(0, 0, 0, 4)
            };
            panel.Children.Add(chkWeight);
            // Lists weights 1 through 16, so the returned Weight is SelectedIndex + 1; index 4
            // gives weight 5.
            var cmbWeight = new ComboBox
            {
                Margin = new Thickness(18, 0, 0, 12),
                Width  = 70,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            for (int i = 1; i <= 16; i++) cmbWeight.Items.Add(i);
            // Set before the SelectionChanged handler is attached, so the default choice does not
            // check the weight box.
            cmbWeight.SelectedIndex = 0;
            // Any later change of weight checks the box, so picking a value is enough to apply it.
            cmbWeight.SelectionChanged += (s, ev) => chkWeight.IsChecked = true;
            panel.Children.Add(cmbWeight);

            // ④ 표면 패턴 선 구성(Pattern) — 기본: <Solid> (체크 해제)
            var chkPattern = new CheckBox
            {
                Content = Lang.T("Surface Patterns Line Pattern", "표면 패턴 선 구성"),
                Margin  = new Thickness(0, 0, 0, 4)
            };
            panel.Children.Add(chkPattern);

            // Entries are ComboBoxItems whose Tag holds the pattern's ElementId. Both the
            // preselection and the result read that Tag.
            var cmbPattern = new ComboBox
            {
                Margin = new Thickness(18, 0, 0, 14),
                Width  = 220,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The solid entry always comes first, at index 0, and is listed even when there is no
            // active document.
            cmbPattern.Items.Add(MakeLinePatternItem(Lang.T("<Solid>", "<실선>"), LinePatternElement.GetSolidPatternId(), doc, true));
            // Without an active document only the solid entry is offered.
            if (doc != null)
            {
                // Every line pattern element in the document, ordered by name and placed after the
                // solid entry.
                var patterns = new FilteredElementCollector(doc)
                    .OfClass(typeof(LinePatternElement))
                    .Cast<LinePatternElement>()
                    .OrderBy(lp => lp.Name);
                foreach (var lp in patterns)
                    cmbPattern.Items.Add(MakeLinePatternItem(lp.Name, lp.Id, doc, false));
            }
            // Set before the handler is attached, like the weight box, so the pattern box starts
            // unchecked.
            cmbPattern.SelectedIndex = 0;
            cmbPattern.SelectionChanged += (s, ev) => chkPattern.IsChecked = true;
            panel.Children.Add(cmbPattern);

            // 초기 선택: 모든 항목의 패턴 오버라이드가 같으면 그 패턴을 선택하고 체크
            bool allHavePattern = count > 0 && selected.All(x => x.HasOverridePattern
                                                             && x.OvPatternId != null
                                                             && x.OvPatternId != ElementId.InvalidElementId);
            // Preselects only when every row has a valid pattern override and all of them share
            // one id.
            if (allHavePattern
                && selected.Select(x => x.OvPatternId).Distinct().Count() == 1)
            {
                var target = selected[0].OvPatternId;
                // Searches the combo for the entry tagged with the shared id. If none matches, the
                // solid entry stays selected, but the box is still checked below.
                for (int i = 0; i < cmbPattern.Items.Count; i++)
                {
                    if (cmbPattern.Items[i] is ComboBoxItem cbi
                        && cbi.Tag is ElementId eid
                        && eid == target)
                    {
                        // Changing the index here already fires SelectionChanged, which checks
                        // chkPattern.
                        cmbPattern.SelectedIndex = i;
                        break;
                    }
                }
                // Checked even when no entry matched, so the result can send a pattern override
                // while the solid entry is selected.
                chkPattern.IsChecked = true;
            }

            // "Clear All" 체크 시 나머지 오버라이드 컨트롤 비활성화 (Clear All 우선)
            chkClear.Checked   += (s, ev) => SyncOverrideEnabled();
            // SyncOverrideEnabled runs only on these events. Clear All starts unchecked, so every
            // control starts enabled.
            chkClear.Unchecked += (s, ev) => SyncOverrideEnabled();

            // Disables the color, weight and pattern controls while Clear All is checked, but
            // leaves their checked states alone, so OverrideOptions can still carry those flags.
            void SyncOverrideEnabled()
            {
                bool enable = chkClear.IsChecked != true;
                chkColor.IsEnabled = enable;
                swatch.IsEnabled   = enable;
                btnColor.IsEnabled = enable;
                chkWeight.IsEnabled  = enable;
                cmbWeight.IsEnabled  = enable;
                chkPattern.IsEnabled = enable;
                cmbPattern.IsEnabled = enable;
            }
            // Set only by the OK button. Cancel, Esc (through IsCancel) and the title-bar close
            // all leave it false.
            bool ok = false;
            var btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // IsDefault makes Enter act as OK.
            var btnOk     = new Button { Content = Lang.T("OK", "확인"),     Width = 78,
                                          Height = 30, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
            var btnCancel = new Button { Content = Lang.T("Cancel", "취소"), Width = 68, Height = 30, IsCancel = true };
            // The flag is set before Close, so it is already true when ShowDialog returns.
            btnOk.Click     += (s, ev) => { ok = true; dlg.Close(); };
            btnCancel.Click += (s, ev) => dlg.Close();
            btnRow.Children.Add(btnOk);
            btnRow.Children.Add(btnCancel);
            panel.Children.Add(btnRow);

            dlg.Content = panel;
            // Blocks until the dialog closes. The results are then read from the controls, which
            // still exist.
            dlg.ShowDialog();

            // Any way of closing other than OK yields null.
            if (!ok) return null;

            // The pattern id defaults to invalid and takes the selected entry's Tag only when that
            // Tag is a valid ElementId.
            var pid = ElementId.InvalidElementId;
            if (cmbPattern.SelectedItem is ComboBoxItem pi && pi.Tag is ElementId theId
                && theId != null && theId != ElementId.InvalidElementId)
                pid = theId;

            // Weight is always filled in, even when OverrideWeight is false; the flags decide what
            // the handler applies.
            return new OverrideOptions
            {
                OverrideColorSet     = chkClear.IsChecked == true,
                OverrideColorEnabled = chkColor.IsChecked == true,
                Red = initRGB[0], Green = initRGB[1], Blue = initRGB[2],
                OverrideWeight  = chkWeight.IsChecked == true,
                Weight          = cmbWeight.SelectedIndex + 1,
                OverridePattern = chkPattern.IsChecked == true,
                PatternId       = pid
            };
        }

        /// <summary>선 패턴 미리보기 아이콘</summary>
        private static FrameworkElement MakeLinePatternIcon(ElementId id, Document doc, bool isSolid)
        {
            // Builds a 108 by 16 preview. The line runs from x 2 to x 104 at mid-height.
            var border = new Border { Width = 108, Height = 16, VerticalAlignment = VerticalAlignment.Center };

            // Stays solid unless dash values are set below.
            var line = new System.Windows.Shapes.Line
            {
                X1 = 2, Y1 = 8, X2 = 104, Y2 = 8,
                Stroke = Brushes.Black,
                StrokeThickness = 1.6,
                StrokeDashCap = PenLineCap.Flat,
                SnapsToDevicePixels = true
            };

            // The solid entry, and any call without a document, keep the plain line.
            if (!isSolid && doc != null)
            {
                try
                {
                    // Any step may return null. Such cases, and empty segment lists, fall through
                    // to the solid line.
                    var lpe = doc.GetElement(id) as LinePatternElement;
                    var pat = lpe?.GetLinePattern();
                    var segs = pat?.GetSegments();
                    // An empty or missing segment list leaves the line solid.
                    if (segs != null && segs.Count > 0)
                    {
                        // Sums the absolute segment lengths so one full pattern cycle can be
                        // scaled to a fixed preview length.
                        double totalMm = 0;
                        foreach (var s in segs) totalMm += Math.Abs(s.Length);
                        // Maps one full cycle to 26 units. For segments of 6 and 3 (total 9), the
                        // scale is 26/9, about 2.89. A zero total keeps a scale of 1.
                        double scale = totalMm > 0 ? 26.0 / totalMm : 1.0;

                        // WPF reads StrokeDashArray values as multiples of the stroke thickness,
                        // which is why each value below is divided by 1.6.
                        var dash = new DoubleCollection();
                        foreach (var s in segs)
                        {
                            // With the 6 and 3 example, this gives about 17.3 and 8.7 units, then
                            // about 10.8 and 5.4 after the division.
                            double mm = Math.Abs(s.Length) * scale;
                            // Dots get a fixed 1.2 units whatever the scale. Any length below 0.4
                            // units is raised to 0.4 before dividing.
                            if (s.Type == LinePatternSegmentType.Dot) mm = 1.2;
                            // 최소 0.4 보장, 선 굵기 기준으로 정규화
                            dash.Add(Math.Max(0.4, mm) / line.StrokeThickness);
                        }
                        // 짝수 개로 맞춤
                        if (dash.Count % 2 == 1) dash.Add(1.0);
                        // An odd count is padded with a 1.0 gap first, so dashes and gaps keep
                        // alternating the same way on every repeat.
                        line.StrokeDashArray = dash;
                    }
                }
                catch { /* 패턴 정보가 없으면 실선으로 표시 */ }
            }

            // If an exception was caught above, the line is still solid.
            border.Child = line;
            return border;
        }

        /// <summary>콤보박스 전용 — 아이콘 + 이름</summary>
        private static ComboBoxItem MakeLinePatternItem(string name, ElementId id, Document doc, bool isSolid)
        {
            // Each entry shows the preview icon, then the name.
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(MakeLinePatternIcon(id, doc, isSolid));
            content.Children.Add(new TextBlock
            {
                Text = name,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11
            });
            // The Tag carries the pattern id, so the dialog can match and return it without
            // parsing the name.
            return new ComboBoxItem
            {
                Content = content,
                Tag = id
            };
        }

        // ───────────────────────────────────────
        // 색상 선택 팝업 (색상 팔레트 + R/G/B 숫자 입력)
        // ───────────────────────────────────────
        private Color? PickColor(byte r, byte g, byte b)
        {
            // A modal color picker that offers palette swatches and R, G and B text boxes. It
            // returns the color from the text boxes on OK, or null otherwise.
            var dlg = new Window
            {
                Title  = Lang.T("Line Color", "선 색상"),
                Width  = 344,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner   = this,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f0f0f0")),
            };

            // Stacked in order: palette, preview, RGB row, buttons.
            var panel = new StackPanel { Margin = new Thickness(14) };

            // R  G  B 숫자 입력
            var txtR = MakeRgbBox(r.ToString());
            // Each box starts with the incoming channel value as decimal text.
            var txtG = MakeRgbBox(g.ToString());
            var txtB = MakeRgbBox(b.ToString());

            // 미리보기 프레임
            var preview = new Border
            {
                Height = 30,
                CornerRadius = new CornerRadius(4),
                BorderBrush = new SolidColorBrush(Colors.Gray),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 10),
                Background = new SolidColorBrush(Color.FromRgb(r, g, b))
            };

            // Rebuilds the preview from all three boxes. Text that does not parse shows as 0 for
            // that channel.
            void UpdatePreview()
            {
                preview.Background = new SolidColorBrush(
                    Color.FromRgb(ParseRgb(txtR.Text), ParseRgb(txtG.Text), ParseRgb(txtB.Text)));
            }
            // Each keystroke in any box repaints the preview at once.
            txtR.TextChanged += (s, ev) => UpdatePreview();
            txtG.TextChanged += (s, ev) => UpdatePreview();
            txtB.TextChanged += (s, ev) => UpdatePreview();

            // 팔레트
            var palette = new[]
            {
                "#000000","#1E3C78","#134A3F","#1B3C28","#202020","#3C1E50","#2F2F2F",
                "#76C840","#B84DCB","#E8C95A",
                "#000080","#008080","#008000","#800080","#800000","#808000",
                "#FF0000","#0000FF","#FF8000","#FFFF00",
                "#00FF00","#00FFFF","#FF00FF",
                "#003366","#330066","#FF3300",
                "#FF6699","#66CCFF","#99CC00","#CC9966",
                "#666666","#808080","#999999","#BFBFBF","#FFFFFF"
            };
            // Wraps the swatches into rows within the fixed dialog width.
            var pal = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            foreach (var hex in palette)
            {
                // A palette entry that is not a valid color string would throw here, while the
                // dialog is being built.
                var c = (Color)ColorConverter.ConvertFromString(hex);
                var sw = new Border
                {
                    Width = 24, Height = 24,
                    Margin = new Thickness(2),
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(c),
                    BorderBrush = new SolidColorBrush(Colors.Gray),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    ToolTip = hex
                };
                // Each swatch captures its own c, so a click writes that swatch's color into the
                // three boxes.
                sw.MouseLeftButtonDown += (s, ev) =>
                {
                    // Each of these three assignments fires TextChanged, so the preview is
                    // repainted three times, ending at the full color.
                    txtR.Text = c.R.ToString();
                    txtG.Text = c.G.ToString();
                    txtB.Text = c.B.ToString();
                };
                pal.Children.Add(sw);
            }
            panel.Children.Add(pal);
            panel.Children.Add(preview);

            // Each box has a one-letter label in front of it.
            var rgbRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            rgbRow.Children.Add(new TextBlock { Text = "R", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 3, 0) });
            rgbRow.Children.Add(txtR);
            rgbRow.Children.Add(new TextBlock { Text = "G", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 3, 0) });
            rgbRow.Children.Add(txtG);
            rgbRow.Children.Add(new TextBlock { Text = "B", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 3, 0) });
            rgbRow.Children.Add(txtB);
            panel.Children.Add(rgbRow);

            // 확인 / 취소
            bool ok = false;
            // Same OK and Cancel setup as the override dialog.
            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btnOk     = new Button { Content = Lang.T("OK", "확인"),     Width = 78,
                                          Height = 30, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
            var btnCancel = new Button { Content = Lang.T("Cancel", "취소"), Width = 68, Height = 30, IsCancel = true };
            // The flag is set before Close, so it can be checked after ShowDialog returns.
            btnOk.Click     += (s, ev) => { ok = true; dlg.Close(); };
            btnCancel.Click += (s, ev) => dlg.Close();
            btnRow.Children.Add(btnOk);
            btnRow.Children.Add(btnCancel);
            panel.Children.Add(btnRow);

            dlg.Content = panel;
            // Blocks until the picker closes.
            dlg.ShowDialog();

            // Cancel, Esc or the close button return null, and the callers then keep their current
            // color.
            if (!ok) return null;
            // The color is read again from the text boxes, with the same clamping as the preview.
            return Color.FromRgb(ParseRgb(txtR.Text), ParseRgb(txtG.Text), ParseRgb(txtB.Text));
        }

        /// <summary>
        /// A narrow box, wide enough for three digits.
        /// </summary>
        private static TextBox MakeRgbBox(string value)
        {
            return new TextBox
            {
                Text = value, Width = 40, Height = 24,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        /// <summary>
        /// Unparseable or out-of-range text becomes a valid channel value.
        /// </summary>
        private static byte ParseRgb(string s) => (byte)Clamp(s, 0, 255);
        /// <summary>
        /// When TryParse fails, v is 0. Examples: "300" gives 255, "-5" gives 0, "abc" gives 0.
        /// </summary>
        private static int Clamp(string s, int min, int max) { int.TryParse(s, out int v); return v < min ? min : (v > max ? max : v); }

        // ───────────────────────────────────────
        // 유틸
        // ───────────────────────────────────────
        private List<ElementId> GetSelectedCategoryIds()
        {
            // Rows in selection order, used by Isolate and Hide.
            return LayerGrid.SelectedItems.Cast<CadLayerItem>()
                               .Select(x => x.CategoryId).ToList();
        }
        private List<ElementId> GetAllCategoryIds()
        {
            // Every row in _items, in insertion order.
            return _items.Select(x => x.CategoryId).ToList();
        }
        /// <summary>
        /// Private setter used by every action in this window.
        /// </summary>
        private void ShowStatus(string msg) => StatusText.Text = msg;

        /// <summary>Halftone 선택 완료 등 외부에서 상태 문구를 띄울 때 사용</summary>
        public void ShowStatusPublic(string msg) => ShowStatus(msg);

        /// <summary>
        /// Carries the override dialog's choices to BtnOverride_Click; it is filled only when OK is
        /// pressed.
        /// </summary>
        private class OverrideOptions
        {
            public bool OverrideColorSet;        // 모든 오버라이드 지우기
            /// <summary>
            /// True when the color box was checked; Red, Green and Blue hold the color either way.
            /// </summary>
            public bool OverrideColorEnabled;
            public byte Red;
            public byte Green;
            public byte Blue;
            public bool OverrideWeight;
            /// <summary>
            /// Ranges from 1 to 16, taken from the combo index plus one.
            /// </summary>
            public int Weight;
            public bool OverridePattern;
            public ElementId PatternId;
        }
    }
}

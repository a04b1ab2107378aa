/*
 * A WPF window inside Revit that lists the document's views, schedules, sheets and Revit links,
 * plus family types once the user asks for them. In normal mode, double-clicks, Enter and in-place
 * cell edits never touch the model directly. Each one fills the target properties of a handler
 * object and raises that handler's ExternalEvent through SafeEvent.RaiseQueued, so Revit does the
 * work in API context. In selection mode the window returns the picked element ids instead. Link
 * ids go to SelectionBroker; view ids are offered to DwgViewSelectionBroker, then ChatViewPick,
 * then SelectionBroker. The familiesLoaded flag and the view model's IsEditMode are shared state
 * that decide what loading, double-click, Enter and cell edits do. Closing cancels the DWG pick
 * and disposes whichever external events exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.AutoLink;
using QUANOVIO.ViewEdit;
using QUANOVIO.Shared;
using Strings = global::Resources.Strings;

namespace QUANOVIO.FindView
{
    public partial class FindViewWindow : Window
    {
        /// <summary>
        /// Used to find the active document when no target document was given. Its main window
        /// handle becomes this window's owner once the window has loaded.
        /// </summary>
        private readonly UIApplication uiApplication;
        private readonly FindViewViewModel viewModel;
        /// <summary>
        /// Each handler below is paired with the ExternalEvent created from it. The window sets the
        /// handler's target properties and then raises the event, and the handler reads those
        /// properties when Revit runs the event.
        /// </summary>
        private readonly OpenViewEventHandler openViewHandler;
        private readonly ExternalEvent openViewEvent;
        private readonly PlaceFamilyInstanceEventHandler placeFamilyHandler;
        private readonly ExternalEvent placeFamilyEvent;
        private readonly EditFamilyEventHandler editFamilyHandler;
        private readonly ExternalEvent editFamilyEvent;
        private readonly EditElementEventHandler editHandler;
        private readonly ExternalEvent editEvent;
        /// <summary>
        /// True for either selection flag; isLinkSelect narrows selection mode to picking Revit
        /// link instances.
        /// </summary>
        private readonly bool isSelectionMode;
        private readonly bool isLinkSelect;
        /// <summary>
        /// When non-null, every load and reload uses this document instead of the active one.
        /// </summary>
        private readonly Document targetDocument;
        /// <summary>
        /// LoadAll skips families until the user asks for them once, through the Load button or a
        /// reload while the Families tab is showing. After that the flag stays true and every
        /// reload includes families.
        /// </summary>
        private bool familiesLoaded;

        // When set, confirming a selection hides the window instead of closing it.
        public bool KeepAliveOnConfirm { get; set; }

        /// <summary>
        /// Set only by the view-picking confirm path; link confirms and cancels leave it as the
        /// empty list.
        /// </summary>
        public List<ElementId> SelectedViewIds { get; private set; } = new List<ElementId>();

        /// <summary>
        /// Prefers the explicit target document and falls back to the active UI document. It
        /// returns null when neither exists, and callers treat that as nothing to load.
        /// </summary>
        private Document GetDocument()
        {
            return targetDocument ?? uiApplication?.ActiveUIDocument?.Document;
        }

        // Font size of the lists, kept within these bounds and saved locally.
        private const double MinFontSize = 10.0, MaxFontSize = 22.0;
        /// <summary>
        /// Replaced in the constructor by the saved size, clamped to the range above.
        /// </summary>
        private double mainFontSize = 12.0;

        /// <summary>
        /// A true linkSelect turns on selection mode even when selectionMode is false. The view
        /// model becomes the DataContext before LoadAll fills it, so the grids bind to the loaded
        /// lists.
        /// </summary>
        public FindViewWindow(UIApplication uiApp, bool selectionMode = false, Document targetDoc = null, bool linkSelect = false)
        {
            InitializeComponent();
            TypeAhead.Attach(this);
            uiApplication = uiApp; isLinkSelect = linkSelect; isSelectionMode = selectionMode || linkSelect; targetDocument = targetDoc;

            viewModel = new FindViewViewModel();
            DataContext = viewModel;

            // The Revit external events exist only outside selection mode. In selection mode
            // openViewEvent, placeFamilyEvent, editFamilyEvent and editEvent stay null, and the null
            // checks in the handlers and in OnClosed rely on that.
            if (!isSelectionMode)
            {
                openViewHandler = new OpenViewEventHandler(); openViewEvent = SafeEvent.Create(openViewHandler);
                placeFamilyHandler = new PlaceFamilyInstanceEventHandler(); placeFamilyEvent = SafeEvent.Create(placeFamilyHandler);
                editFamilyHandler = new EditFamilyEventHandler(); editFamilyEvent = SafeEvent.Create(editFamilyHandler);
                editHandler = new EditElementEventHandler(); editEvent = SafeEvent.Create(editHandler);
            }

            if (isSelectionMode)
            {
                // Selection mode shows the confirm button and hides the edit toggle, so cells
                // cannot be switched into edit mode here.
                ConfirmButton.Visibility = Visibility.Visible;
                EditModeToggle.Visibility = Visibility.Collapsed;
                // A link pick restricts only the links grid to single selection; a view pick
                // restricts the views and schedules grids.
                if (isLinkSelect) { LinksGrid.SelectionMode = DataGridSelectionMode.Single; StatusText.Text = Lang.T("Only submit Revit Link instances. Do NOT submit family instances.", "仅确认 Revit 链接实例，请勿确认视图族文件实例。"); Title = Lang.T("AutoLink - Select Main Revit File", "AutoLink - 选择主 Revit 文件"); }
                else { ViewsGrid.SelectionMode = DataGridSelectionMode.Single; SchedulesGrid.SelectionMode = DataGridSelectionMode.Single; StatusText.Text = Lang.T("Only submit Drafting view and View template. Do NOT submit sheet or family instances.", "仅确认图纸/视图，请勿确认视图族文件实例。"); Title = Lang.T("AutoLink - Select DWG Attaching View", "AutoLink - 选择导入 DWG 的视图"); }
            }

            // The theme is applied before the font size and the data load, so the first render
            // already uses the stored theme brushes.
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));

            // Restores the saved size without writing it straight back.
            ApplyMainFontSize(FindViewUiPrefs.LoadFontSize(), save: false);
            // After load the window is owned by the Revit main window, and any failure there is
            // swallowed. Link mode then switches to the tab whose header is "Revit Links"; other
            // modes focus the search box.
            Loaded += (_, _) =>
            {
                try { System.Windows.Interop.WindowInteropHelper helper = new System.Windows.Interop.WindowInteropHelper(this); helper.Owner = uiApp.MainWindowHandle; } catch { }
                if (isLinkSelect) { foreach (var t in ViewTabs.Items.OfType<System.Windows.Controls.TabItem>()) if (t.Header as string == "Revit Links") { ViewTabs.SelectedItem = t; break; } }
                else { SearchBox.Focus(); }
            };

            // The constructor loads data, so the window is filled before it is shown. Without a
            // document a warning appears and the grids stay empty.
            LoadAll();
        }

        /// <summary>
        /// Flips the theme stored for this window, then reapplies the brushes and updates the
        /// toggle. The tooltip reads "Light theme" while dark is active and "Dark theme" otherwise.
        /// </summary>
        private void OnThemeToggleClick(object sender, RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
            ThemeToggleButton.ToolTip = ThemeManager.ForWindow(this) ? Lang.T("Light theme", "浅色主题") : Lang.T("Dark theme", "深色主题");
        }

        /// <summary>
        /// Both branches assign the same 38 resource keys and differ only in colors. Switching back
        /// and forth therefore leaves no brush from the other theme behind.
        /// </summary>
        private void ApplyTheme(bool isDark)
        {
            if (isDark)
            {
                SetBrush(Strings.Yc(), Strings.Dz()); SetBrush(Strings.eI(), Strings.da());
                SetBrush(Strings.Yd(), Strings.db()); SetBrush(Strings.CXR(), Strings.da());
                SetBrush(Strings.dG(), Strings.db()); SetBrush(Strings.YE(), Strings.dd());
                SetBrush(Strings.Ye(), Strings.ek()); SetBrush(Strings.YF(), Strings.aak());
                SetBrush(Strings.en(), Strings.abG()); SetBrush(Strings.Yl(), Strings.abH());
                SetBrush(Strings.YG(), Strings.dc()); SetBrush(Strings.Yh(), Strings.db());
                SetBrush(Strings.YI(), Strings.abH()); SetBrush(Strings.CXr(), Strings.BH());
                SetBrush(Strings.abL(), Strings.dc()); SetBrush(Strings.abK(), Strings.db());
                SetBrush(Strings.abk(), Strings.abg()); SetBrush(Strings.rH(), Strings.ua());
                SetBrush(Strings.YD(), Strings.ua()); SetBrush(Strings.CXS(), Strings.da());
                SetBrush(Strings.CXs(), Strings.bAk()); SetBrush(Strings.CXT(), Strings.CXt());
                SetBrush(Strings.CXU(), Strings.aWW()); SetBrush(Strings.CXu(), Strings.CXV());
                SetBrush(Strings.CXv(), Strings.abg()); SetBrush(Strings.CXW(), Strings.CXw());
                SetBrush(Strings.CXX(), Strings.apn()); SetBrush(Strings.CXx(), Strings.CXY());
                SetBrush(Strings.CXy(), Strings.abg()); SetBrush(Strings.CXZ(), Strings.CXz());
                SetBrush(Strings.CxA(), Strings.Cxa()); SetBrush(Strings.CxB(), Strings.apo());
                SetBrush(Strings.Cxb(), Strings.CXw()); SetBrush(Strings.CxC(), Strings.apn());
                SetBrush(Strings.Cxc(), Strings.CxD()); SetBrush(Strings.Cxd(), Strings.apo());
                SetBrush(Strings.CxE(), Strings.abg()); SetBrush(Strings.Cxe(), Strings.CxF());
            }
            else
            {
                SetBrush(Strings.Yc(), Strings.Bj()); SetBrush(Strings.eI(), Strings.BH());
                SetBrush(Strings.Yd(), Strings.BK()); SetBrush(Strings.CXR(), Strings.Cxf());
                SetBrush(Strings.dG(), Strings.eo()); SetBrush(Strings.YE(), Strings.abN());
                SetBrush(Strings.Ye(), Strings.BN()); SetBrush(Strings.YF(), Strings.Bg());
                SetBrush(Strings.en(), Strings.abn()); SetBrush(Strings.Yl(), Strings.CSO());
                SetBrush(Strings.YG(), Strings.BK()); SetBrush(Strings.Yh(), Strings.dq());
                SetBrush(Strings.YI(), Strings.CSO()); SetBrush(Strings.CXr(), Strings.BVk());
                SetBrush(Strings.abL(), Strings.dP()); SetBrush(Strings.abK(), Strings.eo());
                SetBrush(Strings.abk(), Strings.BvL()); SetBrush(Strings.rH(), Strings.CxG());
                SetBrush(Strings.YD(), Strings.bUa()); SetBrush(Strings.CXS(), Strings.BK());
                SetBrush(Strings.CXs(), Strings.BN()); SetBrush(Strings.CXT(), Strings.BH());
                SetBrush(Strings.CXU(), Strings.abN()); SetBrush(Strings.CXu(), Strings.dq());
                SetBrush(Strings.CXv(), Strings.dS()); SetBrush(Strings.CXW(), Strings.Cxg());
                SetBrush(Strings.CXX(), Strings.CxH()); SetBrush(Strings.CXx(), Strings.dq());
                SetBrush(Strings.CXy(), Strings.abn()); SetBrush(Strings.CXZ(), Strings.bsN());
                SetBrush(Strings.CxA(), Strings.Cxh()); SetBrush(Strings.CxB(), Strings.abq());
                SetBrush(Strings.Cxb(), Strings.Cxg()); SetBrush(Strings.CxC(), Strings.CxH());
                SetBrush(Strings.Cxc(), Strings.CxI()); SetBrush(Strings.Cxd(), Strings.abq());
                SetBrush(Strings.CxE(), Strings.abn()); SetBrush(Strings.Cxe(), Strings.Bo());
            }
        }

        /// <summary>
        /// ColorConverter.ConvertFromString throws on text it cannot parse. The key gets a new
        /// SolidColorBrush object rather than a change to the existing one.
        /// </summary>
        private void SetBrush(string key, string colorText)
        {
            System.Windows.Media.Color color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorText);
            Resources[key] = new System.Windows.Media.SolidColorBrush(color);
        }

        // --------------------------------------------------------
        // List font size (A− / A+ buttons), saved through FindViewUiPrefs.
        // --------------------------------------------------------
        private void ApplyMainFontSize(double size, bool save = true)
        {
            // Clamps to 10–22. For example, A+ at 22 asks for 23, which stays 22, and that size is
            // still saved.
            if (size < MinFontSize) size = MinFontSize; if (size > MaxFontSize) size = MaxFontSize;
            mainFontSize = size;
            // The grids take the size from this window resource rather than from a property on
            // each control.
            Resources[Strings.blm()] = size;
            // The label shows the rounded integer, so 12.0 displays as "12"; the null check guards
            // the label.
            if (FontSizeLabel != null) FontSizeLabel.Text = ((int)Math.Round(size)).ToString();
            if (save) FindViewUiPrefs.SaveFontSize(size);
        }

        /// <summary>
        /// Each click moves the size one step and saves the clamped result.
        /// </summary>
        private void OnFontSmallerClick(object sender, RoutedEventArgs e) => ApplyMainFontSize(mainFontSize - 1, save: true);
        private void OnFontLargerClick(object sender, RoutedEventArgs e) => ApplyMainFontSize(mainFontSize + 1, save: true);

        /// <summary>
        /// Views, sheets and links always load; families load only once familiesLoaded has been
        /// set.
        /// </summary>
        private void LoadAll()
        {
            var doc = GetDocument();
            if (doc == null)
            {
                // No document means nothing is loaded and the current lists are left as they are.
                Msg.Show(Lang.T("No active document", "当前没有活动文档"), Strings.Hn(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            viewModel.LoadViews(doc);
            viewModel.LoadSheets(doc);
            viewModel.LoadLinks(doc);
            if (familiesLoaded)
                viewModel.LoadFamilies(doc);
        }

        /// <summary>
        /// Reloads every list from the current document; F5 also lands here with null arguments.
        /// </summary>
        private void OnReloadClick(object sender, RoutedEventArgs e)
        {
            var doc = GetDocument();
            if (doc == null) return;

            // Reloading while the Families tab is showing counts as asking for families. The flag
            // is set before the loads, so this same reload fills that tab and hides its overlay.
            if (ViewTabs.SelectedItem is System.Windows.Controls.TabItem tabItem && tabItem.Header?.ToString() == "Revit Families")
                familiesLoaded = true;

            viewModel.LoadViews(doc);
            viewModel.LoadSheets(doc);
            viewModel.LoadLinks(doc);
            if (familiesLoaded)
            {
                if (FamiliesOverlay != null) FamiliesOverlay.Visibility = Visibility.Collapsed;
                viewModel.LoadFamilies(doc);
            }
        }

        private void OnBrowserOrganizationClick(object sender, RoutedEventArgs e)
        {
            // When UseBrowserOrganization reports false, the user gets a localized notice instead
            // of any change.
            if (!viewModel.UseBrowserOrganization())
                Msg.Notify(this, Lang.T(Strings.Cxj(), Strings.CxK()));
        }

        private void OnClearGroupingLevelClick(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the grouping level to clear, and its position in
            // GroupingLevels is what the view model expects.
            var level = (sender as FrameworkElement)?.DataContext as GroupingLevel;
            if (level == null) return;
            int index = viewModel.GroupingLevels.IndexOf(level);
            viewModel.ClearGroupingLevel(index);
        }

        private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The view model is told first; then the families overlay shows only on the Families
            // tab before families have ever been loaded.
            viewModel.NotifyTabChanged();
            if (ViewTabs.SelectedItem is System.Windows.Controls.TabItem tabItem && tabItem.Header?.ToString() == "Revit Families" && !familiesLoaded && FamiliesOverlay != null)
            {
                FamiliesOverlay.Visibility = Visibility.Visible;
                return;
            }
            if (FamiliesOverlay != null)
                FamiliesOverlay.Visibility = Visibility.Collapsed;
        }

        private void OnViewsGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // In selection mode a double-click does nothing, and in edit mode it does not open the
            // view.
            if (isSelectionMode) return;
            if (!viewModel.IsEditMode) OpenView(ViewsGrid.SelectedItem as ViewItem);
        }

        private void OnViewsGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void OnViewsGridSorting(object sender, DataGridSortingEventArgs e)
        {
            // Marking the event handled cancels the DataGrid's own sort so the view model orders
            // the rows. Columns without a SortMemberPath are ignored. All header arrows are
            // cleared and only the clicked column gets the direction the view model now reports.
            e.Handled = true;
            if (string.IsNullOrEmpty(e.Column.SortMemberPath)) return;
            viewModel.ToggleSort(e.Column.SortMemberPath);
            foreach (DataGridColumn column in ViewsGrid.Columns) column.SortDirection = null;
            e.Column.SortDirection = viewModel.SortDirection;
        }

        private void OnSchedulesGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (isSelectionMode) return;
            if (!viewModel.IsEditMode) OpenView(SchedulesGrid.SelectedItem as ViewItem);
        }

        private void OnSchedulesGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void OnSchedulesGridSorting(object sender, DataGridSortingEventArgs e)
        {
            // Same pattern as the views grid, using the schedule sort state.
            e.Handled = true;
            if (string.IsNullOrEmpty(e.Column.SortMemberPath)) return;
            viewModel.ToggleScheduleSort(e.Column.SortMemberPath);
            foreach (DataGridColumn column in SchedulesGrid.Columns) column.SortDirection = null;
            e.Column.SortDirection = viewModel.ScheduleSortDirection;
        }

        private void OnSheetsGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the sheet through the external event. The event is null in selection mode, and
            // the null check covers that case too.
            if (isSelectionMode) return;

            var item = SheetsGrid.SelectedItem as SheetItem;
            if (item?.RevitSheet == null || openViewEvent == null) return;

            openViewHandler.TargetView = item.RevitSheet;
            SafeEvent.RaiseQueued(openViewEvent);
        }

        private void OnSheetsGridSorting(object sender, DataGridSortingEventArgs e)
        {
            // Same pattern, using the sheet sort state.
            e.Handled = true;
            if (string.IsNullOrEmpty(e.Column.SortMemberPath)) return;
            viewModel.ToggleSheetSort(e.Column.SortMemberPath);
            foreach (DataGridColumn column in SheetsGrid.Columns) column.SortDirection = null;
            e.Column.SortDirection = viewModel.SheetSortDirection;
        }

        private void OnLoadFamiliesClick(object sender, RoutedEventArgs e)
        {
            var doc = GetDocument();
            if (doc == null) return;

            // Once set, the flag is never cleared, so later reloads keep refreshing families.
            familiesLoaded = true;
            if (FamiliesOverlay != null)
                FamiliesOverlay.Visibility = Visibility.Collapsed;
            viewModel.LoadFamilies(doc);
        }

        private void OnFamiliesGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (isSelectionMode) return;

            // A double-click places an instance of the selected family type through the
            // place-family event.
            var item = FamiliesGrid.SelectedItem as FamilySymbolItem;
            if (item?.RevitSymbol == null) return;

            if (placeFamilyEvent == null) return;

            placeFamilyHandler.TargetSymbol = item.RevitSymbol;
            SafeEvent.RaiseQueued(placeFamilyEvent);
        }

        private void OnEditFamilyClick(object sender, RoutedEventArgs e)
        {
            var item = FamiliesGrid.SelectedItem as FamilySymbolItem;
            // There is no selection-mode test here: editFamilyEvent is null in that mode, so the
            // call returns.
            if (item?.RevitSymbol == null || editFamilyEvent == null) return;

            editFamilyHandler.TargetSymbol = item.RevitSymbol;
            SafeEvent.RaiseQueued(editFamilyEvent);
        }

        private void OnFamiliesGridSorting(object sender, DataGridSortingEventArgs e)
        {
            // Same pattern, using the family sort state.
            e.Handled = true;
            if (string.IsNullOrEmpty(e.Column.SortMemberPath)) return;
            viewModel.ToggleFamilySort(e.Column.SortMemberPath);
            foreach (DataGridColumn column in FamiliesGrid.Columns) column.SortDirection = null;
            e.Column.SortDirection = viewModel.FamilySortDirection;
        }

        /// <summary>
        /// Only shows the link's name, path and status. It works in every mode and raises no Revit
        /// event.
        /// </summary>
        private void OnLinksGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = LinksGrid.SelectedItem as RevitLinkItem;
            if (item == null) return;

            Msg.Show(
                string.Format(Lang.T("Revit Link: {0}\nPath: {1}\nStatus: {2}", "Revit 链接：{0}\n路径：{1}\n状态：{2}"), item.Name, item.LinkPath, item.Status),
                Lang.T("DWG attaching views", "导入DWG的视图"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void OnLinksGridSorting(object sender, DataGridSortingEventArgs e)
        {
            // Same pattern, using the link sort state.
            e.Handled = true;
            if (string.IsNullOrEmpty(e.Column.SortMemberPath)) return;
            viewModel.ToggleLinkSort(e.Column.SortMemberPath);
            foreach (DataGridColumn column in LinksGrid.Columns) column.SortDirection = null;
            e.Column.SortDirection = viewModel.LinkSortDirection;
        }

        // --------------------------------------------------------
        // In-place edit: map grid + column to element id, field and value,
        // then write through the edit handler.
        // --------------------------------------------------------
        private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are left to the grid; only committed text is considered.
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            // Edits go through only in edit mode; editEvent is null in selection mode.
            if (!viewModel.IsEditMode || editEvent == null) return;

            var grid = sender as DataGrid;
            // The column is recognized by its binding path, despite the variable name. Only the
            // pairs below are editable; any other grid or column returns.
            string header = ((e.Column as DataGridBoundColumn)?.Binding as System.Windows.Data.Binding)?.Path?.Path;
            string fieldKey = null;
            // The views and schedules grids share one binding path but get different keys, and the
            // sheets grid has two editable columns.
            if (grid == ViewsGrid && header == Strings.BQ()) fieldKey = Strings.bMc();
            else if (grid == SchedulesGrid && header == Strings.BQ()) fieldKey = Strings.Cxo();
            else if (grid == SheetsGrid && header == Strings.bAP()) fieldKey = Strings.bAP();
            else if (grid == SheetsGrid && header == Strings.BQ()) fieldKey = Strings.bAp();
            else if (grid == FamiliesGrid && header == Strings.BQ()) fieldKey = Strings.aEd();
            if (fieldKey == null) return;

            // Only text-box editors are handled, and the text is trimmed before comparison.
            if (!(e.EditingElement is System.Windows.Controls.TextBox tb)) return;
            string value = tb.Text?.Trim() ?? string.Empty;

            // The row item must be the type that matches the field and must have an Id, or nothing
            // is written.
            ElementId id = null; string original = null; EditField field;
            object item = e.Row?.Item;
            if (fieldKey == Strings.bMc() || fieldKey == Strings.Cxo())
            {
                if (!(item is ViewItem vi) || vi.Id == null) return;
                id = vi.Id; original = vi.Name; field = EditField.ViewName;
            }
            else if (fieldKey == Strings.bAP())
            {
                if (!(item is SheetItem si) || si.Id == null) return;
                id = si.Id; original = si.SheetNumber; field = EditField.SheetNumber;
            }
            else if (fieldKey == Strings.bAp())
            {
                if (!(item is SheetItem si) || si.Id == null) return;
                id = si.Id; original = si.Name; field = EditField.SheetName;
            }
            else if (fieldKey == Strings.aEd())
            {
                if (!(item is FamilySymbolItem fi) || fi.Id == null) return;
                id = fi.Id; original = fi.Name; field = EditField.TypeName;
            }
            else return;

            // The comparison uses trimmed text. Typing " A101 " over "A101" counts as unchanged.
            if (value == original) return; // unchanged → no write

            // A blank name is never sent to Revit. The revert is posted through the dispatcher so
            // it runs after the grid has committed the blank text into the item, and the old value
            // wins.
            if (string.IsNullOrWhiteSpace(value))
            {
                Dispatcher.BeginInvoke(new Action(() => RevertValue(item, fieldKey, original)));
                return;
            }

            RequestEdit(id, field, value, item, fieldKey, original);
        }

        /// <summary>
        /// The grid item already shows the new text. Success leaves it that way; on failure the
        /// callback restores the original through the dispatcher and shows Revit's error.
        /// </summary>
        private void RequestEdit(ElementId id, EditField field, string value, object item, string fieldKey, string original)
        {
            editHandler.TargetId = id;
            editHandler.Field = field;
            editHandler.NewValue = value;
            editHandler.OnResult = (ok, err) =>
            {
                if (ok) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RevertValue(item, fieldKey, original);
                    // An empty error message is replaced by a hint that the view may be open
                    // elsewhere.
                    Msg.Show(Lang.T("Revit Rejected: ", "Revit 拒绝修改：") + (string.IsNullOrEmpty(err) ? "(Is the view open somewhere else?)" : err), Strings.Hn(), MessageBoxButton.OK, MessageBoxImage.Warning);
                }));
            };
            SafeEvent.RaiseQueued(editEvent);
        }

        /// <summary>
        /// Uses the same field-key mapping as OnCellEditEnding and writes the value back onto the
        /// matching property; an item of another type is ignored.
        /// </summary>
        private static void RevertValue(object item, string fieldKey, string value)
        {
            if (fieldKey == Strings.bMc() || fieldKey == Strings.Cxo()) { if (item is ViewItem vi) vi.Name = value; }
            else if (fieldKey == Strings.bAP()) { if (item is SheetItem si) si.SheetNumber = value; }
            else if (fieldKey == Strings.bAp()) { if (item is SheetItem si) si.Name = value; }
            else if (fieldKey == Strings.aEd()) { if (item is FamilySymbolItem fi) fi.Name = value; }
        }

        private void OpenView(ViewItem item)
        {
            // Views without a Revit view object, and any call in selection mode, do nothing.
            if (item?.RevitView == null || openViewEvent == null) return;

            openViewHandler.TargetView = item.RevitView;
            SafeEvent.RaiseQueued(openViewEvent);
        }

        // --------------------------------------------------------
        // Selection confirm
        // --------------------------------------------------------

        private void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            // A link pick collects the selected link ids, skipping null and invalid ones.
            // DialogResult is set only while a modal loop is running, because WPF throws when
            // DialogResult is set on a window not shown as a dialog.
            if (isLinkSelect)
            {
                var linkIds = LinksGrid.SelectedItems.OfType<RevitLinkItem>()
                    .Where(i => i.Id != null && i.Id != ElementId.InvalidElementId)
                    .Select(i => i.Id)
                    .ToList();

                if (linkIds.Count == 0)
                {
                    Msg.Show(Lang.T("Please select 1-2 Revit Link instances from the list first.", "请先在列表中选择 1-2 个 Revit 链接实例。"), Lang.T("Select", "确认"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                SelectionBroker.ConfirmLinks(linkIds);
                if (IsThreadModal())
                    DialogResult = true;
                Close();
                return;
            }

            var selectedTab = ViewTabs.SelectedItem as System.Windows.Controls.TabItem;

            // The schedules grid is used when the selected tab's header equals that resource
            // string; otherwise the views grid supplies the selection.
            System.Collections.IEnumerable baseItems = selectedTab != null && (string)selectedTab.Header == Strings.VN() ? SchedulesGrid.SelectedItems : ViewsGrid.SelectedItems;
            // The ids come from each item's RevitView, so rows without a Revit view are dropped.
            var ids = baseItems
                .OfType<ViewItem>()
                .Where(v => v.RevitView != null)
                .Select(v => v.RevitView.Id)
                .ToList();

            if (ids.Count == 0)
            {
                Msg.Show(Lang.T("Please select 1-2 views from the list first.", "请先在列表中选择 1-2 个视图。"), Lang.T("Select", "确认"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // SelectedViewIds is stored before the brokers run, so a caller can read it after the
            // window closes or hides.
            SelectedViewIds = ids;

            // DWG auto-link picker first; then the chat view pick; otherwise the view broker.
            if (DwgViewSelectionBroker.ConfirmViews(ids))
            {
                DialogResult = true;
                Close();
                return;
            }

            if (QUANOVIO.Chat.ChatViewPick.ConfirmViews(ids))
            {
                Close();
                return;
            }

            SelectionBroker.ConfirmViews(ids);
            CloseOrHide();
        }

        // --------------------------------------------------------
        // KEY BINDINGS: ENTER to confirm/open, ESC to cancel/close, F5 to reload
        // --------------------------------------------------------
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // The base handler runs first, then the window's own keys.
            base.OnKeyDown(e);

            var activeTab = ViewTabs.SelectedItem as System.Windows.Controls.TabItem;
            // Enter picks its target from the tab's Tag; a missing Tag gives the empty string and
            // falls through to opening a view or schedule.
            string activeTag = (activeTab as FrameworkElement)?.Tag as string ?? string.Empty;

            switch (e.Key)
            {
                case System.Windows.Input.Key.Enter:
                    if (isSelectionMode)
                    {
                        // Handlers called from here get null sender and args, and they read only
                        // the grid selections.
                        OnConfirmClick(null, null);
                    }
                    else if (!viewModel.IsEditMode)
                    {
                        if (activeTag == "Revit Sheets") OnSheetsGridDoubleClick(null, null);
                        else if (activeTag == "Revit Families") OnFamiliesGridDoubleClick(null, null);
                        else if (activeTag == "Revit Links") OnLinksGridDoubleClick(null, null);
                        else
                        {
                            // Uses the same header test as the confirm path to choose between the
                            // schedules and views grids.
                            bool isScheduleTab = activeTab != null && (string)activeTab.Header == Strings.VN();
                            OpenView(isScheduleTab ? SchedulesGrid.SelectedItem as ViewItem : ViewsGrid.SelectedItem as ViewItem);
                        }
                    }
                    break;

                case System.Windows.Input.Key.Escape:
                    if (isSelectionMode)
                    {
                        // Escape cancels both pending picks before closing. A modal window closes
                        // with DialogResult false; otherwise CloseOrHide applies
                        // KeepAliveOnConfirm.
                        DwgViewSelectionBroker.Cancel();
                        QUANOVIO.Chat.ChatViewPick.Cancel();
                        if (IsThreadModal())
                        {
                            DialogResult = false;
                            Close();
                        }
                        else
                        {
                            CloseOrHide();
                        }
                    }
                    else if (viewModel.IsEditMode)
                    {
                        // Escape in edit mode only leaves edit mode; a second Escape clears the
                        // search.
                        viewModel.IsEditMode = false;
                    }
                    else
                    {
                        // In normal mode Escape clears the search and puts focus back in the box.
                        SearchBox.Clear();
                        SearchBox.Focus();
                    }
                    break;

                case System.Windows.Input.Key.F5:
                    // F5 behaves exactly like the reload button.
                    OnReloadClick(null, null);
                    break;
            }
        }

        /// <summary>
        /// Hiding skips OnClosed, so the external events stay alive and the window can be shown
        /// again for another pick.
        /// </summary>
        private void CloseOrHide()
        {
            if (KeepAliveOnConfirm)
            {
                Hide();
                return;
            }
            Close();
        }

        private bool IsThreadModal()
        {
            // True while a modal loop, such as ShowDialog, runs on this thread.
            return System.Windows.Interop.ComponentDispatcher.IsThreadModal;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Runs on every close, including after a confirm, so the DWG broker is cancelled each
            // time. The events are disposed with null checks because selection mode never created
            // them.
            base.OnClosed(e);
            DwgViewSelectionBroker.Cancel();
            openViewEvent?.Dispose();
            placeFamilyEvent?.Dispose();
            editFamilyEvent?.Dispose();
            editEvent?.Dispose();
        }
    }
}

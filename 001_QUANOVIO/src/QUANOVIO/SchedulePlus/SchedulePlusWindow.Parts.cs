/*
 * Builds the Schedule+ window's element tree in code and holds the working state its handlers
 * share. The constructor stores the Revit application and the two handler/event pairs it is given,
 * and wires their callbacks. It then creates the further handlers with their external events,
 * calls InitializeComponent, and loads configs, profiles, the reservation plan, filter rows and
 * document hooks in that order. InitializeComponent and the Build*Page helpers create each control
 * and pass it through Part, which hands it with a numeric connection id to the window's
 * IComponentConnector.Connect. Controls made from data templates instead reach
 * IStyleConnector.Connect through ConnectTemplatePart, once each, when they load. The string-keyed
 * sets and dictionaries declared here compare names ignoring case, except the material cache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.SchedulePlus.Models;
using QUANOVIO.Shared;
using Grid = System.Windows.Controls.Grid;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Strings = global::Resources.Strings;

namespace QUANOVIO.SchedulePlus
{
    /// <summary>
    /// The window's missing part: its constructor, its state and the elements that Connect wires.
    /// The markup is not shipped, so InitializeComponent builds the elements in code, grouped by
    /// what the window does with them, and hands each to Connect under its connection id.
    /// </summary>
    public partial class SchedulePlusWindow
    {
        // Named elements, in the order the window's Connect assigns them.
        internal CheckBox LinkEditCheckBox;
        internal CheckBox SelectAllCheckBox;
        internal Grid ContentGrid;
        internal Button ApplyButton;
        internal Button ClearButton;
        internal Button RefreshButton;
        internal Button ExportButton;
        internal Button ImportButton;
        internal Button LinkSettingsButton;
        internal TextBlock ReserveLabelText;
        internal TextBlock ReserveTitleText;
        internal Button ReserveToggleButton;
        internal RadioButton ModeRadioButton;
        internal RadioButton ModeAltRadioButton;
        internal CheckBox IncludeLinksCheck;
        internal ComboBox CompositeModeBox;
        internal TabControl MainTabControl;
        internal Border FilterBorder;
        internal TextBlock FilterTitleText;
        internal TextBlock FilterHintText;
        internal Grid FilterGrid;
        internal TextBox FilterTextBox;
        internal TextBlock FilterCountText;
        internal Button FilterClearButton;
        internal Grid ListGrid;
        internal Border ListBorder;
        internal ListBox ItemListBox;
        internal TextBlock ListTitleText;
        internal Border ListFooterBorder;
        internal Grid FooterGrid;
        internal ComboBox CopyComboBox;
        internal TextBox FooterTextBox;
        internal TextBlock FooterLabelText;
        internal Button FooterButton;
        internal ListBox SourceListBox;
        internal ListBox TargetListBox;
        internal Button MoveUpButton;
        internal TextBlock MoveLabelText;
        internal Button MoveDownButton;
        internal TextBlock StatusText;
        internal TextBlock DetailText;
        internal TextBlock HintText;
        internal TextBox SearchTextBox;
        internal ListBox profileList;
        internal TextBlock SearchLabelText;
        internal Border SearchBorder;
        internal ListBox SecondListBox;
        internal TextBlock SecondLabelText;
        internal TextBlock SecondHintText;
        internal TextBox SecondTextBox;
        internal TextBlock SecondCountText;
        internal Button SecondButton;
        internal ListBox ThirdListBox;
        internal TextBlock ThirdLabelText;
        internal Border ThirdBorder;
        internal Grid ThirdGrid;
        internal TextBox ThirdTextBox;
        internal TextBlock ThirdTitleText;
        internal Button ThirdButton;
        internal ListBox FourthListBox;
        internal Button FourthButton;
        internal TextBlock FourthLabelText;
        internal Button FifthButton;
        internal Button SixthButton;
        internal Border FilterPanel;
        internal TextBlock ActiveFilterCountText;
        internal ComboBox PhaseComboBox;
        internal ComboBox FilterComboBox;
        internal TextBlock SeventhLabelText;
        internal Button SeventhButton;
        internal ItemsControl FilterItems;
        internal TextBlock ParameterTitleText;
        internal TextBlock FilterResultCountText;
        internal Border ReserveBorder;
        internal TextBox ReserveTextBox;
        internal Button ReserveAddButton;
        internal Button ReserveRunButton;
        internal Button ReserveRemoveButton;
        internal Border ReserveModeBorder;
        internal RadioButton ReserveModeRadio;
        internal Border ReserveModeBorderTwo;
        internal RadioButton ReserveModeRadioTwo;
        internal Border ReserveModeBorderThree;
        internal RadioButton ReserveModeRadioThree;
        internal Border ReserveModeBorderFour;
        internal RadioButton ReserveModeRadioFour;
        internal StackPanel OptionsPanel;
        internal CheckBox CopyOnRunCheck;
        internal CheckBox OptionCheckBoxTwo;
        internal TextBlock OptionLabelText;
        internal StackPanel OptionsPanelTwo;
        internal Button OptionButton;
        internal TextBlock OptionTextBlock;
        internal StackPanel OptionsPanelThree;
        internal Button OptionButtonTwo;
        internal TextBlock OptionTextBlockTwo;
        internal StackPanel OptionsPanelFour;
        internal Button OptionButtonThree;
        internal TextBlock OptionTextBlockThree;
        internal Border ProgressBorder;
        internal CheckBox ProgressCheckBox;
        internal TextBlock ProgressText;
        internal Border ProgressBorderTwo;
        internal CheckBox ProgressCheckBoxTwo;
        internal TextBlock ProgressTextTwo;
        internal TextBlock statusText;
        internal ProgressBar progressBar;
        internal TabControl tabControl;
        internal TabItem FirstTab;
        internal DataGrid MainGrid;
        internal Border ResultBorder;
        internal TextBlock ResultText;
        internal TabItem ResultTabItemTwo;
        internal DataGrid SecondaryGrid;
        internal Border ResultBorderTwo;
        internal TextBlock ResultTextTwo;
        internal Border ModeBadge;
        internal TextBlock ModeBadgeText;
        internal Border PhaseBadge;
        internal TextBlock PhaseBadgeText;
        internal Border CountBadge;
        internal TextBlock CountBadgeText;
        internal Border EmptyStateBorderTwo;
        internal TextBlock EmptyStateTextTwo;
        internal TextBlock EmptyStateTextThree;
        internal Border NoticeBorder;
        internal TextBlock NoticeText;
        internal TextBlock NoticeTextTwo;
        internal TextBlock NoticeTextThree;

        /// <summary>
        /// Field initializers run before the constructor body, so the plan and gate are non-null
        /// even before InitializeComponent or any load step runs.
        /// </summary>
        private ReservationPlan reservationPlan = new ReservationPlan();
        private PhaseGate phaseGate = PhaseGate.Off;
        internal long LastUpdateTicks = -1L;
        internal long LastCheckTicks = -1L;
        /// <summary>
        /// Every collection is created empty by its initializer, so later code can add to it or
        /// enumerate it without a null check, even before the window is built.
        /// </summary>
        private List<ScheduleConfig> scheduleConfigs = new List<ScheduleConfig>();
        private List<ScheduleProfileItem> scheduleProfileItems = new List<ScheduleProfileItem>();
        private List<CategoryItem> categoryItems = new List<CategoryItem>();
        private List<CategoryItem> mtoCategoryItems = new List<CategoryItem>();
        internal List<ParameterItem> parameterItems = new List<ParameterItem>();
        internal List<ParameterItem> mtoParameterItems = new List<ParameterItem>();
        internal List<ParameterItem> selectedParameters = new List<ParameterItem>();
        internal List<ParameterItem> materialParams = new List<ParameterItem>();
        private List<IssueGroupItem> issueGroups = new List<IssueGroupItem>();
        private List<DuplicateGroup> duplicateGroups = new List<DuplicateGroup>();
        private List<string> profileNames = new List<string>();
        private List<string> scheduleNames = new List<string>();
        private List<string> exportedFiles = new List<string>();
        private List<string> errorLines = new List<string>();
        private List<string> hostParamNames = new List<string>();
        private List<ElementId> collectedElementIds = new List<ElementId>();
        /// <summary>
        /// Element ids kept as numbers in a set: adding the same id twice leaves one entry.
        /// </summary>
        internal HashSet<long> selectedIds = new HashSet<long>();
        /// <summary>
        /// These sets compare with OrdinalIgnoreCase, so "Walls" and "WALLS" count as one entry,
        /// and Contains finds either spelling.
        /// </summary>
        private HashSet<string> skippedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> knownColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> categoryNameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<KeyValuePair<string, DataTable>> previewTables = new List<KeyValuePair<string, DataTable>>();
        /// <summary>
        /// Keyed by name ignoring case: a lookup for "area" finds a value stored under "Area", and
        /// adding both spellings would throw as a duplicate key.
        /// </summary>
        private Dictionary<string, FieldFormat> fieldFormats = new Dictionary<string, FieldFormat>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, FieldFormat> fieldFormatsByName = new Dictionary<string, FieldFormat>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, FormatOptions> formatOptionsByName = new Dictionary<string, FormatOptions>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, FormatOptions> cachedFormats = new Dictionary<string, FormatOptions>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, int> categoryCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only the outer key ignores case; each inner dictionary keeps whatever comparer it was
        /// created with where it is filled.
        /// </summary>
        internal Dictionary<string, Dictionary<string, string>> parameterSources = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, PhaseGate> gatesByTitle = new Dictionary<string, PhaseGate>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, int> closedWorksetCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unlike the other name-keyed maps here, this cache compares keys ordinally and
        /// case-sensitively, so two keys differing only in case are cached separately.
        /// </summary>
        private Dictionary<string, Material> materialCache = new Dictionary<string, Material>(StringComparer.Ordinal);
        private Dictionary<long, string> elementNameCache = new Dictionary<long, string>();
        private Dictionary<string, ColumnEditMode> columnKinds = new Dictionary<string, ColumnEditMode>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, double> ColumnWidths = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the Button instance itself, so each button keeps its own stored brush, whatever
        /// its content or text.
        /// </summary>
        private Dictionary<Button, Brush> buttonBaseBrushes = new Dictionary<Button, Brush>();

        /// <summary>
        /// Standard file-dialog filter syntax: the text before the bar is the label shown, the part
        /// after it is the pattern *.xlsx.
        /// </summary>
        private const string ExportFilter = "Excel (*.xlsx)|*.xlsx";

        /// <summary>
        /// Recomputed on every read: the user's roaming application-data folder, then the folder
        /// name Strings.cg() returns, then "SchedulePlus" from nameof.
        /// </summary>
        private static string ProfileDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), global::Resources.Strings.cg(), nameof(SchedulePlus));

        /// <summary>
        /// Null-safe: false before the radio button exists, and false when it is unchecked or
        /// indeterminate, since IsChecked is a bool? and only an explicit true counts.
        /// </summary>
        internal bool ScopeIsView => ModeRadioButton != null && ModeRadioButton.IsChecked == true;

        /// <summary>
        /// Same null-safe reading as ScopeIsView, applied to the link check box.
        /// </summary>
        internal bool IncludeLinks => IncludeLinksCheck != null && IncludeLinksCheck.IsChecked == true;

        /// <summary>
        /// Tab index 1 picks the second grid and table. Any other index, including -1 with no tab
        /// selected, falls back to the main ones. tabControl must already be set when these are
        /// read.
        /// </summary>
        private DataGrid ActiveGrid => tabControl.SelectedIndex == 1 ? SecondaryGrid : MainGrid;

        private DataTable ActiveTable => tabControl.SelectedIndex == 1 ? mtoTable : scheduleTable;

        /// <summary>
        /// IsMtoMode below is this same test, so having the second results tab selected is what
        /// counts as material-takeoff mode.
        /// </summary>
        private bool IsLiveTabActive() => tabControl.SelectedIndex == 1;

        private bool IsMtoMode() => IsLiveTabActive();

        /// <summary>The category list as shown: one entry per name, normal categories before the note groups.</summary>
        private static List<CategoryItem> DistinctIssues(IEnumerable<CategoryItem> items)
        {
            // Grouping by name ignoring case keeps the first item met for each name, so later
            // duplicates are dropped whatever their GroupOrder. The survivors then sort by
            // GroupOrder, then by name in the current culture. Example: ("walls",0), ("Walls",1),
            // ("Notes",1), ("Doors",0) gives Doors, walls, Notes.
            return items.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                .OrderBy(c => c.GroupOrder).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Takes the apply-to-Revit and select-in-Revit handlers with their external events from
        /// the caller and keeps them in fields; every other handler and event the window uses is
        /// created in the body below.
        /// </summary>
        public SchedulePlusWindow(UIApplication uiApp, ApplyToRevitHandler handler, ExternalEvent applyEv,
            SelectInRevitHandler selHandler, ExternalEvent selectEv)
        {
            uiApplication = uiApp;
            applyToRevitHandler = handler;
            applyToRevitEvent = applyEv;
            selectHandler = selHandler;
            pendingEvent = selectEv;
            // Callbacks are assigned before any event can be raised, so a run started from the
            // window always finds them set.
            applyToRevitHandler.OnComplete = PostStatusText;
            applyToRevitHandler.OnError = PostNotice;
            applyToRevitHandler.OnFinally = ResetLoadingFlag;
            // The window's other Revit jobs get their own handlers and events, as the command's two.
            nativeScheduleHandler = new CreateNativeScheduleHandler();
            // BeginInvoke queues the work on the window's dispatcher and returns at once, so the
            // handler never waits on the UI. The log and error strings are stored in a FileOpener,
            // whose OpenFile runs later on the window's thread.
            nativeScheduleHandler.OnComplete = (log, error) => Dispatcher.BeginInvoke(new Action(new FileOpener { Text = log, FileName = error, Window = this }.OpenFile));
            nativeScheduleEvent = SafeEvent.Create(nativeScheduleHandler);
            schedulableFieldsHandler = new SchedulableFieldsHandler();
            // Collected names reach the window the same way: an ItemLoader holds them, and
            // LoadItems runs later through the dispatcher.
            schedulableFieldsHandler.OnCollected = names => Dispatcher.BeginInvoke(new Action(new ItemLoader { Items = names, Window = this }.LoadItems));
            schedulableFieldsEvent = SafeEvent.Create(schedulableFieldsHandler);
            applyToLinkedHandler = new ApplyToLinkedRevitHandler();
            // This handler's end-of-run callback queues ExportFinisher.FinishExport the same way;
            // its event is stored in applyEvent.
            applyToLinkedHandler.OnFinally = () => Dispatcher.BeginInvoke(new Action(new ExportFinisher { Window = this }.FinishExport));
            applyEvent = SafeEvent.Create(applyToLinkedHandler);
            deliveryHandler = new DeliveryPushHandler();
            deliveryEvent = SafeEvent.Create(deliveryHandler);
            copyParamHandler = new QUANOVIO.CopyParameter.Handlers.CopyParamHandler();
            copyParamEvent = SafeEvent.Create(copyParamHandler);
            // nameof(SchedulePlus) yields the plain text "SchedulePlus", so the queue gets that
            // name.
            revitQueue = new RevitQueue(nameof(SchedulePlus));
            // InitializeComponent returns at once if isClosing is already true, and sets it true
            // after building, so the tree is built at most once per window. The load and refresh
            // steps after it therefore run with the elements in place.
            InitializeComponent();
            LoadConfigs();
            RefreshProfileList();
            // HostDocument is read once and reused below. With no document, documentName becomes
            // null through ?., and the same null goes to LoadPreloadForDocument.
            Document document = HostDocument;
            documentName = document?.Title;
            expectedDocumentKey = GetDocumentKey();
            LoadReservationPlan();
            RefreshReserveChrome();
            RefreshReserveUi();
            InitializeFilterRows();
            // Document events are hooked only after configs, plan and filter rows are loaded, and
            // the preload for the current document comes last.
            HookDocumentEvents();
            LoadPreloadForDocument(document);
        }

        /// <summary>
        /// Builds the window in code, as the markup would have: every element Connect names, under its
        /// connection id, grouped by what the window does with it. Labels use the text the window
        /// already shows for that control where it has one.
        /// </summary>
        public void InitializeComponent()
        {
            if (isClosing) return;
            Title = "Schedule+";
            Width = 1400;
            Height = 860;
            Part(1, this);

            // Toolbar: writing back, Excel, profiles on file, reserve mode and reset.
            var toolbar = new WrapPanel { Margin = new Thickness(4) };
            toolbar.Children.Add(Part(3, new CheckBox { Content = Lang.T("링크 편집", "Edit links"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) }));
            var linkActions = new StackPanel { Orientation = Orientation.Horizontal };
            linkActions.Children.Add(Part(6, UiButton(Lang.T("링크에 적용", "Apply to links"))));
            linkActions.Children.Add(Part(11, UiButton(Lang.T("파일에 보내기", "Deliver to files"))));
            var linkOnly = Part(5, new Grid { Visibility = Visibility.Collapsed });
            linkOnly.Children.Add(linkActions);
            toolbar.Children.Add(linkOnly);
            toolbar.Children.Add(Part(2, UiButton(Lang.T("Revit에 적용", "Apply to Revit"))));
            toolbar.Children.Add(Part(9, UiButton(Lang.T("Revit에서 선택", "Select in Revit"))));
            toolbar.Children.Add(Part(10, UiButton(Lang.T("Revit에 보내기", "Post to Revit"))));
            toolbar.Children.Add(Part(8, UiButton(Lang.T("새로 고침", "Refresh"))));
            toolbar.Children.Add(Part(4, new CheckBox { Content = Lang.T("항목별", "Itemize every instance"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) }));
            toolbar.Children.Add(Part(7, UiButton(Lang.T(Strings.BkT(), Strings.aCf()))));
            toolbar.Children.Add(Part(14, UiButton(Lang.T(Strings.BPQ(), Strings.BPq()))));
            toolbar.Children.Add(Part(15, UiButton(Lang.T("일람표 불러오기", "Load schedules"))));
            toolbar.Children.Add(Part(12, UiButton(Lang.T("報告書配置をjsonファイルにエクスポート", "Json报告书配置导出"))));
            toolbar.Children.Add(Part(13, UiButton(Lang.T("Select schedule config file(s)", "Vyber konfigurační soubor plánu"))));
            var reserveLabel = new StackPanel { Orientation = Orientation.Horizontal };
            reserveLabel.Children.Add(Part(17, new TextBlock { Margin = new Thickness(0, 0, 6, 0) }));
            reserveLabel.Children.Add(Part(18, new TextBlock()));
            toolbar.Children.Add(Part(16, UiButton(null, reserveLabel)));
            toolbar.Children.Add(Part(19, UiButton(Lang.T("초기화", "Reset"))));

            // Where the elements come from: scope, links, assembly parts.
            var source = new StackPanel();
            var scope = new WrapPanel();
            scope.Children.Add(Part(20, new RadioButton { GroupName = "Scope", Content = Lang.T("현재 뷰", "Current view"), Margin = new Thickness(2, 2, 10, 2) }));
            scope.Children.Add(Part(21, new RadioButton { GroupName = "Scope", Content = Lang.T("전체 프로젝트", "Whole project"), IsChecked = true, Margin = new Thickness(2, 2, 10, 2) }));
            source.Children.Add(scope);
            source.Children.Add(Part(23, new CheckBox { Content = LangM.L("A9F37E77734AFB56"), Margin = new Thickness(2) }));
            var composite = new ComboBox { Margin = new Thickness(2), MinWidth = 140 };
            foreach (Composites.Mode mode in new[] { Composites.Mode.Both, Composites.Mode.ShellOnly, Composites.Mode.ChildrenOnly }) composite.Items.Add(Composites.NameOf(mode));
            composite.SelectedIndex = 0;
            source.Children.Add(UiRow(Part(22, UiButton(Lang.T("카테고리 검색", "Scan categories"))), Part(24, composite)));

            // The builder pages: schedule, material takeoff, issue records, profiles.
            var pages = Part(25, new TabControl { Margin = new Thickness(0, 6, 0, 0) });
            pages.Items.Add(new TabItem { Header = Lang.T("일람표", "Schedule"), Content = BuildSchedulePage() });
            pages.Items.Add(new TabItem { Header = Lang.T("재료 산출", "Material takeoff"), Content = BuildTakeoffPage() });
            pages.Items.Add(new TabItem { Header = Lang.T("이슈 기록", "Issue records"), Content = BuildIssuePage() });
            pages.Items.Add(new TabItem { Header = Lang.T("프로필", "Profiles"), Content = BuildProfilePage() });

            var side = new StackPanel { Margin = new Thickness(4) };
            side.Children.Add(UiGroup(Lang.T("원본", "Source"), source));
            side.Children.Add(pages);
            side.Children.Add(BuildReservePanel());
            var sideScroll = new ScrollViewer { Content = side, Width = 440, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // The grid: cell tools, the filter and phase panel, the two result tabs.
            var tools = new WrapPanel { Margin = new Thickness(4) };
            tools.Children.Add(Part(96, UiButton(Lang.T("복사", "Copy"))));
            tools.Children.Add(Part(97, UiButton(Lang.T("붙여넣기", "Paste"))));
            tools.Children.Add(Part(98, UiButton(Lang.T("전체 선택", "Select all"))));
            tools.Children.Add(Part(99, UiButton(Lang.T("지우기", "Clear"))));
            tools.Children.Add(Part(100, UiButton(Lang.T(Strings.BqS(), Strings.Bqs()))));
            var notice = Part(165, new Border { Visibility = Visibility.Collapsed, Background = Brushes.LightYellow, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(6, 2, 2, 2) });
            notice.Child = Part(166, new TextBlock { TextWrapping = TextWrapping.Wrap });
            tools.Children.Add(notice);

            var results = Part(147, new TabControl());
            var scheduleTab = Part(148, new TabItem { Header = Lang.T("일람표", "Schedule") });
            scheduleTab.Content = UiResultPage(150, 151, Part(149, UiGrid()), null);
            results.Items.Add(scheduleTab);
            var takeoffTab = Part(152, new TabItem { Header = Lang.T("재료 산출", "Material takeoff") });
            var rowCount = Part(162, new Border { Visibility = Visibility.Collapsed, Padding = new Thickness(4) });
            rowCount.Child = Part(163, new TextBlock());
            takeoffTab.Content = UiResultPage(154, 155, Part(153, UiGrid()), rowCount);
            results.Items.Add(takeoffTab);

            var gridArea = new DockPanel();
            DockPanel.SetDock(tools, Dock.Top);
            gridArea.Children.Add(tools);
            var filters = BuildFilterPanel();
            DockPanel.SetDock(filters, Dock.Top);
            gridArea.Children.Add(filters);
            gridArea.Children.Add(results);

            // Status line: the window's message, cell selection, unsaved marker and the badges.
            var status = new DockPanel { Margin = new Thickness(4) };
            var badges = new StackPanel { Orientation = Orientation.Horizontal };
            badges.Children.Add(UiBadge(156, 157));
            badges.Children.Add(UiBadge(158, 159));
            badges.Children.Add(UiBadge(160, 161));
            badges.Children.Add(Part(167, new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }));
            badges.Children.Add(Part(168, new TextBlock { Text = "●", Foreground = Brushes.DarkOrange, Visibility = Visibility.Collapsed, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }));
            DockPanel.SetDock(badges, Dock.Right);
            status.Children.Add(badges);
            status.Children.Add(Part(164, new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }));

            var root = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);
            DockPanel.SetDock(sideScroll, Dock.Left);
            root.Children.Add(sideScroll);
            root.Children.Add(gridArea);
            Content = root;
            isClosing = true;
        }

        /// <summary>Categories, then the available and chosen fields and the build button.</summary>
        private UIElement BuildSchedulePage()
        {
            var page = new StackPanel { Margin = new Thickness(4) };
            // The heading and the search box are stacked inside the grid registered as 29, and
            // that grid sits in the border registered as 26. Both are connected as containers.
            var search = Part(26, new Border { Margin = new Thickness(0, 2, 0, 2) });
            var searchGrid = Part(29, new Grid());
            var headed = new StackPanel();
            headed.Children.Add(UiHeading(Part(27, UiCaption(Lang.T("카테고리", "Categories"))), 28));
            headed.Children.Add(UiSearch(30, 31, 32, Lang.T("카테고리 검색", "Search categories")));
            searchGrid.Children.Add(headed);
            search.Child = searchGrid;
            page.Children.Add(search);
            var bulk = Part(33, new Grid());
            bulk.Children.Add(UiRow(Part(34, UiButton(Lang.T("모두 선택", "Select all"))), Part(35, UiButton(Lang.T("모두 해제", "Clear all")))));
            page.Children.Add(bulk);
            var list = Part(36, new Border { BorderBrush = Brushes.Silver, BorderThickness = new Thickness(1) });
            // Each category row is a check box bound to the item's IsSelected and Name. Id 38 lets
            // the window hook every generated box once it loads.
            list.Child = Part(37, new ListBox { Height = 180, ItemTemplate = UiCheckTemplate(38, nameof(CategoryItem.Name)) });
            page.Children.Add(list);
            page.Children.Add(UiRow(Part(39, new TextBlock { Margin = new Thickness(2, 6, 8, 2) }), Part(40, UiButton(Lang.T("필드 서식", "Field formats")))));

            page.Children.Add(UiCaption(Lang.T("필드", "Fields")));
            var footer = Part(41, new Border { Margin = new Thickness(0, 2, 0, 2) });
            var footerGrid = Part(42, new Grid());
            var scopeBox = new ComboBox { Margin = new Thickness(2) };
            // The five scope entries are ComboBoxItems in fixed order, so SelectedIndex reads 0
            // for selected categories through 4 for links. Index 0 is chosen at start.
            foreach (string text in new[] { Lang.T("선택한 카테고리", "Selected categories"), Lang.T("룸", "Rooms"), Lang.T("공간", "Spaces"), Lang.T("프로젝트 정보", "Project information"), Lang.T("링크", "Links") })
                scopeBox.Items.Add(new ComboBoxItem { Content = text });
            scopeBox.SelectedIndex = 0;
            var footerStack = new StackPanel();
            footerStack.Children.Add(Part(43, scopeBox));
            footerStack.Children.Add(UiSearch(44, 45, 46, Lang.T("필드 검색", "Search fields")));
            footerGrid.Children.Add(footerStack);
            footer.Child = footerGrid;
            page.Children.Add(footer);
            // Available fields allow Shift and Ctrl multi-selection, and each row shows the
            // ParameterItem's Display value.
            page.Children.Add(Part(47, new ListBox { Height = 150, SelectionMode = SelectionMode.Extended, DisplayMemberPath = nameof(ParameterItem.Display) }));
            page.Children.Add(UiRow(Part(48, UiButton(Lang.T("추가", "Add"))), Part(49, UiButton(Lang.T("모두 추가", "Add all"))),
                Part(50, UiButton(Lang.T("제거", "Remove"))), Part(51, UiButton(Lang.T("모두 제거", "Remove all")))));
            // The chosen-fields list uses the same display and multi-selection, so several fields
            // can be selected at once for the buttons around it.
            page.Children.Add(Part(52, new ListBox { Height = 150, SelectionMode = SelectionMode.Extended, DisplayMemberPath = nameof(ParameterItem.Display) }));
            // Ids need not follow layout order: the label registered as 56 sits in this row, while
            // 55 is the build button in the next one.
            page.Children.Add(UiRow(Part(53, UiButton(Lang.T("위로", "Up"))), Part(54, UiButton(Lang.T("아래로", "Down"))), Part(56, new TextBlock { Margin = new Thickness(8, 6, 2, 2) })));
            page.Children.Add(UiRow(Part(55, UiButton(Lang.T("일람표 만들기", "Build schedule"))), Part(57, UiButton(Lang.T("필드 서식", "Field formats")))));
            page.Children.Add(Part(58, new TextBlock { TextWrapping = TextWrapping.Wrap }));
            page.Children.Add(Part(59, new TextBlock { TextWrapping = TextWrapping.Wrap }));
            return page;
        }

        /// <summary>Material takeoff categories and their fields.</summary>
        private UIElement BuildTakeoffPage()
        {
            var page = new StackPanel { Margin = new Thickness(4) };
            // UiHeading registers only the count text (74); the caption itself gets no id here,
            // unlike the schedule page's caption (27).
            page.Children.Add(UiHeading(UiCaption(Lang.T("카테고리", "Categories")), 74));
            page.Children.Add(UiSearch(75, 76, 77, Lang.T("카테고리 검색", "Search categories")));
            page.Children.Add(UiRow(Part(78, UiButton(Lang.T("모두 선택", "Select all"))), Part(79, UiButton(Lang.T("모두 해제", "Clear all")))));
            page.Children.Add(Part(80, new ListBox { Height = 160, ItemTemplate = UiCheckTemplate(81, nameof(CategoryItem.Name)) }));
            page.Children.Add(UiHeading(UiCaption(Lang.T("필드", "Fields")), 82));
            page.Children.Add(Part(83, UiButton(Lang.T("재료 서식", "Material formats"))));
            var search = Part(84, new Border { Margin = new Thickness(0, 2, 0, 2) });
            var searchGrid = Part(85, new Grid());
            searchGrid.Children.Add(UiSearch(86, 87, 88, Lang.T("필드 검색", "Search fields")));
            search.Child = searchGrid;
            page.Children.Add(search);
            page.Children.Add(UiRow(Part(89, UiButton(Lang.T("모두 선택", "Select all"))), Part(90, UiButton(Lang.T("모두 해제", "Clear all")))));
            // Field rows here are check boxes bound to IsSelected, so choosing is by ticking
            // rather than by ListBox selection as on the schedule page.
            page.Children.Add(Part(91, new ListBox { Height = 180, ItemTemplate = UiCheckTemplate(92, nameof(ParameterItem.Display)) }));
            page.Children.Add(Part(94, new TextBlock { Margin = new Thickness(2) }));
            page.Children.Add(UiRow(Part(93, UiButton(Lang.T("재료 산출 만들기", "Build takeoff"))), Part(95, UiButton(Lang.T("필드 서식", "Field formats")))));
            return page;
        }

        /// <summary>Issue records of the document: their groups, and their elements as the source.</summary>
        private UIElement BuildIssuePage()
        {
            var page = new StackPanel { Margin = new Thickness(4) };
            page.Children.Add(Part(68, UiButton(Lang.T("이슈 기록 불러오기", "Load issue records"))));
            page.Children.Add(Part(69, new TextBlock { Margin = new Thickness(2) }));
            var list = Part(70, new Border { BorderBrush = Brushes.Silver, BorderThickness = new Thickness(1) });
            // Id 0 means no Loaded hook, so these check boxes are never passed to the style
            // connector. Ticking still updates IsSelected through the binding.
            list.Child = Part(71, new ListBox { Height = 220, ItemTemplate = UiCheckTemplate(0, nameof(QUANOVIO.SchedulePlus.Models.IssueGroupItem.Name)) });
            page.Children.Add(list);
            page.Children.Add(Part(73, new TextBlock { Margin = new Thickness(2) }));
            page.Children.Add(Part(72, UiButton(Lang.T("요소 가져오기", "Fetch elements"))));
            return page;
        }

        /// <summary>Saved profiles: search, save, rename, load, load several, remove.</summary>
        private UIElement BuildProfilePage()
        {
            var page = new StackPanel { Margin = new Thickness(4) };
            var search = new Grid { Margin = new Thickness(2) };
            // The TextBox is added before its hint, so the hint draws over it in the shared grid
            // cell. The hint ignores hit tests, so clicks fall through to the box.
            search.Children.Add(Part(61, new TextBox()));
            search.Children.Add(Part(60, UiPlaceholder(Lang.T("프로필 검색", "Search profiles"))));
            page.Children.Add(search);
            // Extended selection lets several profiles be selected together for the buttons in the
            // row below.
            page.Children.Add(Part(64, new ListBox { Height = 220, SelectionMode = SelectionMode.Extended, DisplayMemberPath = nameof(ScheduleProfileItem.Name) }));
            page.Children.Add(UiRow(Part(62, UiButton(Lang.T("프로필로 저장", "Save as profile"))), Part(63, UiButton(Lang.T("이름 바꾸기", "Rename"))),
                Part(65, UiButton(Lang.T("불러오기", "Load"))), Part(66, UiButton(Lang.T("선택 항목 불러오기", "Load selected"))), Part(67, UiButton(Lang.T("제거", "Remove")))));
            return page;
        }

        /// <summary>Reserve mode (shown while it is on): the delay, run/stop/clear, the load source cards and the stages after it.</summary>
        private UIElement BuildReservePanel()
        {
            var reserve = Part(113, new Border());
            var panel = new StackPanel();
            // The delay box starts with the text "0". Nothing here restricts what can be typed
            // into it.
            panel.Children.Add(UiRow(new TextBlock { Text = Lang.T("지연(분)", "Delay (minutes)"), Margin = new Thickness(2, 6, 4, 2) }, Part(114, new TextBox { Width = 50, Text = "0", Margin = new Thickness(2) })));
            panel.Children.Add(UiRow(Part(115, UiButton(Lang.T("计划任务", "Plan Task"))), Part(116, UiButton(Lang.T("중지", "Stop"))), Part(117, UiButton(Lang.T("지우기", "Clear")))));
            // Load source cards: the chosen card's options show beneath its radio.
            panel.Children.Add(UiCard(118, Part(119, UiSourceRadio(Lang.T(@"RLDERG.INITVALUE1", "З екрана"))),
                UiOptions(126, Part(127, new CheckBox { Content = Lang.T("Auto Parameter", "Auto Parameter"), Margin = new Thickness(2) }),
                    Part(128, new CheckBox { Content = Lang.T("불러오지 않음", "Do not load"), Margin = new Thickness(2) }), Part(129, new TextBlock { TextWrapping = TextWrapping.Wrap }))));
            // All four source radios share the GroupName LoadSource, so checking one unchecks the
            // others, even though each sits in a different card.
            panel.Children.Add(UiCard(120, Part(121, UiSourceRadio(Lang.T(@"RLDERG.INITVALUE2", "Сімейка"))),
                UiOptions(130, Part(131, UiButton(Lang.T("프로필 선택", "Choose profiles"))), Part(132, new TextBlock { TextWrapping = TextWrapping.Wrap }))));
            panel.Children.Add(UiCard(122, Part(123, UiSourceRadio(Lang.T(@"RLDERG.INITVALUE3", "Файл"))),
                UiOptions(133, Part(134, UiButton(Lang.T(@"COM.CSV.OPEN_TITLE", "Відкрити файл"))), Part(135, new TextBlock { TextWrapping = TextWrapping.Wrap }))));
            panel.Children.Add(UiCard(124, Part(125, UiSourceRadio(Lang.T(@"LOAD.JOB_SCHEDULES", "にіделі"))),
                UiOptions(136, Part(137, UiButton(Lang.T("Schedule List", "Schedule List"))), Part(138, new TextBlock { TextWrapping = TextWrapping.Wrap }))));
            // Stages after the load.
            panel.Children.Add(UiCard(139, Part(140, new CheckBox { Content = Lang.T("Revit 일람표 만들기", "Create Revit schedules"), Margin = new Thickness(2) }), Part(141, new TextBlock { TextWrapping = TextWrapping.Wrap })));
            // The stage cards use check boxes, not radios, so both stages can be on at the same
            // time.
            panel.Children.Add(UiCard(142, Part(143, new CheckBox { Content = Lang.T("엑셀로 내보내기", "Export to Excel"), Margin = new Thickness(2) }), Part(144, new TextBlock { TextWrapping = TextWrapping.Wrap })));
            panel.Children.Add(Part(145, new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2) }));
            panel.Children.Add(Part(146, new ProgressBar { Height = 10, Margin = new Thickness(2) }));
            // The whole panel sits in a group box inside the border registered as 113, so the
            // window can show or hide it as one piece.
            reserve.Child = UiGroup(Lang.T("예약", "Reserve"), panel);
            return reserve;
        }

        /// <summary>The grid filter rows and the phase context, shown by the filter toggle.</summary>
        private UIElement BuildFilterPanel()
        {
            // Starts collapsed, so the panel takes no layout space until the window makes it
            // visible.
            var border = Part(101, new Border { Visibility = Visibility.Collapsed, BorderBrush = Brushes.Silver, BorderThickness = new Thickness(1), Margin = new Thickness(4), Padding = new Thickness(4) });
            var panel = new StackPanel();
            panel.Children.Add(UiRow(UiCaption(Lang.T("필터", "Filters")), Part(102, new TextBlock { Margin = new Thickness(6, 6, 2, 2) })));
            // Rows come from this ItemsControl's items, each built by UiFilterRowTemplate;
            // ItemsSource is not set here.
            panel.Children.Add(Part(109, new ItemsControl { ItemTemplate = UiFilterRowTemplate() }));
            panel.Children.Add(UiRow(Part(103, UiButton(Lang.T("필터 적용", "Apply filters"))), Part(104, UiButton(Lang.T("필터 지우기", "Clear filters")))));
            // Two separate phase combo boxes (105 and 106) and their apply button share one
            // wrapping row; their items are not filled here.
            panel.Children.Add(UiRow(new TextBlock { Text = Lang.T("단계", "Phase"), Margin = new Thickness(2, 6, 4, 2) }, Part(105, new ComboBox { MinWidth = 140, Margin = new Thickness(2) }),
                new TextBlock { Text = Lang.T("단계 필터", "Phase filter"), Margin = new Thickness(8, 6, 4, 2) }, Part(106, new ComboBox { MinWidth = 140, Margin = new Thickness(2) }),
                Part(108, UiButton(Lang.T("Применить контекст фаз", "Apply phase context")))));
            panel.Children.Add(Part(107, new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2) }));
            panel.Children.Add(Part(111, new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2) }));
            panel.Children.Add(Part(112, new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2) }));
            border.Child = panel;
            return border;
        }

        /// <summary>
        /// Connects first, then returns the same object, so a call can wrap a constructor inline
        /// and the result still goes into the tree. The connection id, not the element type,
        /// decides what Connect does with it.
        /// </summary>
        private T Part<T>(int connectionId, T target)
        {
            ((IComponentConnector)this).Connect(connectionId, target);
            return target;
        }

        /// <summary>Elements built from a template are handed to the style connector once each.</summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> templateParts = new System.Runtime.CompilerServices.ConditionalWeakTable<object, object>();

        /// <summary>
        /// WPF can raise Loaded more than once for one element, for example when it leaves and
        /// re-enters the visual tree. The lookup makes later calls return early, so the element is
        /// connected only once.
        /// </summary>
        private void ConnectTemplatePart(int connectionId, object target)
        {
            if (templateParts.TryGetValue(target, out _)) return;
            // The table holds its keys weakly, so an entry goes once its element is collected, and
            // discarded rows do not keep the table growing.
            templateParts.Add(target, target);
            ((IStyleConnector)this).Connect(connectionId, target);
        }

        /// <summary>A check box per item, ticked by IsSelected; connectionId 0 hands it to no handler.</summary>
        private DataTemplate UiCheckTemplate(int connectionId, string textPath)
        {
            var box = new FrameworkElementFactory(typeof(CheckBox));
            // nameof only yields the text "IsSelected", and the binding resolves that name on
            // whatever item the row shows. That lets the template serve parameter and issue items
            // too. IsChecked binds two-way by default, so ticking a box writes back to the item.
            box.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(nameof(CategoryItem.IsSelected)));
            box.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding(textPath));
            box.SetValue(FrameworkElement.MarginProperty, new Thickness(1));
            // Only ids above zero hook Loaded; the handler gets the generated check box as its
            // sender.
            if (connectionId > 0) box.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((s, e) => ConnectTemplatePart(connectionId, s)));
            return new DataTemplate { VisualTree = box };
        }

        /// <summary>A filter row: its label, field, condition, value, and the button that clears it (Tag = row index).</summary>
        private DataTemplate UiFilterRowTemplate()
        {
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(FilterRowModel.Label)));
            // A fixed 40-unit label width keeps the field combos of all rows lined up under one
            // another.
            label.SetValue(FrameworkElement.WidthProperty, 40.0);
            label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            row.AppendChild(label);
            row.AppendChild(UiRowCombo(nameof(FilterRowModel.AvailableFields), ComboBox.SelectedItemProperty, nameof(FilterRowModel.SelectedField), 160, false));
            row.AppendChild(UiRowCombo(nameof(FilterRowModel.AvailableConditions), ComboBox.SelectedItemProperty, nameof(FilterRowModel.SelectedCondition), 110, false));
            // The value combo is editable and binds Text, not SelectedItem, so a typed value
            // missing from AvailableValues is still kept on the row.
            row.AppendChild(UiRowCombo(nameof(FilterRowModel.AvailableValues), ComboBox.TextProperty, nameof(FilterRowModel.Value), 160, true));
            var clear = new FrameworkElementFactory(typeof(Button));
            clear.SetValue(ContentControl.ContentProperty, "✕");
            clear.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
            // Tag carries the row's index, so the single handler hooked under id 110 can read from
            // the sender which row it belongs to.
            clear.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding(nameof(FilterRowModel.RowIndex)));
            clear.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((s, e) => ConnectTemplatePart(110, s)));
            row.AppendChild(clear);
            return new DataTemplate { VisualTree = row };
        }

        /// <summary>
        /// Binds the list and the chosen value against the row's data context. TwoWay with
        /// PropertyChanged pushes each change to the model at once, including each keystroke in an
        /// editable box, instead of on focus loss.
        /// </summary>
        private static FrameworkElementFactory UiRowCombo(string itemsPath, DependencyProperty valueProperty, string valuePath, double width, bool editable)
        {
            var combo = new FrameworkElementFactory(typeof(ComboBox));
            combo.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding(itemsPath));
            combo.SetBinding(valueProperty, new System.Windows.Data.Binding(valuePath) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            combo.SetValue(ComboBox.IsEditableProperty, editable);
            combo.SetValue(FrameworkElement.WidthProperty, width);
            combo.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
            return combo;
        }

        /// <summary>
        /// Content wins over text when given: UiButton(null, panel) yields a button whose content
        /// is that panel, as the reserve toggle uses.
        /// </summary>
        private static Button UiButton(string text, object content = null)
        {
            return new Button { Content = content ?? text, Margin = new Thickness(2), Padding = new Thickness(8, 2, 8, 2) };
        }

        /// <summary>A caption with its count, the part countId, on the right.</summary>
        private DockPanel UiHeading(UIElement caption, int countId)
        {
            var heading = new DockPanel();
            var count = Part(countId, new TextBlock { Margin = new Thickness(6, 6, 2, 2) });
            DockPanel.SetDock(count, Dock.Right);
            heading.Children.Add(count);
            heading.Children.Add(caption);
            return heading;
        }

        private static TextBlock UiCaption(string text)
        {
            return new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 6, 2, 2) };
        }

        /// <summary>
        /// IsHitTestVisible false lets clicks pass through the hint to the text box it overlays.
        /// </summary>
        private static TextBlock UiPlaceholder(string text)
        {
            return new TextBlock { Text = text, Foreground = Brushes.Gray, IsHitTestVisible = false, Margin = new Thickness(6, 2, 2, 2), VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>
        /// Items wrap onto further lines when the fixed-width side column cannot fit them on one.
        /// </summary>
        private static WrapPanel UiRow(params UIElement[] items)
        {
            var row = new WrapPanel();
            foreach (UIElement item in items) row.Children.Add(item);
            return row;
        }

        private static GroupBox UiGroup(string header, UIElement content)
        {
            return new GroupBox { Header = header, Content = content, Margin = new Thickness(0, 2, 0, 4), Padding = new Thickness(4) };
        }

        /// <summary>A search box with its hint (shown while empty) and its clear button (shown while not).</summary>
        private Grid UiSearch(int boxId, int hintId, int clearId, string hint)
        {
            var grid = new Grid { Margin = new Thickness(2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Column 1 is auto-sized, so while the clear button is collapsed it takes no width and
            // the text box fills the row.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(Part(boxId, new TextBox { VerticalContentAlignment = VerticalAlignment.Center }));
            // Box and hint both stay in column 0, with the hint drawn over the box because it is
            // added later.
            grid.Children.Add(Part(hintId, UiPlaceholder(hint)));
            var clear = Part(clearId, UiButton("✕"));
            clear.Visibility = Visibility.Collapsed;
            Grid.SetColumn(clear, 1);
            grid.Children.Add(clear);
            return grid;
        }

        /// <summary>
        /// GroupName makes the radios exclusive across every radio in the LoadSource group, not
        /// just within their parent panel.
        /// </summary>
        private RadioButton UiSourceRadio(string text)
        {
            return new RadioButton { GroupName = "LoadSource", Content = text, Margin = new Thickness(2) };
        }

        /// <summary>A card whose border and opacity the window sets by state.</summary>
        private Border UiCard(int borderId, UIElement head, UIElement body)
        {
            var card = Part(borderId, new Border { BorderBrush = Brushes.Silver, BorderThickness = new Thickness(1), Margin = new Thickness(0, 2, 0, 2), Padding = new Thickness(4) });
            var stack = new StackPanel();
            stack.Children.Add(head);
            stack.Children.Add(body);
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// The left margin of 18 indents each options panel under its card's head.
        /// </summary>
        private StackPanel UiOptions(int panelId, params UIElement[] items)
        {
            var panel = Part(panelId, new StackPanel { Margin = new Thickness(18, 2, 0, 2) });
            foreach (UIElement item in items) panel.Children.Add(item);
            return panel;
        }

        /// <summary>
        /// Columns are generated from whatever the grid is bound to, such as a DataTable's columns.
        /// CanUserAddRows false hides the blank new-row line, and selection works on cells,
        /// extended to ranges with Shift and Ctrl.
        /// </summary>
        private static DataGrid UiGrid()
        {
            return new DataGrid
            {
                AutoGenerateColumns = true,
                CanUserAddRows = false,
                SelectionMode = DataGridSelectionMode.Extended,
                SelectionUnit = DataGridSelectionUnit.Cell
            };
        }

        /// <summary>A result tab: its grid, its totals line beneath, and an optional line above.</summary>
        private UIElement UiResultPage(int totalsBorderId, int totalsTextId, DataGrid grid, UIElement top)
        {
            // In a DockPanel, docked children claim their edges in the order they are added, and
            // the grid, added last, fills what remains.
            var page = new DockPanel();
            var totals = Part(totalsBorderId, new Border { Visibility = Visibility.Collapsed, Padding = new Thickness(4) });
            totals.Child = Part(totalsTextId, new TextBlock { TextWrapping = TextWrapping.Wrap });
            DockPanel.SetDock(totals, Dock.Bottom);
            page.Children.Add(totals);
            // With top null, as for the schedule tab, the grid reaches up to the panel's top edge.
            if (top != null)
            {
                DockPanel.SetDock(top, Dock.Top);
                page.Children.Add(top);
            }
            page.Children.Add(grid);
            return page;
        }

        /// <summary>
        /// Badges start collapsed; the window can show one through its border id and set its text
        /// through the text id.
        /// </summary>
        private Border UiBadge(int borderId, int textId)
        {
            var badge = Part(borderId, new Border { Visibility = Visibility.Collapsed, Background = Brushes.SteelBlue, CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(4, 0, 0, 0) });
            badge.Child = Part(textId, new TextBlock { Foreground = Brushes.White });
            return badge;
        }
    }
}

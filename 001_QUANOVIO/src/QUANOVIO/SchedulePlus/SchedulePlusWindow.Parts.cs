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

namespace QUANOVIO.SchedulePlus
{
    /// <summary>
    /// The window's missing part: its constructor, its state and the elements that Connect wires.
    /// The markup is not shipped, so InitializeComponent builds the elements in code, in a plain
    /// layout, and hands each to Connect under its connection id.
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
        internal TextBlock FilterCountText2;
        internal ComboBox PhaseComboBox;
        internal ComboBox FilterComboBox;
        internal TextBlock SeventhLabelText;
        internal Button SeventhButton;
        internal ItemsControl FilterItems;
        internal TextBlock ParameterTitleText;
        internal TextBlock DetailText2;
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

        private ReservationPlan reservationPlan = new ReservationPlan();
        private PhaseGate phaseGate = PhaseGate.Off;
        internal long LastUpdateTicks = -1L;
        internal long LastCheckTicks = -1L;
        private List<ScheduleConfig> scheduleConfigs = new List<ScheduleConfig>();
        private List<ScheduleProfileItem> scheduleProfileItems = new List<ScheduleProfileItem>();
        private List<CategoryItem> categoryItems = new List<CategoryItem>();
        private List<CategoryItem> mtoCategoryItems = new List<CategoryItem>();
        internal List<ParameterItem> parameterItems = new List<ParameterItem>();
        internal List<ParameterItem> parameterItems2 = new List<ParameterItem>();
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
        internal HashSet<long> selectedIds = new HashSet<long>();
        private HashSet<string> skippedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> knownColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> categoryNameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<KeyValuePair<string, DataTable>> previewTables = new List<KeyValuePair<string, DataTable>>();
        private Dictionary<string, FieldFormat> fieldFormats = new Dictionary<string, FieldFormat>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, FieldFormat> fieldFormatsByName = new Dictionary<string, FieldFormat>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, FormatOptions> formatOptionsByName = new Dictionary<string, FormatOptions>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, FormatOptions> cachedFormats = new Dictionary<string, FormatOptions>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, int> categoryCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, Dictionary<string, string>> parameterSources = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, PhaseGate> gatesByTitle = new Dictionary<string, PhaseGate>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, int> closedWorksetCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Material> materialCache = new Dictionary<string, Material>(StringComparer.Ordinal);
        private Dictionary<long, string> elementNameCache = new Dictionary<long, string>();
        private Dictionary<string, ColumnEditMode> columnKinds = new Dictionary<string, ColumnEditMode>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, double> ColumnWidths = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<Button, Brush> buttonBaseBrushes = new Dictionary<Button, Brush>();

        private const string ExportFilter = "Excel (*.xlsx)|*.xlsx";

        private static string ProfileDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), global::Resources.Strings.cg(), nameof(SchedulePlus));

        internal bool ScopeIsView => ModeRadioButton != null && ModeRadioButton.IsChecked == true;

        internal bool IncludeLinks => IncludeLinksCheck != null && IncludeLinksCheck.IsChecked == true;

        private DataGrid ActiveGrid => tabControl.SelectedIndex == 1 ? SecondaryGrid : MainGrid;

        private DataTable ActiveTable => tabControl.SelectedIndex == 1 ? mtoTable : scheduleTable;

        private bool IsLiveTabActive() => tabControl.SelectedIndex == 1;

        private bool IsMtoMode() => IsLiveTabActive();

        /// <summary>The category list as shown: one entry per name, normal categories before the note groups.</summary>
        private static List<CategoryItem> DistinctIssues(IEnumerable<CategoryItem> items)
        {
            return items.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                .OrderBy(c => c.GroupOrder).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public SchedulePlusWindow(UIApplication uiApp, ApplyToRevitHandler handler, ExternalEvent applyEv,
            SelectInRevitHandler selHandler, ExternalEvent selectEv)
        {
            uiApplication = uiApp;
            applyToRevitHandler = handler;
            applyToRevitEvent = applyEv;
            selectHandler = selHandler;
            pendingEvent = selectEv;
            applyToRevitHandler.OnComplete = PostStatusText;
            applyToRevitHandler.OnError = PostNotice;
            applyToRevitHandler.OnFinally = ResetLoadingFlag;
            // The window's other Revit jobs get their own handlers and events, as the command's two.
            nativeScheduleHandler = new CreateNativeScheduleHandler();
            nativeScheduleHandler.OnComplete = (log, error) => Dispatcher.BeginInvoke(new Action(new FileOpener { Text = log, FileName = error, Window = this }.OpenFile));
            nativeScheduleEvent = SafeEvent.Create(nativeScheduleHandler);
            schedulableFieldsHandler = new SchedulableFieldsHandler();
            schedulableFieldsHandler.OnCollected = names => Dispatcher.BeginInvoke(new Action(new ItemLoader { Items = names, Window = this }.LoadItems));
            schedulableFieldsEvent = SafeEvent.Create(schedulableFieldsHandler);
            applyToLinkedHandler = new ApplyToLinkedRevitHandler();
            applyToLinkedHandler.OnFinally = () => Dispatcher.BeginInvoke(new Action(new ExportFinisher { Window = this }.FinishExport));
            applyEvent = SafeEvent.Create(applyToLinkedHandler);
            deliveryHandler = new DeliveryPushHandler();
            deliveryEvent = SafeEvent.Create(deliveryHandler);
            copyParamHandler = new QUANOVIO.CopyParameter.Handlers.CopyParamHandler();
            copyParamEvent = SafeEvent.Create(copyParamHandler);
            revitQueue = new RevitQueue(nameof(SchedulePlus));
            InitializeComponent();
            LoadConfigs();
            RefreshProfileList();
            Document document = HostDocument;
            documentName = document?.Title;
            expectedDocumentKey = GetDocumentKey();
            LoadReservationPlan();
            InitializeFilterRows();
            HookDocumentEvents();
            LoadPreloadForDocument(document);
        }

        private static readonly Dictionary<Type, int[]> ElementIds = new Dictionary<Type, int[]>
        {
            { typeof(Button), new[] { 2, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 19, 22, 32, 34, 35, 40, 46, 48, 49, 50, 51, 53, 54, 55, 57, 62, 63, 65, 66, 67, 68, 72, 77, 78, 79, 83, 88, 89, 90, 93, 95, 96, 97, 98, 99, 100, 103, 104, 108, 115, 116, 117, 131, 134, 137 } },
            { typeof(CheckBox), new[] { 3, 4, 23, 127, 128, 140, 143 } },
            { typeof(Grid), new[] { 5, 29, 33, 42, 85 } },
            { typeof(TextBlock), new[] { 17, 18, 27, 28, 31, 39, 45, 56, 58, 59, 60, 69, 73, 74, 76, 82, 87, 94, 102, 107, 111, 112, 129, 132, 135, 138, 141, 144, 145, 151, 155, 157, 159, 161, 163, 164, 166, 167, 168 } },
            { typeof(RadioButton), new[] { 20, 21, 119, 121, 123, 125 } },
            { typeof(ComboBox), new[] { 24, 43, 105, 106 } },
            { typeof(TabControl), new[] { 25, 147 } },
            { typeof(Border), new[] { 26, 36, 41, 70, 84, 101, 113, 118, 120, 122, 124, 139, 142, 150, 154, 156, 158, 160, 162, 165 } },
            { typeof(TextBox), new[] { 30, 44, 61, 75, 86, 114 } },
            { typeof(ListBox), new[] { 37, 47, 52, 64, 71, 80, 91 } },
            { typeof(ItemsControl), new[] { 109 } },
            { typeof(StackPanel), new[] { 126, 130, 133, 136 } },
            { typeof(ProgressBar), new[] { 146 } },
            { typeof(TabItem), new[] { 148, 152 } },
            { typeof(DataGrid), new[] { 149, 153 } },
        };

        public void InitializeComponent()
        {
            if (isClosing) return;
            IComponentConnector connector = this;
            connector.Connect(1, this);
            var created = ElementIds.SelectMany(kv => kv.Value.Select(id => new { id, kind = kv.Key }))
                .OrderBy(x => x.id).ToDictionary(x => x.id, x => (FrameworkElement)Activator.CreateInstance(x.kind));
            foreach (var pair in created) connector.Connect(pair.Key, pair.Value);
            // The result tabs hold the two grids; the builder tab control gets its four pages.
            FirstTab.Content = MainGrid;
            ResultTabItemTwo.Content = SecondaryGrid;
            tabControl.Items.Add(FirstTab);
            tabControl.Items.Add(ResultTabItemTwo);
            for (int i = 0; i < 4; i++) MainTabControl.Items.Add(new TabItem());
            var panel = new WrapPanel();
            foreach (var pair in created)
                if (pair.Value.Parent == null && pair.Value != tabControl) panel.Children.Add(pair.Value);
            var root = new DockPanel();
            var side = new ScrollViewer { Content = panel, Width = 420 };
            DockPanel.SetDock(side, Dock.Left);
            root.Children.Add(side);
            root.Children.Add(tabControl);
            Content = root;
            isClosing = true;
        }
    }
}

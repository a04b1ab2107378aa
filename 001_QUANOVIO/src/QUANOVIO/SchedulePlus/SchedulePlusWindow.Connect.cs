using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window, IComponentConnector, IStyleConnector
    {
        private void SelectScreenSource(object sender, EventArgs e)
        {
            if (reservationPlan.LoadScheduleNames != null && reservationPlan.LoadScheduleNames.Count > 0)
            {
                return;
            }
            reservationPlan.LoadSource = ReservationPlan.LoadSourceKind.Screen;
            this.RefreshReserveUi();
        }

        private bool ScheduleNameExists(string name)
        {
            ScheduleNameMatcher2 filter = new ScheduleNameMatcher2();
            filter.TargetName = name;
            return !string.IsNullOrWhiteSpace(filter.TargetName) && scheduleConfigs.Any(new Func<ScheduleConfig, bool>(filter.MatchesName));
        }

        private void ClearLoadedProfile(object sender, EventArgs e)
        {
            copyParamWindow = null;
        }

        private void QueueGridRefresh(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(RefreshPrimaryGrid), DispatcherPriority.Loaded);
        }

        private void RefreshPrimaryGrid()
        {
            this.ReapplySortIndicator(MainGrid);
        }

        private void QueueSecondaryGridRefresh(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(RefreshSecondaryGrid), DispatcherPriority.Loaded);
        }

        private void RefreshSecondaryGrid()
        {
            this.ReapplySortIndicator(SecondaryGrid);
        }

        private void HandleSecondaryGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            BeginEditOnClick(SecondaryGrid, e);
        }

        private void HandlePrimaryGridKey(object sender, KeyEventArgs e)
        {
            this.HandleKeyDown(MainGrid, true, e);
        }

        private void HandleSecondaryGridKey(object sender, KeyEventArgs e)
        {
            this.HandleKeyDown(SecondaryGrid, false, e);
        }

        private void ReloadSource()
        {
            try
            {
                MergeDuplicates(null, null);
            }
            catch
            {
            }
        }

        private void PostNotice(string fileName)
        {
            NoticePoster poster = new NoticePoster();
            poster.Window = this;
            poster.FileName = fileName;
            try
            {
                Dispatcher.Invoke(new Action(poster.ReportFailure));
            }
            catch
            {
            }
        }

        private void PostStatusText(string sheetName)
        {
            StatusPoster poster = new StatusPoster();
            poster.Window = this;
            poster.SheetName = sheetName;
            try
            {
                Dispatcher.Invoke(new Action(poster.Complete));
            }
            catch
            {
            }
        }

        private void ResetLoadingFlag()
        {
            try
            {
                Dispatcher.Invoke(new Func<bool>(ClearLoadingFlag));
            }
            catch
            {
            }
        }

        private bool ClearLoadingFlag()
        {
            return isDeliveryActive = false;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.12.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ((SchedulePlusWindow)target).Closing += new System.ComponentModel.CancelEventHandler(this.OnWindowClosing);
                    return;
                case 2:
                    ((Button)target).Click += new RoutedEventHandler(OnApplyToRevitClick);
                    return;
                case 3:
                    LinkEditCheckBox = (CheckBox)target;
                    LinkEditCheckBox.Checked += new RoutedEventHandler(OnLinkEditChanged);
                    LinkEditCheckBox.Unchecked += new RoutedEventHandler(OnLinkEditChanged);
                    return;
                case 4:
                    SelectAllCheckBox = (CheckBox)target;
                    SelectAllCheckBox.Checked += new RoutedEventHandler(MergeDuplicates);
                    SelectAllCheckBox.Unchecked += new RoutedEventHandler(MergeDuplicates);
                    return;
                case 5:
                    ContentGrid = (Grid)target;
                    return;
                case 6:
                    ApplyButton = (Button)target;
                    ApplyButton.Click += new RoutedEventHandler(OnApplyClicked);
                    return;
                case 7:
                    ClearButton = (Button)target;
                    ClearButton.Click += new RoutedEventHandler(OnExcelExportClick);
                    return;
                case 8:
                    RefreshButton = (Button)target;
                    RefreshButton.Click += new RoutedEventHandler(OnRefreshClicked);
                    return;
                case 9:
                    ((Button)target).Click += new RoutedEventHandler(OnSelectElementsClicked);
                    return;
                case 10:
                    ((Button)target).Click += new RoutedEventHandler(OnPostToRevitClicked);
                    return;
                case 11:
                    ((Button)target).Click += new RoutedEventHandler(OnOpenClicked);
                    return;
                case 12:
                    ((Button)target).Click += new RoutedEventHandler(OnExportClick);
                    return;
                case 13:
                    ((Button)target).Click += new RoutedEventHandler(ImportFiles);
                    return;
                case 14:
                    ExportButton = (Button)target;
                    ExportButton.Click += new RoutedEventHandler(OnCreateSchedulesClick);
                    return;
                case 15:
                    ImportButton = (Button)target;
                    ImportButton.Click += new RoutedEventHandler(LoadSchedules);
                    return;
                case 16:
                    LinkSettingsButton = (Button)target;
                    LinkSettingsButton.Click += new RoutedEventHandler(this.OnReserveToggleClick);
                    return;
                case 17:
                    ReserveLabelText = (TextBlock)target;
                    return;
                case 18:
                    ReserveTitleText = (TextBlock)target;
                    return;
                case 19:
                    ReserveToggleButton = (Button)target;
                    ReserveToggleButton.Click += new RoutedEventHandler(this.OnResetClick);
                    return;
                case 20:
                    ModeRadioButton = (RadioButton)target;
                    ModeRadioButton.Checked += new RoutedEventHandler(ShowCategoryWarning);
                    return;
                case 21:
                    ModeAltRadioButton = (RadioButton)target;
                    ModeAltRadioButton.Checked += new RoutedEventHandler(ShowCategoryWarning);
                    return;
                case 22:
                    ((Button)target).Click += new RoutedEventHandler(this.ScanDocumentCategories);
                    return;
                case 23:
                    IncludeLinksCheck = (CheckBox)target;
                    IncludeLinksCheck.Checked += new RoutedEventHandler(ShowParameterWarning);
                    IncludeLinksCheck.Unchecked += new RoutedEventHandler(ShowParameterWarning);
                    return;
                case 24:
                    CompositeModeBox = (ComboBox)target;
                    return;
                case 25:
                    MainTabControl = (TabControl)target;
                    MainTabControl.SelectionChanged += new SelectionChangedEventHandler(this.OnMainTabSelectionChanged);
                    return;
                case 26:
                    FilterBorder = (Border)target;
                    return;
                case 27:
                    FilterTitleText = (TextBlock)target;
                    return;
                case 28:
                    FilterHintText = (TextBlock)target;
                    return;
                case 29:
                    FilterGrid = (Grid)target;
                    return;
                case 30:
                    FilterTextBox = (TextBox)target;
                    FilterTextBox.TextChanged += new TextChangedEventHandler(this.OnSearchTextChanged);
                    return;
                case 31:
                    FilterCountText = (TextBlock)target;
                    return;
                case 32:
                    FilterClearButton = (Button)target;
                    FilterClearButton.Click += new RoutedEventHandler(this.ClearSearchText);
                    return;
                case 33:
                    ListGrid = (Grid)target;
                    return;
                case 34:
                    ((Button)target).Click += new RoutedEventHandler(this.OnSelectAllCategoriesClick);
                    return;
                case 35:
                    ((Button)target).Click += new RoutedEventHandler(this.OnClearAllCategoriesClick);
                    return;
                case 36:
                    ListBorder = (Border)target;
                    return;
                case 37:
                    ItemListBox = (ListBox)target;
                    return;
                case 39:
                    ListTitleText = (TextBlock)target;
                    return;
                case 40:
                    ((Button)target).Click += new RoutedEventHandler(this.OpenFieldFormatWindow);
                    return;
                case 41:
                    ListFooterBorder = (Border)target;
                    return;
                case 42:
                    FooterGrid = (Grid)target;
                    return;
                case 43:
                    CopyComboBox = (ComboBox)target;
                    CopyComboBox.SelectionChanged += new SelectionChangedEventHandler(this.OnScopeChanged);
                    return;
                case 44:
                    FooterTextBox = (TextBox)target;
                    FooterTextBox.TextChanged += new TextChangedEventHandler(this.OnParameterSearchChanged);
                    return;
                case 45:
                    FooterLabelText = (TextBlock)target;
                    return;
                case 46:
                    FooterButton = (Button)target;
                    FooterButton.Click += new RoutedEventHandler(this.OnClearParameterSearchClick);
                    return;
                case 47:
                    SourceListBox = (ListBox)target;
                    SourceListBox.MouseDoubleClick += new MouseButtonEventHandler(this.OnAvailableDoubleClick);
                    return;
                case 48:
                    ((Button)target).Click += new RoutedEventHandler(OnAddSelectedClick);
                    return;
                case 49:
                    ((Button)target).Click += new RoutedEventHandler(this.OnAddAllClick);
                    return;
                case 50:
                    ((Button)target).Click += new RoutedEventHandler(OnRemoveSelectedClick);
                    return;
                case 51:
                    ((Button)target).Click += new RoutedEventHandler(this.OnRemoveAllClick);
                    return;
                case 52:
                    TargetListBox = (ListBox)target;
                    TargetListBox.MouseDoubleClick += new MouseButtonEventHandler(this.OnSelectedDoubleClick);
                    return;
                case 53:
                    ((Button)target).Click += new RoutedEventHandler(this.OnMoveUpClick);
                    return;
                case 54:
                    ((Button)target).Click += new RoutedEventHandler(this.OnMoveDownClick);
                    return;
                case 55:
                    MoveUpButton = (Button)target;
                    MoveUpButton.Click += new RoutedEventHandler(this.OnRunClick);
                    return;
                case 56:
                    MoveLabelText = (TextBlock)target;
                    return;
                case 57:
                    MoveDownButton = (Button)target;
                    MoveDownButton.Click += new RoutedEventHandler(OnButtonClick);
                    return;
                case 58:
                    StatusText = (TextBlock)target;
                    return;
                case 59:
                    DetailText = (TextBlock)target;
                    return;
                case 60:
                    HintText = (TextBlock)target;
                    return;
                case 61:
                    SearchTextBox = (TextBox)target;
                    SearchTextBox.TextChanged += new TextChangedEventHandler(this.UpdateSearchHint);
                    return;
                case 62:
                    ((Button)target).Click += new RoutedEventHandler(OnSaveProfileClick);
                    return;
                case 63:
                    ((Button)target).Click += new RoutedEventHandler(OnRenameClick);
                    return;
                case 64:
                    profileList = (ListBox)target;
                    profileList.MouseDoubleClick += new MouseButtonEventHandler(this.OnProfileDoubleClick);
                    profileList.SelectionChanged += new SelectionChangedEventHandler(this.OnProfileSelectionChanged);
                    return;
                case 65:
                    ((Button)target).Click += new RoutedEventHandler(OnLoadClick);
                    return;
                case 66:
                    ((Button)target).Click += new RoutedEventHandler(ApplySelectedProfiles);
                    return;
                case 67:
                    ((Button)target).Click += new RoutedEventHandler(RemoveSelectedProfiles);
                    return;
                case 68:
                    ((Button)target).Click += new RoutedEventHandler(LoadIssueGroups);
                    return;
                case 69:
                    SearchLabelText = (TextBlock)target;
                    return;
                case 70:
                    SearchBorder = (Border)target;
                    return;
                case 71:
                    SecondListBox = (ListBox)target;
                    return;
                case 72:
                    ((Button)target).Click += new RoutedEventHandler(AnalyzeIssueElements);
                    return;
                case 73:
                    SecondLabelText = (TextBlock)target;
                    return;
                case 74:
                    SecondHintText = (TextBlock)target;
                    return;
                case 75:
                    SecondTextBox = (TextBox)target;
                    SecondTextBox.TextChanged += new TextChangedEventHandler(this.OnCategorySearchChanged);
                    return;
                case 76:
                    SecondCountText = (TextBlock)target;
                    return;
                case 77:
                    SecondButton = (Button)target;
                    SecondButton.Click += new RoutedEventHandler(OnClearCategorySearchClick);
                    return;
                case 78:
                    ((Button)target).Click += new RoutedEventHandler(this.OnSelectAllCategories);
                    return;
                case 79:
                    ((Button)target).Click += new RoutedEventHandler(this.OnDeselectAllCategories);
                    return;
                case 80:
                    ThirdListBox = (ListBox)target;
                    return;
                case 82:
                    ThirdLabelText = (TextBlock)target;
                    return;
                case 83:
                    ((Button)target).Click += new RoutedEventHandler(OpenMaterialFormatWindow);
                    return;
                case 84:
                    ThirdBorder = (Border)target;
                    return;
                case 85:
                    ThirdGrid = (Grid)target;
                    return;
                case 86:
                    ThirdTextBox = (TextBox)target;
                    ThirdTextBox.TextChanged += new TextChangedEventHandler(this.OnParameterSearchTextChanged);
                    return;
                case 87:
                    ThirdTitleText = (TextBlock)target;
                    return;
                case 88:
                    ThirdButton = (Button)target;
                    ThirdButton.Click += new RoutedEventHandler(OnClearSearch);
                    return;
                case 89:
                    ((Button)target).Click += new RoutedEventHandler(OnSelectAllParameters);
                    return;
                case 90:
                    ((Button)target).Click += new RoutedEventHandler(this.OnDeselectAllParameters);
                    return;
                case 91:
                    FourthListBox = (ListBox)target;
                    return;
                case 93:
                    FourthButton = (Button)target;
                    FourthButton.Click += new RoutedEventHandler(OnMtoRunClicked);
                    return;
                case 94:
                    FourthLabelText = (TextBlock)target;
                    return;
                case 95:
                    FifthButton = (Button)target;
                    FifthButton.Click += new RoutedEventHandler(OnEditSharedFormatsClick);
                    return;
                case 96:
                    ((Button)target).Click += new RoutedEventHandler(OnCopyClicked);
                    return;
                case 97:
                    ((Button)target).Click += new RoutedEventHandler(OnClearHostClicked);
                    return;
                case 98:
                    ((Button)target).Click += new RoutedEventHandler(this.OnSelectAllClicked);
                    return;
                case 99:
                    ((Button)target).Click += new RoutedEventHandler(OnClearLinkClicked);
                    return;
                case 100:
                    SixthButton = (Button)target;
                    SixthButton.Click += new RoutedEventHandler(OnToggleFiltersClick);
                    return;
                case 101:
                    FilterPanel = (Border)target;
                    return;
                case 102:
                    ActiveFilterCountText = (TextBlock)target;
                    return;
                case 103:
                    ((Button)target).Click += new RoutedEventHandler(OnApplyFiltersClick);
                    return;
                case 104:
                    ((Button)target).Click += new RoutedEventHandler(OnClearAllClick);
                    return;
                case 105:
                    PhaseComboBox = (ComboBox)target;
                    PhaseComboBox.SelectionChanged += new SelectionChangedEventHandler(this.OnPhaseSelectionChanged);
                    return;
                case 106:
                    FilterComboBox = (ComboBox)target;
                    FilterComboBox.SelectionChanged += new SelectionChangedEventHandler(this.OnPhaseSelectionChanged);
                    return;
                case 107:
                    SeventhLabelText = (TextBlock)target;
                    return;
                case 108:
                    SeventhButton = (Button)target;
                    SeventhButton.Click += new RoutedEventHandler(OnApplyPhaseContextClick);
                    return;
                case 109:
                    FilterItems = (ItemsControl)target;
                    return;
                case 111:
                    ParameterTitleText = (TextBlock)target;
                    return;
                case 112:
                    FilterResultCountText = (TextBlock)target;
                    return;
                case 113:
                    ReserveBorder = (Border)target;
                    return;
                case 114:
                    ReserveTextBox = (TextBox)target;
                    return;
                case 115:
                    ReserveAddButton = (Button)target;
                    ReserveAddButton.Click += new RoutedEventHandler(this.OnRunClicked);
                    return;
                case 116:
                    ReserveRunButton = (Button)target;
                    ReserveRunButton.Click += new RoutedEventHandler(OnToggleCountdownClicked);
                    return;
                case 117:
                    ReserveRemoveButton = (Button)target;
                    ReserveRemoveButton.Click += new RoutedEventHandler(this.OnClearClicked);
                    return;
                case 118:
                    ReserveModeBorder = (Border)target;
                    return;
                case 119:
                    ReserveModeRadio = (RadioButton)target;
                    ReserveModeRadio.Checked += new RoutedEventHandler(this.OnLoadSourceChanged);
                    return;
                case 120:
                    ReserveModeBorderTwo = (Border)target;
                    return;
                case 121:
                    ReserveModeRadioTwo = (RadioButton)target;
                    ReserveModeRadioTwo.Checked += new RoutedEventHandler(this.OnLoadSourceChanged);
                    return;
                case 122:
                    ReserveModeBorderThree = (Border)target;
                    return;
                case 123:
                    ReserveModeRadioThree = (RadioButton)target;
                    ReserveModeRadioThree.Checked += new RoutedEventHandler(this.OnLoadSourceChanged);
                    return;
                case 124:
                    ReserveModeBorderFour = (Border)target;
                    return;
                case 125:
                    ReserveModeRadioFour = (RadioButton)target;
                    ReserveModeRadioFour.Checked += new RoutedEventHandler(this.OnLoadSourceChanged);
                    return;
                case 126:
                    OptionsPanel = (StackPanel)target;
                    return;
                case 127:
                    CopyOnRunCheck = (CheckBox)target;
                    CopyOnRunCheck.Checked += new RoutedEventHandler(this.OnScreenOptionChanged);
                    CopyOnRunCheck.Unchecked += new RoutedEventHandler(this.OnScreenOptionChanged);
                    return;
                case 128:
                    OptionCheckBoxTwo = (CheckBox)target;
                    OptionCheckBoxTwo.Checked += new RoutedEventHandler(this.OnDoNotLoadChecked);
                    OptionCheckBoxTwo.Unchecked += new RoutedEventHandler(this.OnDoNotLoadChecked);
                    return;
                case 129:
                    OptionLabelText = (TextBlock)target;
                    return;
                case 130:
                    OptionsPanelTwo = (StackPanel)target;
                    return;
                case 131:
                    OptionButton = (Button)target;
                    OptionButton.Click += new RoutedEventHandler(this.OnLoadProfileClicked);
                    return;
                case 132:
                    OptionTextBlock = (TextBlock)target;
                    return;
                case 133:
                    OptionsPanelThree = (StackPanel)target;
                    return;
                case 134:
                    OptionButtonTwo = (Button)target;
                    OptionButtonTwo.Click += new RoutedEventHandler(this.OnOpenFileClicked);
                    return;
                case 135:
                    OptionTextBlockTwo = (TextBlock)target;
                    return;
                case 136:
                    OptionsPanelFour = (StackPanel)target;
                    return;
                case 137:
                    OptionButtonThree = (Button)target;
                    OptionButtonThree.Click += new RoutedEventHandler(this.PickSchedules);
                    return;
                case 138:
                    OptionTextBlockThree = (TextBlock)target;
                    return;
                case 139:
                    ProgressBorder = (Border)target;
                    return;
                case 140:
                    ProgressCheckBox = (CheckBox)target;
                    ProgressCheckBox.Checked += new RoutedEventHandler(this.OnNativeOrExcelToggled);
                    ProgressCheckBox.Unchecked += new RoutedEventHandler(this.OnNativeOrExcelToggled);
                    return;
                case 141:
                    ProgressText = (TextBlock)target;
                    return;
                case 142:
                    ProgressBorderTwo = (Border)target;
                    return;
                case 143:
                    ProgressCheckBoxTwo = (CheckBox)target;
                    ProgressCheckBoxTwo.Checked += new RoutedEventHandler(this.OnNativeOrExcelToggled);
                    ProgressCheckBoxTwo.Unchecked += new RoutedEventHandler(this.OnNativeOrExcelToggled);
                    return;
                case 144:
                    ProgressTextTwo = (TextBlock)target;
                    return;
                case 145:
                    statusText = (TextBlock)target;
                    return;
                case 146:
                    progressBar = (ProgressBar)target;
                    return;
                case 147:
                    tabControl = (TabControl)target;
                    return;
                case 148:
                    FirstTab = (TabItem)target;
                    return;
                case 149:
                    MainGrid = (DataGrid)target;
                    MainGrid.AutoGeneratingColumn += new EventHandler<DataGridAutoGeneratingColumnEventArgs>(this.OnAutoGeneratingColumn);
                    MainGrid.BeginningEdit += new EventHandler<DataGridBeginningEditEventArgs>(this.OnGridBeginningEdit);
                    MainGrid.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(this.OnCellEditEnding);
                    MainGrid.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(this.OnGridMouseDown);
                    MainGrid.Sorting += new DataGridSortingEventHandler(this.OnSorting);
                    MainGrid.SelectedCellsChanged += new SelectedCellsChangedEventHandler(this.OnSelectedCellsChanged);
                    return;
                case 150:
                    ResultBorder = (Border)target;
                    return;
                case 151:
                    ResultText = (TextBlock)target;
                    return;
                case 152:
                    ResultTabItemTwo = (TabItem)target;
                    return;
                case 153:
                    SecondaryGrid = (DataGrid)target;
                    SecondaryGrid.AutoGeneratingColumn += new EventHandler<DataGridAutoGeneratingColumnEventArgs>(this.OnSecondaryAutoGeneratingColumn);
                    SecondaryGrid.BeginningEdit += new EventHandler<DataGridBeginningEditEventArgs>(this.OnBeginningEditValidate);
                    SecondaryGrid.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(this.OnSecondaryCellEditEnding);
                    SecondaryGrid.Sorting += new DataGridSortingEventHandler(this.OnSorting);
                    SecondaryGrid.SelectedCellsChanged += new SelectedCellsChangedEventHandler(this.OnSelectedCellsChanged);
                    return;
                case 154:
                    ResultBorderTwo = (Border)target;
                    return;
                case 155:
                    ResultTextTwo = (TextBlock)target;
                    return;
                case 156:
                    ModeBadge = (Border)target;
                    return;
                case 157:
                    ModeBadgeText = (TextBlock)target;
                    return;
                case 158:
                    PhaseBadge = (Border)target;
                    return;
                case 159:
                    PhaseBadgeText = (TextBlock)target;
                    return;
                case 160:
                    CountBadge = (Border)target;
                    return;
                case 161:
                    CountBadgeText = (TextBlock)target;
                    return;
                case 162:
                    EmptyStateBorderTwo = (Border)target;
                    return;
                case 163:
                    EmptyStateTextTwo = (TextBlock)target;
                    return;
                case 164:
                    EmptyStateTextThree = (TextBlock)target;
                    return;
                case 165:
                    NoticeBorder = (Border)target;
                    return;
                case 166:
                    NoticeText = (TextBlock)target;
                    return;
                case 167:
                    NoticeTextTwo = (TextBlock)target;
                    return;
                case 168:
                    NoticeTextThree = (TextBlock)target;
                    return;
                default:
                    isClosing = true;
                    return;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.12.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void IStyleConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 38:
                    ((CheckBox)target).Checked += new RoutedEventHandler(this.OnCategoryCheckChanged);
                    ((CheckBox)target).Unchecked += new RoutedEventHandler(this.OnCategoryCheckChanged);
                    return;
                case 81:
                    ((CheckBox)target).Checked += new RoutedEventHandler(this.OnCategoryChecked);
                    ((CheckBox)target).Unchecked += new RoutedEventHandler(this.OnCategoryChecked);
                    return;
                case 92:
                    ((CheckBox)target).Checked += new RoutedEventHandler(OnParameterChecked);
                    ((CheckBox)target).Unchecked += new RoutedEventHandler(OnParameterChecked);
                    return;
                case 110:
                    ((Button)target).Click += new RoutedEventHandler(OnClearRowClick);
                    return;
            }
        }
    }
}

/*
 * Builds a schedule table from Revit elements, including linked files, for a modeless WPF window
 * over the active document. The members here format values, resolve display formats, manage a
 * reservation plan and reset the window. Display formats come from per-field FieldFormat maps and
 * a per-name FormatOptions cache that GetFormatOptions fills and OnResetClick clears. The
 * reservation plan is held in reservationPlan and stored as one file per profile.
 * LoadReservationPlan raises isSavingPlan while it reads, so SaveReservationPlan does nothing
 * during a load. isBusy blocks the toggle and reset handlers while SetBusy has the window locked.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Analysis;
using QUANOVIO.CopyParameter.Handlers;
using QUANOVIO.CopyParameter.Models;
using Newtonsoft.Json;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    /// <summary>
    /// 통합 일람표: 현재 문서(정의)의 항목·필드 순서로 연결/다른 파일의 같은 일람표에서 값을 대량 복사.
    /// 연결→현재 문서에 기입(ApplyToLinked)과 현재 문서→연결 문서에 기입(ApplyToRevit).
    /// </summary>
    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// HostDocument reads the active document through this; a null here makes HostDocument
        /// return null.
        /// </summary>
        private readonly UIApplication uiApplication;
        /// <summary>
        /// The handler fields below are paired with ExternalEvent fields, the Revit API route for
        /// running model work from a modeless window on Revit's own thread.
        /// </summary>
        private readonly ApplyToRevitHandler applyToRevitHandler;
        private readonly ExternalEvent applyToRevitEvent;
        private readonly SelectInRevitHandler selectHandler;
        private readonly ExternalEvent pendingEvent;

        private ApplyToLinkedRevitHandler applyToLinkedHandler;
        private ExternalEvent applyEvent;
        private CopyParamHandler copyParamHandler;
        private ExternalEvent copyParamEvent;
        private CopyParamLinkResult copyLinkResult;

        private SchedulableFieldsHandler schedulableFieldsHandler;
        private ExternalEvent schedulableFieldsEvent;
        private CreateNativeScheduleHandler nativeScheduleHandler;
        private ExternalEvent nativeScheduleEvent;
        private List<IssueElemRef> issueElements;
        private DataTable scheduleTable;
        private DataTable snapshotTable;
        /// <summary>
        /// OnResetClick sets this to false along with the tables it clears.
        /// </summary>
        private bool IsDirty;
        private DataTable mtoTable;
        private DataTable linkedOriginalData;
        private bool hasExistingMtoData;

        private const string elementIdColumnKey = "_ElementId";
        private const string elementIdHeader = "Element ID";
        private const string linkFileHeader = "Link File";
        private const string linkInstIdColumnKey = "_LinkInstId";
        private const string linkInstIdHeader = "Link Inst ID";
        private const string isLinkColumnKey = "_IsLink";
        private const string linkDocNameColumnKey = "_LinkDocName";
        private const string linkDocPathColumnKey = "_LinkDocPath";
        private const string categoryColumnKey = "_Category";
        private const string sortRankColumnKey = "_SortRank";
        private const string visibleColumnKey = "_Visible";
        private const string materialIdColumnKey = "_MaterialId";
        private const string materialHeader = "Material";
        private const string areaHeader = "Area(㎡)";
        private const string volumeHeader = "Volume(㎥)";
        private const string paintAreaHeader = "Paint Area(㎡)";
        /// <summary>
        /// Equal to 0.3048 squared: Revit stores areas in square feet, so 10 ft² × 0.09290304 gives
        /// 0.9290304 ㎡.
        /// </summary>
        private const double squareFeetToSquareMeters = 0.09290304;
        /// <summary>
        /// Equal to 0.3048 cubed, for Revit's internal cubic feet: 100 ft³ × 0.028316846592 gives
        /// about 2.8317 ㎥.
        /// </summary>
        private const double cubicFeetToCubicMeters = 0.028316846592;
        internal const string MaterialPrefix = "Material: ";

        private const string fieldSeparator = "\x01";

        private const string rawColumnSuffix = "_Raw$";
        private SchedulePlusWindow.ExportMode2 profileCache;
        private bool isSnapshotTaken;
        private ElementId selectedElementId;

        private bool filtersPending;
        private bool isInitialized;
        private bool isSavingPlan;
        private bool isBusy;
        private bool isAborted;
        private int pendingCount;
        private int completedSteps;
        private int profileIndex;
        private bool isNativeCreationPending;
        private List<string> fieldNames;
        private DateTime startTime;

        /// <summary>
        /// RefreshReserveChrome paints the reserve buttons with this brush while reservation mode
        /// is on.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush reserveHighlightBrush =
            new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#217346"));

        private static readonly System.Windows.Media.SolidColorBrush warningBrush =
            new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#475569"));

        private static readonly System.Windows.Media.SolidColorBrush activeBrush =
            new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#92400E"));

        private static readonly System.Windows.Media.SolidColorBrush alternateBrush =
            new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0F7B6C"));

        private static readonly System.Windows.Media.SolidColorBrush inactiveBrush =
            new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4A5561"));

        private bool isRefreshPending;
        private System.Windows.Threading.DispatcherTimer refreshTimer;
        private DateTime countdownEnd;
        private string expectedDocumentKey;
        private DateTime lastApplyTime;
        private Window formatWindow;
        private Window materialFormatWindow;
        private Window copyParamWindow;
        private Action applyFieldAction;
        private List<DataGridCellInfo> selectedCells;
        private List<FilterRowModel> filterRows;
        private bool filtersVisible;
        private const int maxFilterRows = 8;
        private string activeProfileName;
        private string documentName;
        private static readonly HashSet<string> ignoredCategoryNames;
        private static readonly BuiltInParameter[] sortParameters;
        private static readonly BuiltInParameter[] displayParameters;
        private const string linkLabelPrefix = "[링크] ";
        private int rowCount;
        private Tuple<string, bool> MainSortState;
        private Tuple<string, bool> SecondarySortState;
        private bool IsApplyingWidth;
        /// <summary>
        /// Static, so every window instance in the process shares this map and the column set
        /// below.
        /// </summary>
        private static readonly Dictionary<DataRow, HashSet<string>> RowValueSets = new Dictionary<DataRow, HashSet<string>>();
        private static readonly HashSet<DataGridColumn> StyledColumns = new HashSet<DataGridColumn>();
        private RevitQueue revitQueue;
        private static bool isRevitWaiting;
        private HostCloseMode closeMode;
        private DeliveryPushHandler deliveryHandler;
        private ExternalEvent deliveryEvent;
        private global::App.Failures.SyncWindow deliveryService;
        private bool isDeliveryActive;
        private int deliveryAttempts;
        private static bool isDeliveryRunning;
        private bool isQuietImport;
        private string currentSheet;
        private int deliveryProgress;
        private const int maxDeliveryAttempts = 9;
        private ElementId activeDesignOptionId;
        private ElementId primaryOptionId;
        private bool hasDesignOptions;
        private bool isLinkSelection;
        private bool isCancelled;
        private int filteredOutCount;
        private Action pendingAction;
        private static readonly System.Windows.Media.SolidColorBrush enabledBrush;
        private static readonly System.Windows.Media.SolidColorBrush accentBrush;
        private const string excelImportUnavailableText = "(엑셀 가져오기 불가)";
        private static readonly List<string> excelUnsupportedTypes;
        private List<string> materialParameterNames;
        private const string noneMarker = "\0none";
        private Window dialogWindow;
        private const int maxExportRows = 200000;
        private const int maxColumnWidth = 16;
        private bool discardNextPreload;
        private string activeProfileKey;
        private bool isApplying;
        private static bool eventsHooked;
        private static readonly System.Windows.Media.Brush inactiveButtonBrush;
        private static readonly System.Windows.Media.Brush activeButtonBrush;
        private Window exportWindow;
        private bool isEditingLink;
        private string currentProfileName;
        private string defaultFileName;
        private string lastSavedName;
        private bool filterSuspended;
        private bool isClosing;

        /// <summary>
        /// Win32 imports: IsIconic reports whether a window is minimized, ShowWindow changes its
        /// show state and SetForegroundWindow activates it; nint carries the native window handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint windowHandle);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint windowHandle, int command);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(nint windowHandle);

        /// <summary>
        /// False while the checkbox does not exist yet, and false for unchecked or indeterminate,
        /// because a null IsChecked reads as false.
        /// </summary>
        private bool LinkEditEnabled
        {
            get
            {
                return LinkEditCheckBox != null && LinkEditCheckBox.IsChecked.GetValueOrDefault();
            }
        }

        internal static bool IsLinkName(string name) => LinkName.Is(name);

        internal static string StripLinkPrefix(string name) => LinkName.Strip(name);

        /// <summary>
        /// Puts the resource prefix in front of the name; a null name yields the prefix alone,
        /// because string concatenation treats null as empty.
        /// </summary>
        private static string AddLinkPrefix(string name)
        {
            return global::Resources.Strings.BEy() + name;
        }

        /// <summary>
        /// Ordinal and case-sensitive, and false for null, so any name built by AddLinkPrefix
        /// passes this test.
        /// </summary>
        private static bool HasAltLinkPrefix(string name)
        {
            return name != null && name.StartsWith(global::Resources.Strings.BEy(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Writes a numeric value into a companion double column whose name is
        /// AddLinkPrefix(columnName). The column is created on first use, so the first write for a
        /// new name also widens the table. Missing table, row or name returns quietly, and any
        /// exception is swallowed, so the caller goes on and the row keeps its old value.
        /// </summary>
        private static void SetRowValue(DataTable table, DataRow row, string columnName, double value)
        {
            if (table == null || row == null || string.IsNullOrEmpty(columnName)) return;
            try
            {
                // Example: for column "Area" the value goes to the prefix followed by "Area",
                // never into "Area" itself.
                string rawColumn = AddLinkPrefix(columnName);
                if (!table.Columns.Contains(rawColumn)) table.Columns.Add(rawColumn, typeof(double));
                row[rawColumn] = value;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null when the map is missing, the name is null or nothing is stored;
        /// OnResetClick rebuilds the map with case-insensitive keys.
        /// </summary>
        private FormatOptions FindFormatOptions(string name)
        {
            return formatOptionsByName != null && name != null && formatOptionsByName.TryGetValue(name, out var options) ? options : null;
        }

        /// <summary>
        /// Collects the non-empty FieldFormat of every named parameter item. Keys ignore case, so
        /// if "Width" and "WIDTH" both carry formats, the later item wins.
        /// </summary>
        private Dictionary<string, FieldFormat> BuildSelectedFormats()
        {
            var formats = new Dictionary<string, FieldFormat>(System.StringComparer.OrdinalIgnoreCase);
            foreach (ParameterItem item in parameterItems ?? new List<ParameterItem>())
            {
                if (item != null && !string.IsNullOrEmpty(item.Name) && item.Format != null && !item.Format.IsEmpty)
                    formats[item.Name] = item.Format;
            }
            return formats;
        }

        /// <summary>
        /// Any exception while reaching the active document becomes null, so every caller must
        /// handle a null document.
        /// </summary>
        private Document HostDocument
        {
            get
            {
                try { return uiApplication?.ActiveUIDocument?.Document; }
                catch { return null; }
            }
        }

        /// <summary>
        /// Resolves the FormatOptions for a field by name and caches the result. Lookup order:
        /// cache first, then an explicit entry in formatOptionsByName. For double parameters only,
        /// the project format fills in when no explicit entry exists, and a FieldFormat for the
        /// name is then layered on through BuildDisplayFormat. For a null or non-double parameter
        /// only the explicit entry is used. The cache key is the name alone, so the parameter
        /// passed first decides the result until the cache is cleared.
        /// </summary>
        private FormatOptions GetFormatOptions(Parameter parameter, string name)
        {
            if (name == null) return null;
            if (cachedFormats.TryGetValue(name, out var cached)) return cached;
            Document document = HostDocument;
            var options = FindFormatOptions(name);
            if (parameter != null && parameter.StorageType == StorageType.Double)
            {
                options ??= SchedUnits.GetProjectFormat(parameter, document);
                if (fieldFormats != null && fieldFormats.TryGetValue(name, out FieldFormat format))
                    options = SchedUnits.BuildDisplayFormat(options, parameter, format, document);
            }
            cachedFormats[name] = options; // 없어서 null로 결정된 경우도 캐시(미지 필드 반복 조회 방지)
            return options;
        }

        /// <summary>
        /// Null when there is no format or its heading is empty, so the caller can fall back to its
        /// own heading.
        /// </summary>
        private string GetScheduleHeading(string name)
        {
            FieldFormat format = GetFieldFormat(name, false);
            return (format != null && !string.IsNullOrEmpty(format.Heading)) ? format.Heading : null;
        }

        /// <summary>
        /// Rebuilds materialParams in a fixed order: four resource-named entries first, then the
        /// given names in order, with empty names and exact repeats dropped. Items that already
        /// exist are reused by case-insensitive name, so their formats survive; other names get a
        /// fresh ParameterItem. Example: names ["Cost", "Cost", ""] add one "Cost" after the four
        /// fixed entries.
        /// </summary>
        private void SetMaterialParamNames(List<string> names)
        {
            var byName = new Dictionary<string, ParameterItem>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var item in materialParams ?? new List<ParameterItem>())
                if (item != null && !string.IsNullOrEmpty(item.Name) && !byName.ContainsKey(item.Name)) byName[item.Name] = item;
            var ordered = new List<string> { global::Resources.Strings.axp(), global::Resources.Strings.axQ(), global::Resources.Strings.axq(), global::Resources.Strings.axR() };
            // List.Contains compares case-sensitively, so "cost" and "Cost" both get in, while
            // byName treats them as one and both reuse the same existing item.
            foreach (var name in names ?? new List<string>()) if (!string.IsNullOrEmpty(name) && !ordered.Contains(name)) ordered.Add(name);
            materialParams = ordered.Select(name => byName.TryGetValue(name, out var existing) ? existing : new ParameterItem { Name = name }).ToList();
            // Rebuilt after the list so the material format map matches materialParams exactly;
            // GetFieldFormat reads it on the material path.
            fieldFormatsByName = new Dictionary<string, FieldFormat>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var item in materialParams) if (item.Format != null && !item.Format.IsEmpty) fieldFormatsByName[item.Name] = item.Format;
        }

        /// <summary>
        /// Same filter as BuildSelectedFormats, applied to materialParams, so right after
        /// SetMaterialParamNames it holds the same entries as fieldFormatsByName.
        /// </summary>
        private Dictionary<string, FieldFormat> BuildFormatsFromItems()
        {
            var formats = new Dictionary<string, FieldFormat>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var item in materialParams ?? new List<ParameterItem>())
                if (item != null && !string.IsNullOrEmpty(item.Name) && item.Format != null && !item.Format.IsEmpty) formats[item.Name] = item.Format;
            return formats;
        }

        /// <summary>
        /// Uses the material map when the caller asks for it or when the second tab (index 1) of
        /// tabControl is selected; otherwise it uses fieldFormats. Both lookups return null for a
        /// null name or a missing map.
        /// </summary>
        private FieldFormat GetFieldFormat(string name, bool useMaterialFormats)
        {
            var formats = useMaterialFormats || tabControl.SelectedIndex == 1 ? fieldFormatsByName : fieldFormats;
            return name != null && formats != null && formats.TryGetValue(name, out FieldFormat format) ? format : null;
        }

        /// <summary>
        /// The decimal count is format.Decimals when it is zero or more, else defaultDecimals. It
        /// is appended to one of two resource format prefixes chosen by UseDigitGrouping. The
        /// invariant culture keeps the output the same on any system locale.
        /// </summary>
        private static string FormatNumber(double value, FieldFormat format, int defaultDecimals)
        {
            int decimals = (format != null && format.Decimals >= 0) ? format.Decimals : defaultDecimals;
            bool useGrouping = format != null && format.UseDigitGrouping == true;
            string text = value.ToString((useGrouping ? global::Resources.Strings.Rp() : global::Resources.Strings.Sb())
                + decimals.ToString(), System.Globalization.CultureInfo.InvariantCulture);
            if (format != null)
            {
                // Runs only when suppression is on and the text contains the resource marker; it
                // then strips trailing zeros and then a trailing dot, so "1.500" becomes "1.5" and
                // "2.000" becomes "2".
                if (format.SuppressTrailingZeros == true && text.Contains(global::Resources.Strings.aiV())) text = text.TrimEnd('0').TrimEnd('.');
            }
            return text;
        }

        /// <summary>
        /// Picks the file name from the active profile, else the document key, else a resource
        /// default, and places it in ProfileDir with a resource suffix. Each profile or document
        /// therefore gets its own plan file.
        /// </summary>
        private string GetProfilePath()
        {
            string name = this.activeProfileName ?? GetDocumentKey() ?? global::Resources.Strings.aBU();
            return Path.Combine(ProfileDir, name + global::Resources.Strings.BEZ());
        }

        /// <summary>
        /// Persists reservationPlan to the profile file. It returns at once while
        /// LoadReservationPlan runs, so a load can never write back a half-read plan.
        /// </summary>
        private void SaveReservationPlan()
        {
            if (isSavingPlan) return;
            try
            {
                Directory.CreateDirectory(ProfileDir);
                string path = this.GetProfilePath();
                // An empty plan deletes the file instead of writing one, so a later load finds
                // nothing and keeps the current plan.
                if (!reservationPlan.AnyStep)
                {
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }
                // Written as UTF-8 with a byte-order mark; the matching read with Encoding.UTF8
                // accepts that mark.
                File.WriteAllText(path, reservationPlan.Serialize(), new UTF8Encoding(true));
            }
            catch
            {
                // 예약 목록 저장 실패는 작업 자체를 막지 않는다. 다음 저장에서 다시 시도된다.
            }
        }

        /// <summary>
        /// A missing file returns early and leaves the current reservationPlan as it was;
        /// unreadable or unparsable content replaces it with an empty plan. The finally block
        /// clears the save guard on every path, the early return included.
        /// </summary>
        private void LoadReservationPlan()
        {
            isSavingPlan = true;
            try
            {
                string path = this.GetProfilePath();
                if (!File.Exists(path)) return;
                reservationPlan = ReservationPlan.Deserialize(File.ReadAllText(path, Encoding.UTF8));
            }
            catch
            {
                reservationPlan = new ReservationPlan();
            }
            finally
            {
                isSavingPlan = false;
            }
        }

        /// <summary>
        /// Null unless there are at least two profiles and profileIndex is below the count; with
        /// one profile there is nothing to choose.
        /// </summary>
        private string CurrentReserveProfile
        {
            get
            {
                return profileNames.Count > 1 && profileIndex < profileNames.Count ? profileNames[profileIndex] : null;
            }
        }

        /// <summary>
        /// Toggles reservation mode, asking first. Turning it on needs a Yes. It then clears the
        /// native-schedule and Excel export steps and their jobs, path and flags from the plan, and
        /// reports this when any had been set. Turning it off asks only when the plan has steps,
        /// then clears the plan. Ignored while busy.
        /// </summary>
        private void OnReserveToggleClick(object sender, RoutedEventArgs e)
        {
            if (isBusy) return;
            if (!isInitialized)
            {
                if (QUANOVIO.Shared.Msg.Notify(this, Lang.T(global::Resources.Strings.BEz(), global::Resources.Strings.BeA()), Lang.T(global::Resources.Strings.Bea(), global::Resources.Strings.BeB()), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                isInitialized = true;
                // Taken before the flags are cleared, because afterwards they would always read
                // false.
                bool hadExports = reservationPlan.DoNativeSchedule || reservationPlan.DoExcelExport;
                reservationPlan.DoNativeSchedule = false;
                reservationPlan.ScheduleJobs = new List<CreateNativeScheduleHandler.ScheduleJob>();
                reservationPlan.DoExcelExport = false;
                reservationPlan.ExcelExportPath = null;
                reservationPlan.ExcelVisibleOnly = reservationPlan.ExcelRawNumbers = false;
                if (hadExports) SetMessage(Lang.T(global::Resources.Strings.Beb(), global::Resources.Strings.BeC()));
            }
            else
            {
                // With no steps the plan is cleared without a prompt, since nothing would be lost.
                if (reservationPlan.AnyStep && QUANOVIO.Shared.Msg.Notify(this, Lang.T(global::Resources.Strings.Bec(), global::Resources.Strings.BeD()), Lang.T(global::Resources.Strings.Bea(), global::Resources.Strings.BeB()), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                isInitialized = false;
                reservationPlan.Clear();
            }
            // Chrome first (panel, titles, button colours), then the rest of the reservation UI,
            // so both show the new isInitialized value.
            RefreshReserveChrome(); RefreshReserveUi();
            SetMessage(isInitialized ? Lang.T(global::Resources.Strings.Bee(), global::Resources.Strings.BeF()) : Lang.T(global::Resources.Strings.Bed(), global::Resources.Strings.BeE()));
        }

        /// <summary>
        /// After a Yes, returns the window to its empty starting state. It drops tables,
        /// selections, category and parameter lists, format maps, caches and preload data. The
        /// refresh and count methods then rebuild every list and label from that empty data, so the
        /// clearing must come first. Any exception is reported through ShowError.
        /// </summary>
        private void OnResetClick(object sender, RoutedEventArgs e)
        {
            if (isBusy) return;
            if (QUANOVIO.Shared.Msg.Notify(this, Lang.T(global::Resources.Strings.Bef(), global::Resources.Strings.BeG()), Lang.T(global::Resources.Strings.Beg(), global::Resources.Strings.BeH()), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                scheduleTable = null; snapshotTable = null; mtoTable = null; linkedOriginalData = null; selectedIds.Clear(); IsDirty = false; hasExistingMtoData = false;
                MainGrid.ItemsSource = null; SecondaryGrid.ItemsSource = null;
                categoryItems = new List<CategoryItem>(); mtoCategoryItems = new List<CategoryItem>();
                selectedParameters = new List<ParameterItem>(); parameterItems = new List<ParameterItem>(); mtoParameterItems = new List<ParameterItem>(); materialParams = new List<ParameterItem>();
                fieldFormats = new Dictionary<string, FieldFormat>(System.StringComparer.OrdinalIgnoreCase);
                fieldFormatsByName = new Dictionary<string, FieldFormat>(System.StringComparer.OrdinalIgnoreCase);
                formatOptionsByName = new Dictionary<string, FormatOptions>(System.StringComparer.OrdinalIgnoreCase);
                // Needed because GetFormatOptions answers from this cache by name, and stale
                // entries would outlive the cleared format maps.
                cachedFormats.Clear();
                materialCache.Clear();
                _preload.Clear();
                _preloadedProfiles.Clear();
                issueElements = null;
                scheduleNames = new List<string>();
                filtersPending = false;
                pendingAction = null; applyFieldAction = null;
                // Tick values go back to -1, and the phase gate is switched off.
                selectedElementId = null; LastUpdateTicks = -1L; LastCheckTicks = -1L; phaseGate = PhaseGate.Off;
                isCancelled = false;
                filteredOutCount = 0;
                filterSuspended = false;
                InitializeFilterRows();
                RefreshCategoryList();
                RefreshFilteredCategories();
                RefreshAvailableParameters();
                ApplyParameterFilter();
                RefreshSelectedParameters();
                UpdateCounts();
                UpdateCategoryCount();
                UpdateSelectedCount();
                UpdateParameterCount();
                UpdateSummary();
                UpdateCategorySelectionText();
                UpdateUnsavedMarker();
                CountBadge.Visibility = Visibility.Collapsed;
                EmptyStateBorderTwo.Visibility = Visibility.Collapsed;
                NoticeBorder.Visibility = Visibility.Collapsed;
                ModeBadge.Visibility = Visibility.Collapsed;
                PhaseBadge.Visibility = Visibility.Collapsed;
                ResultBorder.Visibility = Visibility.Collapsed;
                ResultBorderTwo.Visibility = Visibility.Collapsed;
                NoticeTextTwo.Text = string.Empty;
                // Tabs are enabled before being set back to the first page, so the selection
                // change applies to usable tabs.
                EnableTabs();
                MainTabControl.SelectedIndex = 0;
                tabControl.SelectedIndex = 0;
                SetMessage(Lang.T(global::Resources.Strings.Beh(), global::Resources.Strings.BeI()));
            }
            catch (Exception ex)
            {
                ShowError(Lang.T(global::Resources.Strings.Bei(), global::Resources.Strings.BeJ()), ex);
            }
        }

        /// <summary>항목 페이지의 예약 버튼(장차 적용 대상)을 한 곳에서 모아 두어 잠금·해제를 일괄 적용한다.</summary>
        private IEnumerable<Button> EnumerateReserveButtons()
        {
            yield return ReserveAddButton;
            yield return ReserveRunButton;
            yield return ReserveRemoveButton;
            yield return LinkSettingsButton;
        }

        /// <summary>
        /// Shows or hides the reservation panel and swaps its title and label texts. The first time
        /// a button is seen, its original Background is stored in buttonBaseBrushes, so turning
        /// reservation mode off paints that stored brush back instead of the highlight.
        /// </summary>
        private void RefreshReserveChrome()
        {
            ReserveBorder.Visibility = isInitialized ? Visibility.Visible : Visibility.Collapsed;
            ReserveTitleText.Text = isInitialized ? Lang.T(global::Resources.Strings.Bek(), global::Resources.Strings.BeL()) : Lang.T(global::Resources.Strings.Bej(), global::Resources.Strings.BeK());
            ReserveLabelText.Text = isInitialized ? global::Resources.Strings.BeM() : global::Resources.Strings.Bel();
            foreach (Button button in EnumerateReserveButtons())
            {
                if (!buttonBaseBrushes.ContainsKey(button)) buttonBaseBrushes[button] = button.Background;
                button.Background = isInitialized ? reserveHighlightBrush : buttonBaseBrushes[button];
            }
        }

        /// <summary>
        /// Records the busy state and enables or disables the reservation controls to match.
        /// Leaving busy also calls RefreshReserveUi.
        /// </summary>
        private void SetBusy(bool busy)
        {
            isBusy = busy;
            ReserveAddButton.IsEnabled = !busy;
            ReserveRunButton.IsEnabled = busy;
            ReserveRemoveButton.IsEnabled = !busy;
            LinkSettingsButton.IsEnabled = !busy;
            ReserveModeRadio.IsEnabled = !busy;
            OptionCheckBoxTwo.IsEnabled = !busy;
            ReserveModeRadioTwo.IsEnabled = !busy;
            ReserveModeRadioThree.IsEnabled = !busy;
            ReserveModeRadioFour.IsEnabled = !busy;
            ProgressCheckBox.IsEnabled = !busy;
            ProgressCheckBoxTwo.IsEnabled = !busy;
            CopyOnRunCheck.IsEnabled = !busy;
            if (ReserveTextBox != null) ReserveTextBox.IsEnabled = !busy;
            OptionButton.IsEnabled = !busy;
            OptionButtonTwo.IsEnabled = !busy;
            OptionButtonThree.IsEnabled = !busy;
            if (!busy) RefreshReserveUi();
            // Runs after RefreshReserveUi, so the value set here is the final enabled state of all
            // four reserve buttons, ReserveRunButton included.
            foreach (Button button in EnumerateReserveButtons()) button.IsEnabled = !busy;
        }
    }
}

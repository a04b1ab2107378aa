/*
 * Drives a ceiling-division workflow inside Revit from a WPF window. The user picks ceilings, an
 * optional structural link and optional grids, then starts a division that runs through Revit
 * ExternalEvent handlers. When the Ceiling API exposes the expected static method, ceilings are
 * divided directly by the ceiling handler. Otherwise ceilings are first converted to floor data
 * and the floor handler divides those. Each handler reports back through delegates assigned in the
 * constructor, and every callback marshals onto the Dispatcher before it touches controls. Shared
 * flags (hasCeilings, hasConvertedFloors, pendingAnalysisAutoRun) and the selected lists decide
 * which buttons are enabled and which path a run takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.DivideCeiling.Events;
using QUANOVIO.DivideCeiling.Models;
using QUANOVIO.DivideFloor.Events;
using QUANOVIO.DivideFloor.Models;
using QUANOVIO.Shared;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Color = System.Windows.Media.Color;
using Microsoft.Win32;
using MessageBox = QUANOVIO.Shared.Msg;

namespace QUANOVIO.DivideCeiling.UI
{
    public partial class DivideCeilingWindow : Window
    {
        /// <summary>
        /// Optional outer window that hosts this content. When set, minimising, restoring,
        /// activating and closing act on it instead of on this window.
        /// </summary>
        internal Window HostWindow;

        /// <summary>
        /// Every window-level action goes through this property, so picking in Revit hides
        /// whichever window the user actually sees.
        /// </summary>
        private Window W => HostWindow ?? this;

        /// <summary>
        /// Handlers hold the input for the next queued run; this window writes their Target*
        /// properties before raising the matching event.
        /// </summary>
        private readonly SelectCeilingsHandler selectHandler;
        private readonly ConvertCeilingsHandler convHandler;
        private readonly LoadLinksHandler loadHandler;

        // Floor divide
        private readonly ExecuteDivideHandler floorExHandler;

        /// <summary>
        /// Raising an ExternalEvent only queues the work; the handler runs later in Revit's API
        /// context and answers through its callback delegates.
        /// </summary>
        private readonly ExternalEvent floorExEvent;

        // Ceiling divide
        private readonly ExecuteDivideCeilingHandler ceilExHandler;

        private readonly ExternalEvent ceilExEvent;

        private readonly ExternalEvent selectEvent;
        private readonly ExternalEvent convEvent;
        private readonly ExternalEvent loadEvent;
        private readonly GridSelectionHandler gridHandler;
        private readonly ExternalEvent gridEvent;
        /// <summary>
        /// Grids last returned by the grid picker; an empty list means grid division stays
        /// disabled.
        /// </summary>
        private List<GridData> gridCurves = new List<GridData>();
        /// <summary>
        /// Curves taken from gridCurves when a grid division starts; RunFloorSelectionIfPossible
        /// reads this field after a conversion finishes, so it must be set first.
        /// </summary>
        private List<Curve>? selectedGridCurves = null;
        /// <summary>
        /// Set when a grid division had to start a ceiling-to-floor conversion first; the
        /// conversion callbacks consume it to continue or abandon that division.
        /// </summary>
        private bool pendingAnalysisAutoRun = false;
        /// <summary>
        /// Floors produced by the last conversion; only the non-supported path divides these.
        /// </summary>
        private List<FloorData> computedFloors = new List<FloorData>();
        private List<CeilingData> selectedCeilings = new List<CeilingData>();
        /// <summary>
        /// Both flags gate buttons in UpdateButtonStates; a new ceiling selection resets
        /// hasConvertedFloors because old floors no longer match.
        /// </summary>
        private bool hasCeilings = false;
        private bool hasConvertedFloors = false;

        public DivideCeilingWindow(UIApplication uiApp,
            SelectCeilingsHandler selectCeilingsHandler,
            ExternalEvent selectCeilingsEvent,
            ConvertCeilingsHandler convertCeilingsHandler,
            ExternalEvent convertCeilingsEvent,
            LoadLinksHandler loadLinksHandler,
            ExternalEvent loadLinksEvent,
            ExecuteDivideHandler floorDivideHandler,
            ExternalEvent floorDivideEvent,
            ExecuteDivideCeilingHandler ceilingDivideHandler,
            ExternalEvent ceilingDivideEvent,
            GridSelectionHandler selectGridsHandler,
            ExternalEvent selectGridsEvent)
        {
            // Must run first, because every named control used below is created by it.
            InitializeComponent();

            ThemeManager.Initialize();
            // Applies the saved dark or light choice for this window before it is shown.
            ApplyTheme(ThemeManager.ForWindow(this));

            selectHandler     = selectCeilingsHandler;
            convHandler       = convertCeilingsHandler;
            loadHandler       = loadLinksHandler;
            floorExHandler    = floorDivideHandler;
            floorExEvent      = floorDivideEvent;
            ceilExHandler     = ceilingDivideHandler;
            ceilExEvent       = ceilingDivideEvent;
            selectEvent       = selectCeilingsEvent;
            convEvent         = convertCeilingsEvent;
            loadEvent         = loadLinksEvent;
            gridHandler       = selectGridsHandler;
            gridEvent         = selectGridsEvent;

            // Callbacks are wired before any event is raised, so no handler result can arrive with
            // a null delegate on this window's side.
            selectHandler.OnCeilingsSelected = ShowSelectedCeilings;

            // Wire grid selection callback
            gridHandler.OnGridsSelected = ShowSelectedGrids;

            convHandler.OnConverted = ShowConvertedFloors;
            convHandler.OnProgress = UiStatus;
            convHandler.OnError    = ShowError;

            loadHandler.OnLinksLoaded = ShowLinks;

            // Both divide handlers share the same completion, error and progress callbacks, so the
            // UI reacts identically whichever path ran.
            floorExHandler.OnCompleted = ShowCompleted;
            floorExHandler.OnError     = ShowError_Divide;
            floorExHandler.OnProgress  = ShowProgress;

            ceilExHandler.OnCompleted = ShowCompleted;
            ceilExHandler.OnError     = ShowError_Divide;
            ceilExHandler.OnProgress  = ShowProgress;

            // 初始狀態
            InitUi();
            // Default CSV destination; the user can change it with the browse button or by typing.
            outputFolderTextBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The handlers are passed in from outside, so either may already hold CSV data when
            // the window opens; the button reflects that.
            exportCsvButton.IsEnabled = AnyCsvData;

            // Fills the link dropdown at start-up; the result arrives later through ShowLinks.
            SafeEvent.RaiseQueued(loadEvent);
        }

        private void OnScheme(object sender, RoutedEventArgs e)
        {
            // Flips the stored choice first, then reads it back so the brushes match what
            // ThemeManager now reports.
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
        }

        private void ApplyTheme(bool dark)
        {
            // Each key is replaced with a new brush in the window's resource dictionary; the same
            // set of keys is written in both branches so no brush keeps a colour from the other
            // theme.
            if (dark)
            {
                SetBrush("WorkBg",      "#343541");
                SetBrush("CardBg",      "#444654");
                SetBrush("InputBg",     "#40414f");
                SetBrush("ZoneBorder",  "#565869");
                SetBrush("TextPrimary", "#ececf1");
                SetBrush("TextStrong",  "#ffffff");
                SetBrush("TextMuted",   "#ececf1");
                SetBrush("Caption",     "#ffffff");
                SetBrush("InputBorder", "#444654");
                SetBrush("Accent",      "#10A37F");
                SetBrush("AccentAlt",   "#FF6B35");
                SetBrush("AccentDeep",  "#19C37D");
                SetBrush("Btn2",        "#2B6CB0");
            }
            else
            {
                SetBrush("WorkBg",      "#FFFFFF");
                SetBrush("CardBg",      "#F7F7F8");
                SetBrush("InputBg",     "#FFFFFF");
                SetBrush("ZoneBorder",  "#ECECF1");
                SetBrush("TextPrimary", "#212121");
                SetBrush("TextStrong",  "#000000");
                SetBrush("TextMuted",   "#212121");
                SetBrush("Caption",     "#000000");
                SetBrush("InputBorder", "#F7F7F8");
                SetBrush("Accent",      "#FF6B35");
                SetBrush("AccentAlt",   "#F7F7F8");
                SetBrush("AccentDeep",  "#ECECF1");
                SetBrush("Btn2",        "#FF9800");
            }
            // Null check guards calls made before the toggle control exists.
            if (themeToggleButton != null)
                ThemeManager.SetToggle(themeToggleButton, dark);
        }

        private void SetBrush(string key, string hex)
        {
            // ColorConverter parses the "#RRGGBB" text; a malformed string would throw here.
            Resources[key] = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex));
        }

        // ── Init UI ──────────────────────────────────────────────

        private void InitUi()
        {
            // Supported path: ceilings are divided directly, so the conversion step stays hidden
            // and its button disabled. Otherwise the conversion panel and actions are shown from
            // the start.
            if (IsCeilingDivideSupported)
            {
                ceilingPromptPanel.Visibility = Visibility.Visible;
                ceilingReadyPanel.Visibility = Visibility.Collapsed;
                convertPrimaryStatus.Visibility = Visibility.Collapsed;
                convertPrimaryButton.IsEnabled = false;
                ceilingStatusBorder.Background = new SolidColorBrush(Color.FromRgb(68, 68, 68));
                ceilingActionPanel.Visibility = Visibility.Collapsed;
                selectionSummaryText.Text = LangEntry.BindingLinkDropdown;
                modeLabel.Text = LangEntry.BindingFloorInsideLabel;
            }
            else
            {
                ceilingPromptPanel.Visibility = Visibility.Collapsed;
                ceilingReadyPanel.Visibility = Visibility.Visible;
                ceilingActionPanel.Visibility = Visibility.Visible;
                selectionSummaryText.Text = LangEntry.BindingFloorInsideLabel;
                modeLabel.Text = LangEntry.BindingLinkDropdownZh;
            }
        }

        // ── 佈局分割區塊範圍挑取 ────

        private void OnPickCeilings(object sender, RoutedEventArgs e)
        {
            // Disables the pick button until ShowSelectedCeilings re-enables it, so only one pick
            // is queued at a time.
            ShowStatus(Lang.T(LangEntry.BindingDivideCeilingPickFloorPrompt, LangEntry.BindingDivideCeilingPickFloorPromptZh), StatusKind.Pending);
            selectCeilingsButton.IsEnabled = false;
            SafeEvent.RaiseQueued(selectEvent);
            // Minimised so the user can select in the Revit view; ShowSelectedCeilings restores
            // it.
            W.WindowState = WindowState.Minimized;
        }

        // ── 天花板顯示：selected elements ──

        private void OnClearCeilings(object sender, RoutedEventArgs e)
        {
            // Clears list, flags and both cached lists together so no later run uses floors or
            // ceilings from the cleared selection.
            ceilingListBox.Items.Clear();
            ceilingListBox.Visibility = Visibility.Collapsed;
            ceilingListPanel.Visibility = Visibility.Collapsed;
            hasCeilings = false;
            hasConvertedFloors = false;
            computedFloors.Clear();
            selectedCeilings.Clear();
            resetCeilingsButton.IsEnabled = false;
            // On the supported path the convert buttons were already disabled by InitUi, so only
            // the other path needs them turned off here.
            if (!IsCeilingDivideSupported)
            {
                convertPrimaryButton.IsEnabled = false;
                convertSecondaryButton.IsEnabled = false;
            }
            // UpdateButtonStates and UpdateLinkInfo run after the flags change so the divide
            // button and link summary reflect the now-empty selection.
            convertPrimaryStatus.Text = Lang.T(LangEntry.BindingDivideCeilingIdle, LangEntry.BindingDivideCeilingIdleZh);
            UpdateButtonStates();
            UpdateLinkInfo();
            ShowStatus(Lang.T(LangEntry.BindingDivideCeilingReinit, LangEntry.BindingDivideCeilingReinitZh), StatusKind.Neutral);
        }

        /// <summary>
        /// Callback from the ceiling picker; it may run outside the UI thread, hence the
        /// BeginInvoke wrapper.
        /// </summary>
        private void ShowSelectedCeilings(List<CeilingData> ceilings)
        {
            // Step-1 — bring the host window back now that the user has picked.
            Dispatcher.BeginInvoke(() =>
            {
                W.WindowState = WindowState.Normal;
                W.Activate();

                ceilingListBox.Items.Clear();
                // A null list is treated as an empty selection throughout this block.
                foreach (var d in ceilings ?? new List<CeilingData>())
                    ceilingListBox.Items.Add(d);

                var cnt = ceilings?.Count ?? 0;
                hasCeilings = cnt > 0;
                // Any earlier conversion belonged to the previous selection, so its floors are
                // discarded and must be recomputed.
                hasConvertedFloors = false;
                computedFloors.Clear();
                selectedCeilings = ceilings ?? new List<CeilingData>();

                // With a non-empty pick the list, count and reset button appear; for example 4
                // ceilings shows the count text with 4 and a success status.
                if (cnt > 0)
                {
                    ceilingListBox.Visibility = Visibility.Visible;
                    ceilingListPanel.Visibility = Visibility.Visible;
                    ceilingCountText.Text = cnt + Lang.T(LangEntry.SelectUnit, LangEntry.SelectUnitZh);
                    resetCeilingsButton.IsEnabled = true;

                    // Convert buttons only exist as a step on the non-supported path, so only
                    // there are they enabled.
                    if (!IsCeilingDivideSupported)
                    {
                        convertPrimaryButton.IsEnabled = true;
                        convertSecondaryButton.IsEnabled = true;
                    }

                    ShowStatus(Lang.T(
                        LangEntry.BindingDivideCeilingSelectedPrefix + cnt + LangEntry.BindingDivideCeilingSelectedSuffix,
                        cnt + LangEntry.BindingDivideCeilingSelectedSuffixZh),
                        StatusKind.Success);
                }
                else
                {
                    ceilingListBox.Visibility = Visibility.Collapsed;
                    ceilingListPanel.Visibility = Visibility.Collapsed;
                    resetCeilingsButton.IsEnabled = false;
                    if (!IsCeilingDivideSupported)
                    {
                        convertPrimaryButton.IsEnabled = false;
                        convertSecondaryButton.IsEnabled = false;
                    }
                    ShowStatus(Lang.T(LangEntry.BindingDivideCeilingNoneSelected, LangEntry.BindingDivideCeilingNoneSelectedZh));
                }

                // Re-enabled in both branches, balancing the disable done in OnPickCeilings.
                selectCeilingsButton.IsEnabled = true;

                UpdateButtonStates();
                UpdateLinkInfo();
            });
        }

        /// <summary>
        /// Primary convert button: turns the ceilings from the picker handler into floor data
        /// through the conversion event.
        /// </summary>
        private void OnConvert(object sender, RoutedEventArgs e)
        {
            if (!hasCeilings)
            {
                ShowStatus(Lang.T(LangEntry.BindingDivideCeilingComputeNoSelected, LangEntry.BindingDivideCeilingComputeNoSelectedZh), StatusKind.Warning);
                return;
            }
            // Copies the picker handler's current list into a new list, so the conversion works on
            // its own snapshot.
            convHandler.TargetCeilings = new List<CeilingData>(selectHandler.SelectedCeilings);

            // Disabled until ShowConvertedFloors or ShowError re-enables it.
            convertPrimaryButton.IsEnabled = false;
            convertPrimaryStatus.Text = Lang.T(LangEntry.BindingDivideCeilingComputingProgress, LangEntry.BindingDivideCeilingComputingProgressZh);
            ShowStatus(Lang.T(LangEntry.BindingDivideCeilingComputingStatus, LangEntry.BindingDivideCeilingComputingStatusZh), StatusKind.Pending);
            SafeEvent.RaiseQueued(convEvent);
        }

        /// <summary>
        /// Secondary convert button; queues the same conversion event but disables and updates only
        /// its own button and status text.
        /// </summary>
        private void OnConvertCeiling(object sender, RoutedEventArgs e)
        {
            if (!hasCeilings)
            {
                ShowStatus(Lang.T(LangEntry.BindingDivideCeilingComputeNoSelected, LangEntry.BindingDivideCeilingComputeNoSelectedZh), StatusKind.Warning);
                return;
            }
            convHandler.TargetCeilings = new List<CeilingData>(selectHandler.SelectedCeilings);
            convertSecondaryButton.IsEnabled = false;
            convertSecondaryStatus.Text = Lang.T(LangEntry.BindingDivideCeilingComputingProgress, LangEntry.BindingDivideCeilingComputingProgressZh);
            ShowStatus(Lang.T(LangEntry.BindingDivideCeilingComputingStatus, LangEntry.BindingDivideCeilingComputingStatusZh), StatusKind.Pending);
            SafeEvent.RaiseQueued(convEvent);
        }

        // Thread-safe UI helpers — ExternalEvent callbacks can arrive on background threads

        private void UiStatus(string text)
        {
            // Conversion progress goes to both convert status lines and the shared status bar.
            Dispatcher.BeginInvoke(() =>
            {
                convertPrimaryStatus.Text = text;
                convertSecondaryStatus.Text = text;
                ShowStatus(text, StatusKind.Pending);
            });
        }

        /// <summary>
        /// Conversion result callback; runs on the Dispatcher because the handler may call it from
        /// another thread.
        /// </summary>
        private void ShowConvertedFloors(List<FloorData> floors)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // A null result counts as zero floors, which takes the error branch below.
                computedFloors = floors ?? new List<FloorData>();
                hasConvertedFloors = computedFloors.Count > 0;
                convertPrimaryButton.IsEnabled = true;
                // The secondary button comes back only while ceilings are still selected.
                convertSecondaryButton.IsEnabled = hasCeilings;

                // Example: 3 floors returned sets both status lines to green text built around the
                // count 3 and enables division by link once a link is also selected.
                if (hasConvertedFloors)
                {
                    convertPrimaryStatus.Text = Lang.T(LangEntry.BindingDivideCeilingFloorCountPrefix + computedFloors.Count + LangEntry.BindingDivideCeilingFloorCountSuffix, LangEntry.BindingDivideCeilingFloorCountPrefixZh + computedFloors.Count + LangEntry.BindingDivideCeilingFloorCountSuffixZh);
                    convertPrimaryStatus.Foreground = new SolidColorBrush(Color.FromRgb(107, 203, 119));

                    convertSecondaryStatus.Text = Lang.T(LangEntry.BindingDivideCeilingFloorCountPrefix + computedFloors.Count + LangEntry.BindingDivideCeilingFloorCountCommaSuffix, LangEntry.BindingDivideCeilingFloorCountPrefixZh + computedFloors.Count + LangEntry.BindingDivideCeilingFloorCountCommaSuffixZh);
                    convertSecondaryStatus.Foreground = new SolidColorBrush(Color.FromRgb(107, 203, 119));
                    ShowStatus(Lang.T(LangEntry.BindingDivideCeilingDeriveDoneFloor + computedFloors.Count + LangEntry.CountUnit, LangEntry.BindingDivideCeilingDeriveDoneFloorZh + computedFloors.Count), StatusKind.Success);
                }
                else
                {
                    convertPrimaryStatus.Text = Lang.T(LangEntry.BindingDivideCeilingNoCompute, LangEntry.BindingDivideCeilingNoComputeZh);
                    convertPrimaryStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 107, 107));
                    convertSecondaryStatus.Text = Lang.T(LangEntry.BindingDivideCeilingNoCompute, LangEntry.BindingDivideCeilingNoComputeZh);
                    convertSecondaryStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 107, 107));
                    ShowStatus(Lang.T(LangEntry.BindingDivideCeilingDeriveEmpty, LangEntry.BindingDivideCeilingDeriveEmptyZh), StatusKind.Error);
                }

                UpdateButtonStates();
                UpdateLinkInfo();

                // Only set by OnAdvancedDivide when it had to convert first; cleared before acting
                // so a later conversion does not start a division by itself.
                if (pendingAnalysisAutoRun)
                {
                    pendingAnalysisAutoRun = false;
                    if (hasConvertedFloors) RunFloorSelectionIfPossible();
                    else
                    {
                        // No floors to divide, so the grid button is handed back and the divide is
                        // abandoned.
                        gridConvertButton.IsEnabled = true;
                        UpdateButtonStates();
                    }
                }
            });
        }

        // ── 天花板顯示：信息提示 ──

        private void ShowError(string msg)
        {
            // Conversion failure: re-enables the convert buttons and shows the message in red in
            // both status lines and the status bar.
            Dispatcher.BeginInvoke(() =>
            {
                convertPrimaryButton.IsEnabled = true;
                convertSecondaryButton.IsEnabled = hasCeilings;
                convertPrimaryStatus.Text = Lang.T(LangEntry.BindingDivideCeilingErrPrefix + msg, LangEntry.BindingDivideCeilingErrPrefixZh + msg);
                convertPrimaryStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 107, 107));
                convertSecondaryStatus.Text = Lang.T(LangEntry.BindingDivideCeilingErrPrefix + msg, LangEntry.BindingDivideCeilingErrPrefixZh + msg);
                convertSecondaryStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 107, 107));
                ShowStatus(Lang.T(LangEntry.BindingDivideCeilingStatusErrPrefix + msg, LangEntry.BindingDivideCeilingStatusErrPrefixZh + msg), StatusKind.Error);
                // Drops a queued grid division that was waiting on this failed conversion.
                if (pendingAnalysisAutoRun)
                {
                    pendingAnalysisAutoRun = false;
                    UpdateButtonStates();
                }
            });
        }

        // ── 執行分析 ──

        private void OnProcessLink(object sender, RoutedEventArgs e)
        {
            // Without a selected link the click does nothing and the button stays enabled.
            var link = linkComboBox.SelectedItem as LinkInstanceData;
            if (link == null)
                return;

            processLinkButton.IsEnabled = false;
            ShowStatus(Lang.T(LangEntry.BindingDivideCeilingLayoutAnalyzing, LangEntry.BindingDivideCeilingLayoutAnalyzingZh), StatusKind.Pending);

            // Supported path divides the selected ceilings directly against the chosen link.
            if (IsCeilingDivideSupported)
            {
                // Copy of the ceilings taken at click time, so later selection changes do not
                // alter the queued run.
                ceilExHandler.TargetCeilings = new List<CeilingData>(selectedCeilings);
                ceilExHandler.TargetLink = link;
                // Grids or solids left over from an earlier run that stopped early are cleared, so
                // this run divides by the link.
                ceilExHandler.ProvidedSolids = null;
                ceilExHandler.SourceGridCurves = null;
                // Old CSV metrics are cleared so the export covers only this run.
                ceilExHandler.ResetCsvData();
                SafeEvent.RaiseQueued(ceilExEvent);
                return;
            }

            // Other path divides the floors from the last conversion; the button is only enabled
            // once hasConvertedFloors is true.
            floorExHandler.TargetFloors = new List<FloorData>(computedFloors);
            floorExHandler.TargetLink = link;
            // Solids, grids and CAD loops are all cleared so only the link drives this division.
            floorExHandler.ProvidedSolids = null;
            floorExHandler.SourceGridCurves = null;
            floorExHandler.SourceCadLoops = null;
            floorExHandler.ResetCsvData();
            SafeEvent.RaiseQueued(floorExEvent);
        }

        /// <summary>
        /// Grid division: needs both selected ceilings and at least one picked grid, otherwise the
        /// click does nothing.
        /// </summary>
        private void OnAdvancedDivide(object sender, RoutedEventArgs e)
        {
            if (!hasCeilings || gridCurves.Count == 0)
                return;

            // Grid entries whose Curve is null are dropped; the rest are kept in pick order.
            selectedGridCurves = gridCurves
                .Select(g => g.Curve)
                .Where(c => c != null)
                .ToList();

            gridConvertButton.IsEnabled = false;
            ShowStatus(Lang.T(LangEntry.BindingDivideCeilingResultCalcInProgress, LangEntry.BindingDivideCeilingResultCalcInProgressZh), StatusKind.Pending);

            // Supported path divides the ceilings by grids directly; a null TargetLink leaves the
            // grid curves as the only source.
            if (IsCeilingDivideSupported)
            {
                ceilExHandler.TargetCeilings = new List<CeilingData>(selectedCeilings);
                ceilExHandler.TargetLink = null;
                ceilExHandler.ProvidedSolids = null;
                ceilExHandler.SourceGridCurves = selectedGridCurves;
                ceilExHandler.ResetCsvData();
                SafeEvent.RaiseQueued(ceilExEvent);
                return;
            }

            // Pre-2027: compute the floors from the ceilings first, then divide them.
            if (hasConvertedFloors && computedFloors.Count > 0)
            {
                RunFloorSelectionIfPossible();
                return;
            }

            // No floors yet, so a conversion is queued and the flag makes ShowConvertedFloors
            // continue into the division when it succeeds.
            convHandler.TargetCeilings = new List<CeilingData>(selectHandler.SelectedCeilings);
            pendingAnalysisAutoRun = true;
            ShowStatus(Lang.T(LangEntry.BindingDivideCeilingComputingStatus, LangEntry.BindingDivideCeilingComputingStatusZh), StatusKind.Pending);
            SafeEvent.RaiseQueued(convEvent);
        }

        /// <summary>
        /// Divide the computed floors along the selected grid curves.
        /// </summary>
        private void RunFloorSelectionIfPossible()
        {
            // Copies computedFloors and uses the grid curves chosen in OnAdvancedDivide; link,
            // solids and CAD loops are nulled so grids alone drive the split.
            floorExHandler.TargetFloors = new List<FloorData>(computedFloors);
            floorExHandler.TargetLink = null;
            floorExHandler.ProvidedSolids = null;
            floorExHandler.SourceCadLoops = null;
            floorExHandler.SourceGridCurves = selectedGridCurves;

            // Clears the floor handler's earlier CSV metrics before queuing the run.
            floorExHandler.ResetCsvData();
            ShowStatus(Lang.T(LangEntry.BindingDivideCeilingResultCalcInProgress, LangEntry.BindingDivideCeilingResultCalcInProgressZh), StatusKind.Pending);
            SafeEvent.RaiseQueued(floorExEvent);
        }

        // CSV export — covers whichever modes produced metrics.
        private bool AnyCsvData => ceilExHandler.HasCsvData || floorExHandler.HasCsvData;

        private void OnExportCsv(object sender, RoutedEventArgs e)
        {
            // Checked first, so an empty export never touches the file system.
            if (!AnyCsvData)
            {
                ShowStatus(Lang.T(LangEntry.BindingDivideCeilingNoCsvExport, LangEntry.BindingDivideCeilingNoCsvExportZh), StatusKind.Warning);
                return;
            }

            // A null folder text falls back to LangEntry.Empty; the chosen path is trimmed before
            // use.
            var dir = outputFolderTextBox.Text?.Trim() ?? LangEntry.Empty;
            try
            {
                var savedPaths = new List<string>();
                // Each handler that holds data writes its own file; a null or empty returned path
                // is not counted as saved.
                if (ceilExHandler.HasCsvData)
                {
                    var p = ceilExHandler.ExportCsvTo(dir);
                    if (!string.IsNullOrEmpty(p)) savedPaths.Add(p);
                }
                if (floorExHandler.HasCsvData)
                {
                    var p = floorExHandler.ExportCsvTo(dir);
                    if (!string.IsNullOrEmpty(p)) savedPaths.Add(p);
                }

                // The status bar shows only the first saved path, while the dialog lists every
                // saved path joined by LangEntry.ExportNewline.
                if (savedPaths.Count > 0)
                {
                    var firstLine = Lang.T(LangEntry.BindingDivideCeilingCsvExportedPrefix, LangEntry.BindingDivideCeilingCsvExportedPrefixZh) + savedPaths[0];
                    var all = string.Join(LangEntry.ExportNewline, savedPaths);
                    ShowStatus(firstLine, StatusKind.Success);
                    MessageBox.Notify(Lang.T(LangEntry.DlgCsvSavedPrefix, LangEntry.DlgCsvSavedPrefixZh) + all,
                        Lang.T(LangEntry.BindingDivideCeilingCsvCompleteTitle, LangEntry.BindingDivideCeilingCsvCompleteTitleZh),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    ShowStatus(Lang.T(LangEntry.BindingDivideCeilingNoCsvExportTarget, LangEntry.BindingDivideCeilingNoCsvExportTargetZh), StatusKind.Warning);
                }
            }
            catch (Exception ex)
            {
                // Any exception from either export is reported in the status bar instead of
                // escaping the click handler.
                ShowStatus(Lang.T(LangEntry.BindingDivideCeilingCsvExportErrPrefix, LangEntry.BindingDivideCeilingCsvExportErrPrefixZh) + ex.Message, StatusKind.Error);
            }
        }

        private void OnBrowseOutput(object sender, RoutedEventArgs e)
        {
            var current = outputFolderTextBox.Text?.Trim() ?? LangEntry.Empty;
            // Keeps the current folder when the picker returns null or empty, as on cancel.
            var chosen = ExplorerFolderPicker.Pick(Lang.T(LangEntry.BindingDivideCeilingCsvPickTitle, LangEntry.BindingDivideCeilingCsvPickTitleZh), current);
            if (!string.IsNullOrEmpty(chosen))
                outputFolderTextBox.Text = chosen;
        }

        // ── Generic thread-marshalled status helpers ─────────────

        private void ShowProgress(string msg)
        {
            // Progress from either divide handler shows as a pending status.
            Dispatcher.BeginInvoke(() => ShowStatus(msg, StatusKind.Pending));
        }

        private void ShowCompleted(string msg)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Re-enabled first, then UpdateButtonStates may disable it again if the ceilings,
                // floors or link needed for another run are missing.
                processLinkButton.IsEnabled = true;
                // Refreshed here because a finished run is where new CSV data can appear.
                exportCsvButton.IsEnabled = AnyCsvData;
                UpdateButtonStates();
                ShowStatus(msg, StatusKind.Success);
                MessageBox.Notify(msg, Lang.T(LangEntry.DlgDivideFinishTitle, LangEntry.DlgDivideFinishTitleZh),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }

        private void ShowError_Divide(string msg)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // On a divide failure the buttons are restored the same way as on completion; the
                // CSV button is left as it was.
                processLinkButton.IsEnabled = true;
                UpdateButtonStates();
                ShowStatus(msg, StatusKind.Error);
                MessageBox.Notify(msg, Lang.T(LangEntry.DlgError, LangEntry.DlgErrorZh),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        // ── 重新整理 ───────────────────────────

        private void OnRefreshLinks(object sender, RoutedEventArgs e)
        {
            ShowStatus(Lang.T(LangEntry.BindingDivideCeilingLinkRefreshProgress, LangEntry.BindingDivideCeilingLinkRefreshProgressZh), StatusKind.Pending);
            // Reloads the link list; ShowLinks replaces the dropdown contents when the handler
            // answers.
            SafeEvent.RaiseQueued(loadEvent);
        }

        /// <summary>
        /// Any change of dropdown selection re-evaluates the divide buttons and the link summary.
        /// </summary>
        private void OnInputTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtonStates();
            UpdateLinkInfo();
        }

        private void ShowLinks(List<LinkInstanceData> links)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // The dropdown is rebuilt from scratch, so a previously selected link is lost and
                // the first entry is chosen instead.
                linkComboBox.Items.Clear();
                foreach (var l in links) linkComboBox.Items.Add(l);

                // Example: 2 links fills the dropdown, selects the first and shows a success
                // status with the count 2; zero links leaves nothing selected, which keeps link
                // division disabled.
                if (links.Count > 0)
                {
                    linkComboBox.SelectedIndex = 0;
                    linkCountText.Text = Lang.T(LangEntry.BindingDivideCeilingLinkStatusPrefix + links.Count + LangEntry.BindingDivideCeilingLinkStatusSuffix, LangEntry.BindingDivideCeilingLinkStatusPrefixZh + links.Count + LangEntry.BindingDivideCeilingLinkStatusSuffixZh);
                    ShowStatus(Lang.T(LangEntry.BindingDivideCeilingLinkStatusPrefix + links.Count + LangEntry.StatusCountSuffix, LangEntry.CntFoundStrBefore + links.Count + LangEntry.BindingDivideCeilingLinkStatusSuffixZh), StatusKind.Success);
                }
                else
                {
                    linkCountText.Text = Lang.T(LangEntry.BindingDivideCeilingLinkNoneShort, LangEntry.BindingDivideCeilingLinkNoneShortZh);
                    ShowStatus(Lang.T(LangEntry.TipNoStructLinkFull, LangEntry.BindingDivideCeilingLinkRefreshTip), StatusKind.Warning);
                }

                UpdateButtonStates();
                UpdateLinkInfo();
            });
        }

        // ── Grid mode ────────────────────────────────────────────

        private void OnPickGrids(object sender, RoutedEventArgs e)
        {
            // Same pattern as ceiling picking: disable, queue, minimise; ShowSelectedGrids
            // restores the window and the button.
            ShowStatus(Lang.T(LangEntry.BindingDivideCeilingGridPickPrompt, LangEntry.BindingDivideCeilingGridPickPromptZh), StatusKind.Pending);
            selectGridsButton.IsEnabled = false;
            SafeEvent.RaiseQueued(gridEvent);
            W.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Grid picker callback; a null list counts as no grids and hides the grid panel.
        /// </summary>
        private void ShowSelectedGrids(List<GridData> grids)
        {
            Dispatcher.BeginInvoke(() =>
            {
                W.WindowState = WindowState.Normal;
                W.Activate();
                selectGridsButton.IsEnabled = true;
                gridCurves = grids ?? new List<GridData>();

                gridListBox.Items.Clear();
                foreach (var d in gridCurves)
                    gridListBox.Items.Add(d);

                var cnt = gridCurves.Count;
                gridListBox.Visibility = cnt > 0 ? Visibility.Visible : Visibility.Collapsed;
                gridPanel.Visibility = cnt > 0 ? Visibility.Visible : Visibility.Collapsed;
                // Text is the count followed by a unit, for example 5 grids gives "5" plus the
                // unit string.
                gridCountText.Text = Lang.T(cnt + LangEntry.SelectUnit, cnt + LangEntry.SelectUnitZh);
                clearGridsButton.IsEnabled = cnt > 0;
                // Runs before the status so the grid button state follows the new count.
                UpdateButtonStates();

                if (cnt > 0)
                {
                    ShowStatus(Lang.T(LangEntry.BindingDivideCeilingGridSelectedPrefix + cnt + LangEntry.BindingDivideCeilingSelectedSuffix, cnt + LangEntry.BindingDivideCeilingGridSelectedSuffixZh), StatusKind.Success);
                }
                else
                {
                    ShowStatus(Lang.T(LangEntry.ScreenSelNotAny, LangEntry.ScreenSelNotAnyZh), StatusKind.Neutral);
                }
            });
        }

        /// <summary>
        /// Local reset only; nothing is raised to Revit, and the grid button becomes disabled
        /// through UpdateButtonStates.
        /// </summary>
        private void OnClearGrids(object sender, RoutedEventArgs e)
        {
            gridCurves.Clear();
            gridListBox.Items.Clear();
            gridListBox.Visibility = Visibility.Collapsed;
            gridPanel.Visibility = Visibility.Collapsed;
            clearGridsButton.IsEnabled = false;
            UpdateButtonStates();
            ShowStatus(Lang.T(LangEntry.BindingDivideCeilingGridCleared, LangEntry.BindingDivideCeilingGridClearedZh));
        }

        /// <summary>
        /// Single place that derives the divide buttons from state; called after every change to
        /// selections, conversions, links or grids.
        /// </summary>
        private void UpdateButtonStates()
        {
            var hasLink = linkComboBox.SelectedItem != null;
            // Supported path needs ceilings and a link; otherwise converted floors and a link.
            // Example: 2 ceilings and a link but no conversion yet keeps the link button disabled
            // on the non-supported path.
            var canAuto = IsCeilingDivideSupported
                ? hasCeilings & hasLink
                : hasConvertedFloors & hasLink;

            processLinkButton.IsEnabled = canAuto;
            // Grid division needs selected ceilings and at least one grid, regardless of path,
            // because OnAdvancedDivide can start a conversion itself.
            if (gridConvertButton != null)
                gridConvertButton.IsEnabled = hasCeilings && gridCurves.Count > 0;
        }

        private void UpdateLinkInfo()
        {
            // Counts listed ceilings on the supported path and computed floors otherwise, matching
            // what a link division would process.
            var floorCount = IsCeilingDivideSupported ? ceilingListBox.Items.Count : computedFloors.Count;
            var link = linkComboBox.SelectedItem as LinkInstanceData;
            linkInfoPanel.Visibility = floorCount > 0 && link != null
                ? Visibility.Visible : Visibility.Collapsed;

            // Texts are only written when the panel is shown; while hidden they keep their
            // previous values.
            if (floorCount > 0 && link != null)
            {
                linkItemCountText.Text = floorCount + Lang.T(LangEntry.CountUnit, LangEntry.Empty);
                linkNameText.Text = link.Name;
            }
        }

        /// <summary>
        /// Closes the host window when one is set, otherwise this window.
        /// </summary>
        private void OnClose(object sender, RoutedEventArgs e) => W.Close();

        /// <summary>
        /// Sets the message and colours the dot and text by kind; Neutral and any other value use
        /// the grey default.
        /// </summary>
        private void ShowStatus(string text, StatusKind kind = StatusKind.Neutral)
        {
            statusMessageText.Text = text;
            Color dotColor;
            Color textColor;
            switch (kind)
            {
                // Pending uses an amber dot with grey text; the other kinds colour dot and text
                // the same.
                case StatusKind.Pending: dotColor = Color.FromRgb(255, 193, 7); textColor = Color.FromRgb(136, 136, 136); break;
                case StatusKind.Success: dotColor = Color.FromRgb(107, 203, 119); textColor = Color.FromRgb(107, 203, 119); break;
                case StatusKind.Warning: dotColor = Color.FromRgb(255, 165, 0); textColor = Color.FromRgb(255, 165, 0); break;
                case StatusKind.Error:   dotColor = Color.FromRgb(255, 107, 107); textColor = Color.FromRgb(255, 107, 107); break;
                default:                 dotColor = Color.FromRgb(68, 68, 68);  textColor = Color.FromRgb(102, 102, 102); break;
            }
            statusIndicator.Fill = new SolidColorBrush(dotColor);
            statusMessageText.Foreground = new SolidColorBrush(textColor);
        }

        private enum StatusKind { Neutral, Pending, Success, Warning, Error }

        // True when the Revit API exposes the static ceiling method this mode relies on.
        private static readonly bool IsCeilingDivideSupported =
            typeof(Ceiling).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                .Any(m => m.Name == "GetSelectedTypedVertexes" && m.GetParameters().Length == 4);
    }
}

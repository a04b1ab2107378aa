/*
 * Runs a floor-division dialog with three modes that cut the selected floors with a chosen linked
 * model, picked gridlines, or closed loops read from a picked DWG/DXF file. Button clicks fill the
 * shared ExecuteDivideHandler's inputs, leaving only the current mode's source set, then raise a
 * queued external event, so the work runs later in Revit's API context. The handlers report back
 * through callbacks that this window assigns in its constructor. Those callbacks move onto the UI
 * thread with Dispatcher before touching controls, and UpdateButtons then re-gates each mode on
 * floors plus that mode's source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using QUANOVIO.DivideFloor.Events;
using QUANOVIO.DivideFloor.Models;
using QUANOVIO.ParameterFill.Handlers;
using QUANOVIO.Shared;
using ParamLoopService = QUANOVIO.DivideFloor.Events.CadLoopService;

namespace QUANOVIO.DivideFloor.UI
{
    public partial class DivideFloorWindow : Window
    {
        /// <summary>
        /// Dropdown option for a CAD color: an ACI index, or -999 (ByLayer),
        /// with a hex color for the chip preview.
        /// </summary>
        public class CadColorOption
        {
            /// <summary>
            /// The constructor sets SelectedValue to short values such as 7 and ByLayerColor, and
            /// RunCadIdentify casts SelectedValue back to short, so this is the value the dropdowns
            /// hand back.
            /// </summary>
            public short Value { get; set; }
            public string Display { get; set; }
            public string ColorHex { get; set; }
        }

        /// <summary>
        /// Sentinel outside the 0–9 indexes listed below; RunCadIdentify also falls back to it when
        /// the filter color equals the default color.
        /// </summary>
        private const short ByLayerColor = -999;

        /// <summary>
        /// Source for the default-color dropdown, which has no ByLayer entry. The labels are built
        /// once, when the class is first used, so they keep whatever Lang.T returned at that
        /// moment.
        /// </summary>
        private static readonly List<CadColorOption> CadColorOptions = new()
        {
            new CadColorOption { Value = 0,   Display = "(No Color)",                              ColorHex = "#1B1B1B" },  // none (effectively background)
            new CadColorOption { Value = 1,   Display = Lang.T("紅 (1)", "Red (1)"),                ColorHex = "#FF0000" },
            new CadColorOption { Value = 2,   Display = Lang.T("黃 (2)", "Yellow (2)"),             ColorHex = "#FFFF00" },
            new CadColorOption { Value = 3,   Display = Lang.T("綠 (3)", "Green (3)"),              ColorHex = "#00FF00" },
            new CadColorOption { Value = 4,   Display = Lang.T("青 (4)", "Cyan (4)"),               ColorHex = "#00FFFF" },
            new CadColorOption { Value = 5,   Display = Lang.T("藍 (5)", "Blue (5)"),               ColorHex = "#0000FF" },
            new CadColorOption { Value = 6,   Display = Lang.T("洋紅 (6)", "Magenta (6)"),          ColorHex = "#FF00FF" },
            new CadColorOption { Value = 7,   Display = "White (7)",                               ColorHex = "#FFFFFF" },
            new CadColorOption { Value = 8,   Display = Lang.T("深灰 (8)", "Dark Gray (8)"),        ColorHex = "#808080" },
            new CadColorOption { Value = 9,   Display = Lang.T("淺灰 (9)", "Light Gray (9)"),       ColorHex = "#C0C0C0" },
        };
        /// <summary>
        /// Prepend yields a new sequence and ToList copies it, so ByLayer sits first here while
        /// CadColorOptions itself stays without it; the option objects are shared by both lists.
        /// </summary>
        private static readonly List<CadColorOption> CadColorOptionsPicker = CadColorOptions
            .Prepend(new CadColorOption
            {
                Value = ByLayerColor,
                Display = Lang.T("(跟隨層)", "(ByLayer)"),
                ColorHex = "#2A0F3A",
            })
            .ToList();

        /// <summary>
        /// When set, W sends minimize, restore, activate and close to this window instead of the
        /// dialog itself.
        /// </summary>
        internal Window OwnerWindow;

        /// <summary>
        /// Each handler and its external event are passed in as a pair; the constructor replaces
        /// the handlers' callback delegates with this window's methods.
        /// </summary>
        private readonly UIApplication uiApp;
        private readonly SelectFloorsHandler selectFloorsHandler;
        private readonly ExternalEvent selectFloorsEvent;
        private readonly LoadLinksHandler loadLinksHandler;
        private readonly ExternalEvent loadLinksEvent;
        private readonly ExecuteDivideHandler executeDivideHandler;
        private readonly ExternalEvent executeDivideEvent;
        private readonly GridSelectionHandler selectGridsHandler;
        private readonly ExternalEvent selectGridsEvent;
        /// <summary>
        /// Built in SetupCadPick rather than passed in; pickCadEvent stays null if creation throws,
        /// and OnPickCadClick checks for that.
        /// </summary>
        private PickCadHandler pickCadHandler;
        private ExternalEvent pickCadEvent;
        /// <summary>
        /// cadPick is set by ApplyCadPick; cadLoops is cleared on each new pick, filled by
        /// RunCadIdentify, and set back to null when the file yields no loops.
        /// </summary>
        private CadPick cadPick;
        private CadLoopSet cadLoops;

        // ---- Grid selection ----
        private List<QUANOVIO.Shared.GridData> gridCollection = new List<QUANOVIO.Shared.GridData>();

        /// <summary>
        /// Every minimize, restore and close goes through this, so a hosting owner window hides and
        /// shows together with the picks made in Revit.
        /// </summary>
        private Window W => this.OwnerWindow ?? this;
        /// <summary>
        /// Picks the title and subtitle from whether ExecuteDivideHandler reports the floor-create
        /// API; any exception collapses the status border instead of leaving half-set labels.
        /// </summary>
        private void ApplyVersionLabels()
        {
            try
            {
                // Falls back to a fixed version string when uiApp, its Application or
                // VersionNumber is null.
                string ver = uiApp?.Application?.VersionNumber ?? "2027";
                if (QUANOVIO.DivideFloor.Events.ExecuteDivideHandler.HasFloorCreateApi())
                {
                    TitleText.Text = "RDAC — Divide Floors by Linked Revit Models";
                    SubtitleText.Text = QUANOVIO.Shared.Lang.T(
                        "Revit " + ver + " · 需選擇 ≥2 個已載入的連結模型",
                        "Revit " + ver + " · Requires ≥2 loaded link models");
                }
                else
                {
                    TitleText.Text = "RDAC — Divide Floors by Floor Plates";
                    SubtitleText.Text = QUANOVIO.Shared.Lang.T(
                        "Revit " + ver + " · 請選擇本端樓層",
                        "Revit " + ver + " · Select host floors for division");
                }
            }
            catch { try { StatusBorder.Visibility = Visibility.Collapsed; } catch { } }
        }
        /// <summary>
        /// Needs all four handler/event pairs to be non-null, since their callbacks are assigned
        /// without checks.
        /// </summary>
        public DivideFloorWindow(
            UIApplication uiApp,
            SelectFloorsHandler selectFloorsHandler,
            ExternalEvent selectFloorsEvent,
            QUANOVIO.Shared.LoadLinksHandler loadLinksHandler,
            ExternalEvent loadLinksEvent,
            ExecuteDivideHandler executeDivideHandler,
            ExternalEvent executeDivideEvent,
            QUANOVIO.Shared.GridSelectionHandler selectGridsHandler,
            ExternalEvent selectGridsEvent)
        {
            // Must run first: ApplyTheme writes into Resources and touches ThemeToggleButton, and
            // the later steps use named controls.
            InitializeComponent();

            // Apply the current theme.
            QUANOVIO.Shared.ThemeManager.Initialize();
            // The theme is applied before the status and labels are set, so the first SetStatus
            // already sits on themed brushes.
            ApplyTheme(QUANOVIO.Shared.ThemeManager.ForWindow(this));

            this.uiApp = uiApp;
            this.selectFloorsHandler = selectFloorsHandler;
            this.selectFloorsEvent = selectFloorsEvent;
            this.loadLinksHandler = loadLinksHandler;
            this.loadLinksEvent = loadLinksEvent;
            this.executeDivideHandler = executeDivideHandler;
            this.executeDivideEvent = executeDivideEvent;
            this.selectGridsHandler = selectGridsHandler;
            this.selectGridsEvent = selectGridsEvent;
            // The version labels come after uiApp is stored, because ApplyVersionLabels reads it.
            ApplyVersionLabels();

            // Wire up handlers
            this.selectFloorsHandler.OnFloorsSelected = OnFloorsSelected;
            // Callbacks are assigned before the startup load-links event is raised, so
            // OnLinksLoaded is in place to receive its result.
            this.selectGridsHandler.OnGridsSelected = OnGridsSelected;
            this.loadLinksHandler.OnLinksLoaded = OnLinksLoaded;
            this.executeDivideHandler.OnCompleted = OnDivideCompleted;
            this.executeDivideHandler.OnError = OnDivideError;
            this.executeDivideHandler.OnProgress = OnDivideProgress;

            // Wire up dropdown item sources
            FromColorComboBox.ItemsSource = CadColorOptions;
            // The boxed short must match the short Value of an option; an int 7 would not match
            // it.
            FromColorComboBox.SelectedValue = (short)7;  // default white

            ToColorComboBox.ItemsSource = CadColorOptionsPicker;
            // By default the filter passes every color, and RunCadIdentify treats ByLayer as no
            // filter.
            ToColorComboBox.SelectedValue = ByLayerColor;  // default ByLayer

            // Wire up the CAD-pick handler.
            SetupCadPick();

            // Initialize
            ExportFolderTextBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // Reflects whatever CSV data the passed-in handler already holds when the window
            // opens.
            ExportCsvButton.IsEnabled = this.executeDivideHandler.HasCsvData;
            // The status starts busy because links are loaded right away on the next step.
            SetStatus(Lang.T("正在載入連結模型...", "Loading linked models..."), StatusKind.Busy);

            // Load linked models on startup so the user has a selection list ready.
            QUANOVIO.Shared.SafeEvent.RaiseQueued(this.loadLinksEvent);
        }

        // ---- Theme ----
        private void OnToggleTheme(object sender, RoutedEventArgs e)
        {
            // ToggleWindow flips the stored preference, and ForWindow reads it back, so the
            // brushes follow the new state.
            QUANOVIO.Shared.ThemeManager.ToggleWindow(this);
            ApplyTheme(QUANOVIO.Shared.ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Both branches set the same thirteen keys, so a toggle never leaves a brush from the
        /// other theme behind.
        /// </summary>
        private void ApplyTheme(bool dark)
        {
            if (dark)
            {
                SetColor("WindowBg",        "#171821");
                SetColor("PanelBg",         "#20212c");
                SetColor("ListBg",          "#2a2b38");
                SetColor("ListBorder",      "#3a3b4e");
                SetColor("ItemBg",          "#2a2b38");
                SetColor("ItemHover",       "#323444");
                SetColor("ItemBorder",      "#38394c");
                SetColor("TextPrimary",     "#E8E9F0");
                SetColor("TextSecondary",   "#A0A1B5");
                SetColor("BtnSecondaryBg",       "#383a4e");
                SetColor("BtnSecondaryHoverBg",  "#444760");
                SetColor("BtnSecondaryFg",       "#E8E9F0");
                SetColor("BtnSecondaryBorder",   "#4a4c63");
            }
            else
            {
                SetColor("WindowBg",        "#f0f0f0");
                SetColor("PanelBg",         "#ffffff");
                SetColor("ListBg",          "#f8f9fa");
                SetColor("ListBorder",      "#dee2e6");
                SetColor("ItemBg",          "#ffffff");
                SetColor("ItemHover",       "#e9ecef");
                SetColor("ItemBorder",      "#dee2e6");
                SetColor("TextPrimary",     "#212529");
                SetColor("TextSecondary",   "#6c757d");
                SetColor("BtnSecondaryBg",       "#dee2e6");
                SetColor("BtnSecondaryHoverBg",  "#ced4da");
                SetColor("BtnSecondaryFg",       "#111111");
                SetColor("BtnSecondaryBorder",   "#adb5bd");
            }
            // Keeps the toggle button's look in step with the brushes just applied.
            QUANOVIO.Shared.ThemeManager.SetToggle(ThemeToggleButton, dark);
        }

        /// <summary>
        /// Replaces the brush in this window's Resources each time; ConvertFromString throws on a
        /// malformed hex string.
        /// </summary>
        private void SetColor(string key, string hex)
        {
            Resources[key] = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        // ---- Select Floors ----
        private void OnSelectFloorsClick(object sender, RoutedEventArgs e)
        {
            // IncludeLinked is read at click time, so ticking the checkbox after the pick has no
            // effect until the next selection.
            selectFloorsHandler.IncludeLinked = IncludeLinkedCheckBox.IsChecked == true;
            SetStatus(Lang.T("正在選擇樓層...", "Selecting floors..."), StatusKind.Busy);
            // Re-enabled in OnFloorsSelected once the handler reports back.
            SelectFloorsButton.IsEnabled = false;
            QUANOVIO.Shared.SafeEvent.RaiseQueued(selectFloorsEvent);
            // Minimized so the user can pick in the Revit view; OnFloorsSelected restores the
            // window.
            W.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Returns true without asking when there is no selection or only host floors; otherwise
        /// the user must answer Yes before any mode runs.
        /// </summary>
        private bool ConfirmDestructiveAction()
        {
            var floors = selectFloorsHandler.SelectedFloors;
            if (floors == null || !floors.Any(f => f.IsLinked))
                return true; // host floors, no confirmation needed

            // The dialog names only the first linked floor's file, for example a LinkPath ending
            // in "\Site\B.rvt" shows "B.rvt"; a null path or a failing GetFileName leaves "?".
            string linkName = "?";
            try { linkName = System.IO.Path.GetFileName(floors.First(f => f.IsLinked).LinkPath ?? "?"); }
            catch { }

            return QUANOVIO.Shared.Msg.Show(this,
                Lang.T("確定要拆解「" + linkName + "」內部的樓層嗎？",
                     "Divide floors inside \"" + linkName + "\"? This cannot be undone."),
                "Confirm",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Empties only the list box; UpdateButtons gates every mode on FloorListBox's count, so
        /// all three execute buttons go off.
        /// </summary>
        private void OnClearFloorsClick(object sender, RoutedEventArgs e)
        {
            FloorListBox.Items.Clear();
            FloorListBorder.Visibility = Visibility.Collapsed;
            ClearFloorsButton.IsEnabled = false;
            UpdateButtons();
            SetStatus(Lang.T("已清除 - 請選擇拆解方式：選取樓層或選取格線", "Cleared - Select method: select floors or select grids"), StatusKind.Neutral);
        }

        // ---- Load Linked Models ----
        private void OnLoadLinksClick(object sender, RoutedEventArgs e)
        {
            SetStatus(Lang.T("正在載入連結模型...", "Loading linked models..."), StatusKind.Busy);
            LoadLinksButton.IsEnabled = false;
            QUANOVIO.Shared.SafeEvent.RaiseQueued(loadLinksEvent);
        }

        /// <summary>
        /// A new link changes both the floor-mode button and the link summary panel.
        /// </summary>
        private void OnSelectedLinkChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtons();
            UpdateSelectionSummary();
        }

        // ---- Execute Divide (Floor Mode) ----
        private void OnDivideClick(object sender, RoutedEventArgs e)
        {
            // Returns quietly unless a LinkInstanceData is selected, which the enabled button
            // normally ensures.
            if (LinkComboBox.SelectedItem is not LinkInstanceData selectedLink) return;
            // The confirmation comes before any handler input is touched, so declining leaves the
            // previous run's settings unchanged.
            if (!ConfirmDestructiveAction()) return;

            // The list is copied so that a later floor reselection cannot change the list the
            // handler is working on. The other modes' sources are cleared, as the CAD button does.
            executeDivideHandler.TargetFloors = new List<QUANOVIO.DivideFloor.Models.FloorData>(selectFloorsHandler.SelectedFloors);
            // The linked model is the only source this mode fills; the handler's other sources are
            // nulled so it takes the link path.
            executeDivideHandler.TargetLink = selectedLink;
            executeDivideHandler.ProvidedSolids = null;
            executeDivideHandler.SourceGridCurves = null;
            executeDivideHandler.SourceCadLoops = null;
            // Drops CSV data from an earlier run before this one starts; OnDivideCompleted reads
            // HasCsvData again afterwards.
            executeDivideHandler.ResetCsvData();
            SetStatus(Lang.T("正在執行拆解...", "Executing divide..."), StatusKind.Busy);
            // Stays disabled until OnDivideCompleted or OnDivideError re-enables it.
            ExecuteLinkButton.IsEnabled = false;
            // Queued, so this returns at once and the division runs later, when Revit calls the
            // handler.
            QUANOVIO.Shared.SafeEvent.RaiseQueued(executeDivideEvent);
        }

        // ---- Close ----
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // Closes the owner window when one is set, so a hosting window does not stay open
            // empty.
            W.Close();
        }

        // ---- Execute Grid Divide ----
        private void OnSelectGridsClick(object sender, RoutedEventArgs e)
        {
            SetStatus(Lang.T("請用滑鼠在 Revit 視圖中點選格線...", "Select gridlines in the Revit view..."), StatusKind.Busy);
            // Re-enabled in OnGridsSelected after the pick in Revit ends.
            SelectGridsButton.IsEnabled = false;
            QUANOVIO.Shared.SafeEvent.RaiseQueued(selectGridsEvent);
            W.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Clears gridCollection as well as the list, because UpdateButtons and
        /// OnExecuteGridDivideClick count gridCollection, not the list box.
        /// </summary>
        private void OnClearGridsClick(object sender, RoutedEventArgs e)
        {
            gridCollection.Clear();
            GridListBox.Items.Clear();
            GridListBorder.Visibility = Visibility.Collapsed;
            ClearGridsButton.IsEnabled = false;
            UpdateButtons();
            SetStatus(Lang.T("已清除格線選取 - 請選擇拆解方式", "Cleared - Select method"), StatusKind.Neutral);
        }

        /// <summary>
        /// Invoked by the grid-selection handler; Dispatcher.Invoke runs the body on the UI thread
        /// and blocks the caller until it ends.
        /// </summary>
        private void OnGridsSelected(List<QUANOVIO.Shared.GridData> grids)
        {
            Dispatcher.Invoke(() =>
            {
                W.WindowState = WindowState.Normal;
                W.Activate();
                // A null result counts as an empty selection, so the count below is 0 rather than
                // a crash.
                gridCollection = grids ?? new List<QUANOVIO.Shared.GridData>();
                GridListBox.Items.Clear();
                foreach (var g in gridCollection)
                    GridListBox.Items.Add(g);

                int count = gridCollection.Count;
                if (count > 0)
                {
                    GridListBorder.Visibility = Visibility.Visible;
                    GridCountText.Text = count + Lang.T(" 個格線", " grids");
                    ClearGridsButton.IsEnabled = true;
                    SetStatus(Lang.T("已選取 ", "Selected ") + count + Lang.T(" 個格線", " grids"), StatusKind.Success);
                }
                else
                {
                    GridListBorder.Visibility = Visibility.Collapsed;
                    ClearGridsButton.IsEnabled = false;
                    SetStatus(Lang.T("未選取任何格線", "No grids selected"), StatusKind.Neutral);
                }
                SelectGridsButton.IsEnabled = true;
                UpdateButtons();
            });
        }

        /// <summary>
        /// Repeats the gating in UpdateButtons, so a stale enabled button cannot start a run
        /// without floors and grids.
        /// </summary>
        private void OnExecuteGridDivideClick(object sender, RoutedEventArgs e)
        {
            if (FloorListBox.Items.Count == 0 || gridCollection.Count == 0) return;

            if (!ConfirmDestructiveAction()) return;

            executeDivideHandler.TargetFloors = new List<QUANOVIO.DivideFloor.Models.FloorData>(selectFloorsHandler.SelectedFloors);
            executeDivideHandler.TargetLink = null;  // grid mode doesn't use linked models
            executeDivideHandler.ProvidedSolids = null;
            executeDivideHandler.SourceCadLoops = null;
            // Grids without a curve are dropped, so the handler receives only the curves that
            // exist, and this list can be shorter than the grid count shown.
            executeDivideHandler.SourceGridCurves = gridCollection.Select(g => g.Curve).Where(c => c != null).ToList();
            executeDivideHandler.ResetCsvData();
            SetStatus(Lang.T("正在執行格線拆解...", "Executing grid divide..."), StatusKind.Busy);
            ExecuteGridsButton.IsEnabled = false;
            QUANOVIO.Shared.SafeEvent.RaiseQueued(executeDivideEvent);
        }

        // ---- CAD Pick ----

        private void SetupCadPick()
        {
            // The CAD handler is built here with its four callbacks; if SafeEvent.Create throws,
            // pickCadEvent stays null and the pick button only reports the failure.
            try
            {
                this.pickCadHandler = new PickCadHandler
                {
                    OnPicked = OnCadPicked,
                    OnFailed = OnCadPickFailed,
                    OnRequestHide = OnCadHide,
                    OnRequestShow = OnCadShow,
                };
                this.pickCadEvent = QUANOVIO.Shared.SafeEvent.Create(pickCadHandler);
            }
            catch
            {
                this.pickCadEvent = null;
            }
        }

        private void OnPickCadClick(object sender, RoutedEventArgs e)
        {
            // Guards against SetupCadPick having failed.
            if (pickCadEvent == null)
            {
                SetStatus(Lang.T("CAD 選取失敗：外部事件未啟動", "CAD pick failed"), StatusKind.Error);
                return;
            }
            SetStatus(Lang.T("請選擇 DWG/DXF 底圖...", "Select DWG/DXF..."), StatusKind.Busy);
            QUANOVIO.Shared.SafeEvent.RaiseQueued(pickCadEvent);
        }

        /// <summary>
        /// Each CAD callback goes through Dispatcher.Invoke, since the handler calls it off the UI
        /// thread.
        /// </summary>
        private void OnCadPicked(CadPick pick)
        {
            Dispatcher.Invoke(() => ApplyCadPick(pick));
        }

        private void OnCadPickFailed(string message)
        {
            Dispatcher.Invoke(() => SetStatus(message, StatusKind.Warning));
        }

        /// <summary>
        /// OnRequestHide and OnRequestShow let the handler minimize the window during the file pick
        /// and bring it back afterwards.
        /// </summary>
        private void OnCadHide()
        {
            Dispatcher.Invoke(() => W.WindowState = WindowState.Minimized);
        }

        private void OnCadShow()
        {
            Dispatcher.Invoke(() =>
            {
                W.WindowState = WindowState.Normal;
                W.Activate();
            });
        }

        /// <summary>
        /// A new file discards any loops read from the previous one, so identify must run again
        /// before a CAD division.
        /// </summary>
        private void ApplyCadPick(CadPick pick)
        {
            cadPick      = pick;
            cadLoops = null;
            CadLoopInfoBorder.Visibility = Visibility.Collapsed;
            CadHintText.Text = "";
            CadFileNameText.Text = Lang.T("已選取: ", "Selected: ") + pick.FileName;
            UpdateButtons();
            SetStatus(Lang.T("已選底圖，請選預設色與過濾顏色，然後按 CAD 識別層", "Selected — set default + filter colors"),
                      StatusKind.Success);
        }

        /// <summary>
        /// Returns true only when the picked file yields at least one loop; on true, cadLoops holds
        /// them for OnCadIdentifyClick.
        /// </summary>
        private bool RunCadIdentify()
        {
            if (cadPick == null) return false;
            // With nothing selected, the default color falls back to 7 and the filter to ByLayer.
            short defaultColor = (short)(FromColorComboBox.SelectedValue ?? (short)7);
            short colorFilter  = (short)(ToColorComboBox.SelectedValue   ?? (short)-999);
            // A filter equal to the default is treated as no filter: default 1 with filter 1
            // becomes filter -999.
            if (colorFilter == defaultColor) colorFilter = ByLayerColor;
            try
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                cadLoops = ParamLoopService.Read(cadPick, defaultColor, colorFilter);
            }
            finally
            {
                // Restored in finally, so the wait cursor clears even when Read throws.
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
            // Zero loops counts as a failure: cadLoops is nulled and false stops the division.
            if (cadLoops.LoopCount == 0)
            {
                CadLoopInfoBorder.Visibility = Visibility.Collapsed;
                cadLoops = null;
                UpdateButtons();
                SetStatus(Lang.T("未讀到任何多段線", "No polylines found in this DWG"),
                          StatusKind.Warning);
                return false;
            }
            CadLoopInfoBorder.Visibility = Visibility.Visible;
            // Marks.Count is the number of distinct labels; the summary shows it only when it is
            // above zero.
            var preview = cadLoops.Marks.Count;  // color-aware distinct labels actually used
            CadLoopSummaryText.Text = Lang.T(
                "已識別 " + cadLoops.LoopCount + " 條多段線" +
                    (preview > 0 ? " · " + preview + " 組標籤" : ""),
                cadLoops.LoopCount + " loop(s)" +
                    (preview > 0 ? " · " + preview + " labels" : ""));
            UpdateButtons();
            // The two languages differ: only the Chinese text adds the skipped-island count, so 12
            // loops with 3 labels reads "CAD identify complete - 12 shape(s) · 3 labels" in
            // English.
            var kept = cadLoops.LoopCount;
            string totalSuffix = preview > 0
                ? (" · " + preview + " 組標籤")
                : "";
            string braid = cadLoops.IslandsSkipped > 0
                ? " · 已過濾 " + cadLoops.IslandsSkipped + " 個邊界編織物（小邊界，通常是標註文字）"
                : "";
            string color = preview > 0
                ? " · " + preview + " labels"
                : "";
            SetStatus(Lang.T(
                "CAD 識別完成：" + kept + " 個區域" + totalSuffix + braid,
                "CAD identify complete - " + kept + " shape(s)" + color),
                StatusKind.Success);
            return true;
        }

        /// <summary>
        /// Identify runs before the confirmation, so the loop summary appears even if the user then
        /// declines the division.
        /// </summary>
        private void OnCadIdentifyClick(object sender, RoutedEventArgs e)
        {
            if (FloorListBox.Items.Count == 0 || cadPick == null) return;
            if (!RunCadIdentify()) return;
            if (!ConfirmDestructiveAction()) return;
            executeDivideHandler.TargetFloors = new List<QUANOVIO.DivideFloor.Models.FloorData>(selectFloorsHandler.SelectedFloors);
            executeDivideHandler.TargetLink = null;
            executeDivideHandler.ProvidedSolids = null;
            executeDivideHandler.SourceGridCurves = null;
            // Not null here, because RunCadIdentify returned true only after at least one loop was
            // read.
            executeDivideHandler.SourceCadLoops = cadLoops;
            executeDivideHandler.ResetCsvData();
            SetStatus(Lang.T("正在執行 CAD 拆解...", "Executing CAD divide..."), StatusKind.Busy);
            ExecuteCadButton.IsEnabled = false;
            QUANOVIO.Shared.SafeEvent.RaiseQueued(executeDivideEvent);
        }

        // ---- CSV Export ----
        private void OnExportCsvClick(object sender, RoutedEventArgs e)
        {
            // Checked first, so an empty handler gets a warning rather than an export attempt.
            if (!executeDivideHandler.HasCsvData)
            {
                SetStatus(Lang.T("無可匯出的切分數據【請先執行分層切分產生數據後，再啟動匯出程序】", "No CSV data available.\r\nPlease \"Divide By Floor Plates Successfully\" from first, then to export CSV."), StatusKind.Warning);
                return;
            }

            // A null text box gives an empty folder string, and ExportCsvTo receives it as is.
            string folder = ExportFolderTextBox.Text?.Trim() ?? "";

            try
            {
                // An empty or null path means nothing was written; exceptions from the export show
                // as an error status instead of escaping the click.
                string path = executeDivideHandler.ExportCsvTo(folder);
                if (!string.IsNullOrEmpty(path))
                {
                    SetStatus(Lang.T("已匯出: ", "Exported: ") + path, StatusKind.Success);
                    QUANOVIO.Shared.Msg.Notify(Lang.T("匯出成功：", "Exported to:\r\n") + path, Lang.T("匯出完成", "Exported"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    SetStatus(Lang.T("匯出失敗：無數據", "Export failed: no data"), StatusKind.Warning);
                }
            }
            catch (Exception ex)
            {
                SetStatus(Lang.T("匯出錯誤：", "Export error: ") + ex.Message, StatusKind.Error);
            }
        }

        private void OnBrowseExportFolderClick(object sender, RoutedEventArgs e)
        {
            string current = ExportFolderTextBox.Text?.Trim() ?? "";
            // A cancelled or empty pick leaves the current folder text as it was.
            string picked = ExplorerFolderPicker.Pick(Lang.T("選擇匯出資料夾", "Export Folder"), current);
            if (!string.IsNullOrEmpty(picked))
                ExportFolderTextBox.Text = picked;
        }

        // ---- Handler callbacks ----
        private void OnFloorsSelected(List<QUANOVIO.DivideFloor.Models.FloorData> floors)
        {
            // Called by the floor-selection handler; the body runs on the UI thread while the
            // handler waits.
            Dispatcher.Invoke(() =>
            {
                // Restore the window after floor selection.
                W.WindowState = WindowState.Normal;
                W.Activate();

                // The list is rebuilt from scratch, so a new pick replaces the old floors rather
                // than adding to them.
                FloorListBox.Items.Clear();
                foreach (var f in floors) FloorListBox.Items.Add(f);

                int count = floors.Count;
                if (count > 0)
                {
                    FloorListBorder.Visibility = Visibility.Visible;
                    FloorCountText.Text = count.ToString() + Lang.T(" 層", " floors");
                    ClearFloorsButton.IsEnabled = true;
                    SetStatus(Lang.T("已選取 ", "Selected ") + count + Lang.T(" 層", " floors"), StatusKind.Success);
                }
                else
                {
                    FloorListBorder.Visibility = Visibility.Collapsed;
                    ClearFloorsButton.IsEnabled = false;
                    SetStatus("No floors were selected.", StatusKind.Neutral);
                }
                SelectFloorsButton.IsEnabled = true;
                UpdateButtons();
                // The summary depends on both the floor count and the selected link, so it is
                // refreshed along with the buttons.
                UpdateSelectionSummary();
            });
        }

        /// <summary>
        /// Runs both for the load at startup and for the reload button.
        /// </summary>
        private void OnLinksLoaded(List<LinkInstanceData> links)
        {
            Dispatcher.Invoke(() =>
            {
                LinkComboBox.Items.Clear();
                foreach (var link in links)
                    LinkComboBox.Items.Add(link);

                if (links.Count > 0)
                {
                    // The first link is preselected, so floor mode can be enabled as soon as
                    // floors exist.
                    LinkComboBox.SelectedIndex = 0;
                    LinkCountText.Text = Lang.T("已探測到 ", "Detected ") + links.Count + Lang.T(" 個連結模型", " link models");
                    SetStatus(Lang.T("已探測到 ", "Detected ") + links.Count + Lang.T(" 個連結模型", " link models"), StatusKind.Success);
                }
                else
                {
                    LinkCountText.Text = Lang.T("未找到連結模型", "No link models found");
                    SetStatus(Lang.T("未找到連結模型。", "No linked models found in project."), StatusKind.Warning);
                }
                LoadLinksButton.IsEnabled = true;
                UpdateButtons();
                UpdateSelectionSummary();
            });
        }

        /// <summary>
        /// BeginInvoke queues the update and returns, so the handler is not held up while the
        /// completion message box is open.
        /// </summary>
        private void OnDivideCompleted(string message)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                SetStatus(message, StatusKind.Success);
                ExecuteLinkButton.IsEnabled = true;
                // Enables export only if this run left CSV data.
                ExportCsvButton.IsEnabled = executeDivideHandler.HasCsvData;
                UpdateButtons();
                Msg.Notify(message, Lang.T("完成", "Completed"), MessageBoxButton.OK, MessageBoxImage.Information);
            }));
        }

        /// <summary>
        /// Unlike completion, this leaves the export button's state unchanged.
        /// </summary>
        private void OnDivideError(string message)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                SetStatus(message, StatusKind.Error);
                ExecuteLinkButton.IsEnabled = true;
                UpdateButtons();
                Msg.Notify(message, Lang.T("發生錯誤", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }));
        }

        /// <summary>
        /// Progress messages are queued asynchronously, so they show in the order the handler posts
        /// them.
        /// </summary>
        private void OnDivideProgress(string message)
        {
            Dispatcher.BeginInvoke(new Action(delegate { SetStatus(message, StatusKind.Busy); }));
        }

        /// <summary>
        /// Each mode needs floors plus its own source: a selected link, at least one grid, or a
        /// picked CAD file; the callbacks rely on this to override the earlier re-enabling of
        /// ExecuteLinkButton.
        /// </summary>
        private void UpdateButtons()
        {
            bool hasFloors = FloorListBox.Items.Count > 0;
            bool canDivideFolloor = hasFloors & (LinkComboBox.SelectedItem != null);
            ExecuteLinkButton.IsEnabled = canDivideFolloor;

            bool canDivideGrids = hasFloors && gridCollection.Count > 0;
            // The grid and CAD buttons are null-checked before use, unlike ExecuteLinkButton.
            if (ExecuteGridsButton != null)
                ExecuteGridsButton.IsEnabled = canDivideGrids;

            bool canDivideCad = hasFloors && cadPick != null;
            if (ExecuteCadButton != null)
                ExecuteCadButton.IsEnabled = canDivideCad;
        }

        /// <summary>
        /// Shows the floor count and link name only when both a floor and a link are chosen;
        /// otherwise the panel hides.
        /// </summary>
        private void UpdateSelectionSummary()
        {
            int floorCount = FloorListBox.Items.Count;
            LinkInstanceData selectedLink = LinkComboBox.SelectedItem as LinkInstanceData;

            if (floorCount > 0 && selectedLink != null)
            {
                LinkInfoBorder.Visibility = Visibility.Visible;
                LinkInfoCountText.Text = string.Concat(floorCount, Lang.T(" 層", " floors"));
                LinkNameText.Text = selectedLink.Name;
            }
            else
            {
                LinkInfoBorder.Visibility = Visibility.Collapsed;
            }
        }

        private enum StatusKind { Neutral, Busy, Success, Warning, Error }

        /// <summary>
        /// Sets the message, then picks a dot color and a text color by level; Busy and Neutral
        /// share the same gray text, while the dot tells them apart.
        /// </summary>
        private void SetStatus(string message, StatusKind level)
        {
            StatusText.Text = message;
            System.Windows.Media.SolidColorBrush dot;
            if (level == StatusKind.Busy)
                dot = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xC1, 0x07));
            else if (level == StatusKind.Success)
                dot = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6B, 0xCB, 0x77));
            else if (level == StatusKind.Warning)
                dot = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xA5, 0x00));
            else if (level == StatusKind.Error)
                dot = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x6B));
            else
                dot = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x44, 0x44, 0x44));
            StatusIndicator.Fill = dot;

            System.Windows.Media.SolidColorBrush textFg;
            if (level == StatusKind.Success)
                textFg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6B, 0xCB, 0x77));
            else if (level == StatusKind.Error)
                textFg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x6B));
            else if (level == StatusKind.Warning)
                textFg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xA5, 0x00));
            else
                textFg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88));
            StatusText.Foreground = textFg;
        }
    }
}

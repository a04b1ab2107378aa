/*
 * Runs a Revit dialog that splits selected floors, ceilings and walls along either the boundaries
 * of a chosen linked model or a set of picked grid lines, and exports the CSV data those runs
 * produce. Every model operation goes through a handler paired with an ExternalEvent. The window
 * fills the handler's input properties, raises the event, and gets results back through callback
 * delegates wired in the constructor, each re-queued onto the window's dispatcher. A run is a
 * chain of stages (floors, then ceilings, then walls), each started from the previous stage's
 * callback and ending in Finished. Ceilings are either divided directly or first converted to
 * floors and then divided by the floor handler. Shared fields (selection, grid list, chosen link
 * and run flags) are what EnableDivide reads to decide whether the run button is available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Divide.Events;
using QUANOVIO.Divide.Models;
using QUANOVIO.DivideCeiling.Events;
using QUANOVIO.DivideCeiling.Models;
using QUANOVIO.DivideFloor.Events;
using QUANOVIO.DivideFloor.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.Divide.UI
{
    public partial class DivideWindow : Window
    {
        /// <summary>
        /// True when Ceiling has a public static method whose name comes from a resource string and
        /// which takes exactly four parameters. Reflection checks this once per process, and the
        /// result picks between dividing ceilings directly and the convert-to-floors path in
        /// StageCeilings.
        /// </summary>
        private static readonly bool SupportsCeilings =
            typeof(Ceiling).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Any(m => m.Name == global::Resources.Strings.BPz() && m.GetParameters().Length == 4);

        /// <summary>
        /// Optional outer window. When it is set, W makes minimize, restore, activate and close act
        /// on it instead of on this window.
        /// </summary>
        internal Window HostWindow;
        private Window W => HostWindow ?? this;

        /// <summary>
        /// Each handler is paired with the ExternalEvent that runs it. The window sets the
        /// handler's input properties before raising the event and hears back only through the
        /// callbacks assigned in the constructor.
        /// </summary>
        private readonly SelectElementsHandler _selectHandler;
        private readonly ExternalEvent _selectEvent;
        private readonly GridSelectionHandler _gridHandler;
        private readonly ExternalEvent _gridEvent;
        private readonly LoadLinksHandler _loadLinksHandler;
        private readonly ExternalEvent _loadLinksEvent;
        private readonly ExecuteDivideHandler _floorHandler;
        private readonly ExternalEvent _floorEvent;
        private readonly ExecuteDivideCeilingHandler _ceilingHandler;
        private readonly ExternalEvent _ceilingEvent;
        private readonly ConvertCeilingsHandler _convertHandler;
        private readonly ExternalEvent _convertEvent;
        private readonly QUANOVIO.DivideWall.ExecuteDivideHandler _wallHandler;
        private readonly ExternalEvent _wallEvent;
        /// <summary>
        /// Tells OnCompleted which floor pass just finished. Idle marks the pass over selected
        /// floors and Running marks the pass over floors made from ceilings; both passes share one
        /// handler and one completion callback.
        /// </summary>
        private enum FloorRunState
        {
            Idle,
            Running,
        }
        /// <summary>
        /// Selects the dot and text colours that ShowStatus applies.
        /// </summary>
        private enum StatusTone
        {
            Neutral,
            Working,
            Success,
            Warning,
            Error,
        }

        /// <summary>
        /// Latest pick from the model. It is replaced as a whole on each pick or clear, never
        /// edited in place here.
        /// </summary>
        private DivideSelection _selection = new DivideSelection();
        private List<GridData> _grids = new List<GridData>();
        private LinkInstanceData _selectedLink;
        private List<FloorData> _convertedFloors = new List<FloorData>();
        /// <summary>
        /// Holds the grid curves in grid mode and null in link mode; ApplySource and the ceiling
        /// and wall stages pass it to the handlers as is.
        /// </summary>
        private List<Curve> _gridCurves;
        /// <summary>
        /// Collects one line per finished stage for the summary dialog in Finished, and is
        /// recreated at the start of each run.
        /// </summary>
        private StringBuilder _results = new StringBuilder();
        private bool _hasCeilings;
        private bool _hasWalls;
        private FloorRunState _floorRun = FloorRunState.Idle;
        /// <summary>
        /// The selection as it stood when Divide was clicked. The ceiling and wall stages read from
        /// it, so a new pick made during a run replaces _selection without changing their inputs.
        /// </summary>
        private DivideSelection _runSelection = new DivideSelection();
        /// <summary>
        /// Source mode captured at the click, so later radio changes do not switch a running chain
        /// between grids and link.
        /// </summary>
        private bool _runGridMode;
        /// <summary>
        /// Set from the Divide click until Finished; while it is set, EnableDivide keeps the run
        /// button disabled.
        /// </summary>
        private bool _running;


        public DivideWindow(
            SelectElementsHandler selectHandler, ExternalEvent selectEvent,
            GridSelectionHandler gridHandler, ExternalEvent gridEvent,
            LoadLinksHandler loadLinksHandler, ExternalEvent loadLinksEvent,
            ExecuteDivideHandler floorHandler, ExternalEvent floorEvent,
            ExecuteDivideCeilingHandler ceilingHandler, ExternalEvent ceilingEvent,
            ConvertCeilingsHandler convertHandler, ExternalEvent convertEvent,
            QUANOVIO.DivideWall.ExecuteDivideHandler wallHandler, ExternalEvent wallEvent)
        {
            // The XAML must load first, because ApplyTheme writes into this window's resources and
            // syncs ThemeToggle.
            InitializeComponent();
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));

            _selectHandler = selectHandler;
            _selectEvent = selectEvent;

            _gridHandler = gridHandler;
            _gridEvent = gridEvent;

            _loadLinksHandler = loadLinksHandler;
            _loadLinksEvent = loadLinksEvent;

            _floorHandler = floorHandler;
            _floorEvent = floorEvent;

            _ceilingHandler = ceilingHandler;
            _ceilingEvent = ceilingEvent;

            _convertHandler = convertHandler;
            _convertEvent = convertEvent;

            _wallHandler = wallHandler;
            _wallEvent = wallEvent;

            // Error callbacks for floors and ceilings feed the same continuation as success. A
            // failing stage therefore records its message as that stage's result, and the chain
            // moves on instead of stopping.
            _selectHandler.OnSelected = OnSelected;
            _gridHandler.OnGridsSelected = OnGridsSelected;
            _loadLinksHandler.OnLinksLoaded = OnLinksLoaded;
            _floorHandler.OnCompleted = OnFloorCompleted;
            _floorHandler.OnError = OnFloorError;
            _floorHandler.OnProgress = OnProgress;
            _ceilingHandler.OnCompleted = OnCeilingDone;
            _ceilingHandler.OnError = OnCeilingError;
            _ceilingHandler.OnProgress = OnProgress;
            _convertHandler.OnConverted = OnFloorsConverted;
            _convertHandler.OnError = OnConvertError;
            _convertHandler.OnProgress = OnProgress;
            _wallHandler.CompletedCallback = OnWallFinished;
            _wallHandler.MessageCallback = OnWallMessage;

            // CSV export lands on Desktop by default; any already-computed CSVs are exportable at once.
            OutputFolderBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // Reflects CSV data the handlers may already hold, so results from an earlier window
            // can be exported without a new run.
            ExportButton.IsEnabled = AnyCsvData;

            // Queues a link load at open so the combo box fills without a click; the list arrives
            // in OnLinksLoaded.
            SafeEvent.RaiseQueued(_loadLinksEvent);
        }

        /// <summary>
        /// Flips the stored theme for this window, then rewrites the brushes to match the new
        /// state.
        /// </summary>
        private void RootTheme_Toggle(object sender, RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Writes one brush per resource key, each key getting one of two hex colour strings
        /// depending on lightMode. Keys and colours are both read from resource strings.
        /// </summary>
        private void ApplyTheme(bool lightMode)
        {
            if (lightMode)
            {
                SetResBrush(global::Resources.Strings.bbU(), global::Resources.Strings.Dz());
                SetResBrush(global::Resources.Strings.apl(), global::Resources.Strings.da());
                SetResBrush(global::Resources.Strings.awd(), global::Resources.Strings.dc());
                SetResBrush(global::Resources.Strings.BSY(), global::Resources.Strings.dd());
                SetResBrush(global::Resources.Strings.en(), global::Resources.Strings.acy());
                SetResBrush(global::Resources.Strings.Yl(), global::Resources.Strings.acz());
                SetResBrush(global::Resources.Strings.acX(), global::Resources.Strings.da());
                SetResBrush(global::Resources.Strings.bbV(), global::Resources.Strings.db());
                SetResBrush(global::Resources.Strings.dG(), global::Resources.Strings.YJ());
                SetResBrush(global::Resources.Strings.bbv(), global::Resources.Strings.bbW());
                SetResBrush(global::Resources.Strings.BSy(), global::Resources.Strings.ek());
            }
            else
            {
                SetResBrush(global::Resources.Strings.bbU(), global::Resources.Strings.Bj());
                SetResBrush(global::Resources.Strings.apl(), global::Resources.Strings.BH());
                SetResBrush(global::Resources.Strings.awd(), global::Resources.Strings.uC());
                SetResBrush(global::Resources.Strings.BSY(), global::Resources.Strings.Bp());
                SetResBrush(global::Resources.Strings.en(), global::Resources.Strings.aDc());
                SetResBrush(global::Resources.Strings.Yl(), global::Resources.Strings.aDD());
                SetResBrush(global::Resources.Strings.acX(), global::Resources.Strings.BH());
                SetResBrush(global::Resources.Strings.bbV(), global::Resources.Strings.dP());
                SetResBrush(global::Resources.Strings.dG(), global::Resources.Strings.BH());
                SetResBrush(global::Resources.Strings.bbv(), global::Resources.Strings.Bp());
                SetResBrush(global::Resources.Strings.BSy(), global::Resources.Strings.uc());
            }

            if (ThemeToggle != null) ThemeManager.SetToggle(ThemeToggle, lightMode);
        }
        /// <summary>
        /// ColorConverter parses the hex text into a Color and throws on text it cannot parse. The
        /// new brush replaces whatever was stored under the key in this window's Resources.
        /// </summary>
        private void SetResBrush(string key, string hex)
        {
            Resources[key] = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// The select button stays disabled until OnSelected re-enables it, so the pick event
        /// cannot be queued twice. The window is minimized so the user can pick in the Revit view.
        /// </summary>
        private void BtnHandleSelect_Click(object sender, RoutedEventArgs e)
        {
            ShowStatus(Lang.T(global::Resources.Strings.bfJ(), global::Resources.Strings.bfj()), StatusTone.Working);
            SelectButton.IsEnabled = false;
            SafeEvent.RaiseQueued(_selectEvent);
            W.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Dropping the selection makes Total zero, so EnableDivide turns the run button off as
        /// well.
        /// </summary>
        private void BtnClearSelection_Click(object sender, RoutedEventArgs e)
        {
            _selection = new DivideSelection();
            Refresh();
            ResetButton.IsEnabled = false;
            EnableDivide();
            ShowStatus(Lang.T(global::Resources.Strings.bfK(), global::Resources.Strings.bfk()));
        }

        /// <summary>
        /// Handler callback, posted to the dispatcher before it touches any control. A null
        /// selection becomes an empty one. With 2 floors, 0 ceilings and 1 wall, Total is positive,
        /// so the reset button is enabled and the status lists 2, 0 and 1 in the Success tone.
        /// </summary>
        private void OnSelected(DivideSelection s) => Dispatcher.BeginInvoke(new Action(() =>
        {
            W.WindowState = WindowState.Normal;
            W.Activate();
            SelectButton.IsEnabled = true;
            _selection = s ?? new DivideSelection();
            Refresh();
            ResetButton.IsEnabled = _selection.Total > 0;
            EnableDivide();
            ShowStatus(_selection.Total <= 0
                ? Lang.T(global::Resources.Strings.acB(), global::Resources.Strings.cGM())
                : Lang.T(
                    global::Resources.Strings.bfM() + _selection.FloorCount + global::Resources.Strings.cGm() + _selection.CeilingCount + global::Resources.Strings.cGN() + _selection.WallCount + global::Resources.Strings.Chq(),
                    global::Resources.Strings.bfn() + _selection.FloorCount + global::Resources.Strings.bfO() + _selection.CeilingCount + global::Resources.Strings.bfo() + _selection.WallCount + global::Resources.Strings.Eg()),
                _selection.Total > 0 ? StatusTone.Success : StatusTone.Neutral);
        }));

        /// <summary>
        /// Rebuilds the summary line from the current selection counts, with separate text for an
        /// empty selection.
        /// </summary>
        private void Refresh()
        {
            SummaryText.Text = _selection.Total <= 0
                ? Lang.T(global::Resources.Strings.bfL(), global::Resources.Strings.bfl())
                : Lang.T(
                    global::Resources.Strings.bfM() + _selection.FloorCount + global::Resources.Strings.bfm() + _selection.CeilingCount + global::Resources.Strings.bfN() + _selection.WallCount + global::Resources.Strings.Tb(),
                    global::Resources.Strings.bfn() + _selection.FloorCount + global::Resources.Strings.bfO() + _selection.CeilingCount + global::Resources.Strings.bfo() + _selection.WallCount);
        }

        /// <summary>
        /// Radio Checked events can fire while the XAML is still loading, before both panels exist;
        /// the guard skips that call.
        /// </summary>
        private void BtnSourceMode_Changed(object sender, RoutedEventArgs e)
        {
            if (LinkPanel == null || GridPanel == null)
            {
                return;
            }
            bool gridMode = GridModeRadio.IsChecked == true;
            LinkPanel.Visibility = gridMode ? Visibility.Collapsed : Visibility.Visible;
            GridPanel.Visibility = gridMode ? Visibility.Visible : Visibility.Collapsed;
            EnableDivide();
        }

        /// <summary>
        /// Same load as at open. The status shows working until OnLinksLoaded replaces it.
        /// </summary>
        private void BtnReloadLinks_Click(object sender, RoutedEventArgs e)
        {
            ShowStatus(Lang.T(global::Resources.Strings.bbT(), global::Resources.Strings.bbt()), StatusTone.Working);
            SafeEvent.RaiseQueued(_loadLinksEvent);
        }

        /// <summary>
        /// Replaces all combo items with the new list. Setting SelectedIndex to 0 raises
        /// SelectionChanged, so CmbLinkSelect_Change records the first link as _selectedLink.
        /// </summary>
        private void OnLinksLoaded(List<LinkInstanceData> links) => Dispatcher.BeginInvoke(new Action(() =>
        {
            LinkComboBox.Items.Clear();
            foreach (var l in links)
            {
                LinkComboBox.Items.Add(l);
            }
            if (links.Count > 0)
            {
                LinkComboBox.SelectedIndex = 0;
                LinkCountText.Text = Lang.T(global::Resources.Strings.aOa() + links.Count + global::Resources.Strings.aGl(), global::Resources.Strings.cW() + links.Count + global::Resources.Strings.cGn());
                ShowStatus(Lang.T(global::Resources.Strings.aOa() + links.Count + global::Resources.Strings.cfP(), global::Resources.Strings.bAr() + links.Count + global::Resources.Strings.cGn()), StatusTone.Success);
            }
            else
            {
                LinkCountText.Text = Lang.T(global::Resources.Strings.cfQ(), global::Resources.Strings.cfq());
                ShowStatus(Lang.T(global::Resources.Strings.anS(), global::Resources.Strings.cfR()), StatusTone.Warning);
            }
            EnableDivide();
        }));

        /// <summary>
        /// Any item that is not LinkInstanceData, or no item at all, yields null, which keeps the
        /// run button off in link mode.
        /// </summary>
        private void CmbLinkSelect_Change(object sender, SelectionChangedEventArgs e)
        {
            _selectedLink = LinkComboBox.SelectedItem as LinkInstanceData;
            EnableDivide();
        }

        /// <summary>
        /// Same pattern as element picking: disable, queue the grid pick, minimize until
        /// OnGridsSelected restores the window.
        /// </summary>
        private void BtnGridSelect_Click(object sender, RoutedEventArgs e)
        {
            ShowStatus(Lang.T(global::Resources.Strings.bCC(), global::Resources.Strings.bCc()), StatusTone.Working);
            SelectGridsButton.IsEnabled = false;
            SafeEvent.RaiseQueued(_gridEvent);
            W.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Clears both the backing list and the visible list, so grid mode can no longer run until
        /// grids are picked again.
        /// </summary>
        private void BtnClearGrids_Click(object sender, RoutedEventArgs e)
        {
            _grids.Clear();
            GridListBox.Items.Clear();
            GridListBox.Visibility = Visibility.Collapsed;
            ClearGridsButton.IsEnabled = false;
            EnableDivide();
            ShowStatus(Lang.T(global::Resources.Strings.bCD(), global::Resources.Strings.bCd()));
        }

        /// <summary>
        /// A null list becomes empty. The list box and clear button appear only when at least one
        /// grid came back.
        /// </summary>
        private void OnGridsSelected(List<GridData> grids) => Dispatcher.BeginInvoke(new Action(() =>
        {
            W.WindowState = WindowState.Normal;
            W.Activate();
            SelectGridsButton.IsEnabled = true;
            _grids = grids ?? new List<GridData>();
            GridListBox.Items.Clear();
            foreach (var g in _grids)
            {
                GridListBox.Items.Add(g);
            }
            GridListBox.Visibility = _grids.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ClearGridsButton.IsEnabled = _grids.Count > 0;
            EnableDivide();
            ShowStatus(_grids.Count <= 0
                ? Lang.T(global::Resources.Strings.cfN(), global::Resources.Strings.cfn())
                : Lang.T(
                    global::Resources.Strings.aWB() + _grids.Count + global::Resources.Strings.cfM(),
                    _grids.Count + global::Resources.Strings.cGO()),
                _grids.Count > 0 ? StatusTone.Success : StatusTone.Neutral);
        }));

        /// <summary>
        /// Checks run in order (selection, then the source for the current mode), and each failure
        /// shows a warning and returns before any state changes.
        /// </summary>
        private void BtnDivide_Click(object sender, RoutedEventArgs e)
        {
            if (_selection.Total == 0)
            {
                ShowStatus(Lang.T(global::Resources.Strings.bfP(), global::Resources.Strings.bfp()), StatusTone.Warning);
                return;
            }

            if (GridModeRadio.IsChecked == true)
            {
                if (_grids.Count == 0)
                {
                    ShowStatus(Lang.T(global::Resources.Strings.bfQ(), global::Resources.Strings.bfq()), StatusTone.Warning);
                    return;
                }
                // Grids without a curve are dropped; three picked grids where one has no curve
                // give two curves.
                _gridCurves = _grids.Select(g => g.Curve).Where(c => c != null).ToList();
            }
            else
            {
                if (_selectedLink == null)
                {
                    ShowStatus(Lang.T(global::Resources.Strings.bDu(), global::Resources.Strings.bDV()), StatusTone.Warning);
                    return;
                }
                _gridCurves = null;
            }

            // Snapshot for the chain: stage flags, selection and mode are fixed here and read by
            // the later stages.
            _results = new StringBuilder();
            _hasCeilings = _selection.CeilingCount > 0;
            _hasWalls = _selection.WallCount > 0;
            _runSelection = _selection;
            _runGridMode = GridMode;

            // Re-runs produce fresh CSVs.
            _floorHandler.ResetCsvData();
            // Clears data from earlier runs in every handler, so the export after this run holds
            // only this run's output.
            _ceilingHandler.ResetCsvData();
            _wallHandler.ResetCsvData();
            _running = true;
            RunButton.IsEnabled = false;
            ShowStatus(Lang.T(global::Resources.Strings.bCB(), global::Resources.Strings.bCb()), StatusTone.Working);
            StageFloors();
        }

        /// <summary>
        /// True when at least one of the three handlers holds CSV data.
        /// </summary>
        private bool AnyCsvData => _floorHandler.HasCsvData || _ceilingHandler.HasCsvData || _wallHandler.HasCsvData;

        /// <summary>
        /// Each handler that holds data writes its own file into the chosen folder. A null or empty
        /// returned path is not counted. With two files written, the status shows 2 and the first
        /// path, and a dialog lists every path.
        /// </summary>
        private void BtnCsvExport_Click(object sender, RoutedEventArgs e)
        {
            if (!AnyCsvData)
            {
                ShowStatus(Lang.T(global::Resources.Strings.bCq(), global::Resources.Strings.bCR()), StatusTone.Warning);
                return;
            }

            // Null box text falls back to a resource string. Any exception from an export aborts
            // the remaining exports and shows its message in the Error tone.
            string dir = OutputFolderBox.Text?.Trim() ?? global::Resources.Strings.p();
            try
            {
                var paths = new List<string>();
                if (_floorHandler.HasCsvData)
                {
                    string p = _floorHandler.ExportCsvTo(dir);
                    if (!string.IsNullOrEmpty(p)) paths.Add(p);
                }
                if (_ceilingHandler.HasCsvData)
                {
                    string p = _ceilingHandler.ExportCsvTo(dir);
                    if (!string.IsNullOrEmpty(p)) paths.Add(p);
                }
                if (_wallHandler.HasCsvData)
                {
                    string p = _wallHandler.ExportCsvTo(dir);
                    if (!string.IsNullOrEmpty(p)) paths.Add(p);
                }

                if (paths.Count > 0)
                {
                    int n = paths.Count;
                    ShowStatus(Lang.T(global::Resources.Strings.BHn() + n + global::Resources.Strings.bfR() + paths[0], global::Resources.Strings.bfr() + n + global::Resources.Strings.bfS() + paths[0]), StatusTone.Success);
                    Msg.Notify(Lang.T(global::Resources.Strings.bCr(), global::Resources.Strings.bCS()) + string.Join(global::Resources.Strings.aC(), paths), Lang.T(global::Resources.Strings.bCs(), global::Resources.Strings.bCT()), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    ShowStatus(Lang.T(global::Resources.Strings.bCt(), global::Resources.Strings.bCU()), StatusTone.Warning);
                }
            }
            catch (Exception ex)
            {
                ShowStatus(Lang.T(global::Resources.Strings.acv(), global::Resources.Strings.acW()) + ex.Message, StatusTone.Error);
            }
        }

        /// <summary>
        /// Opens the picker at the current folder. A null or empty result, as from a cancelled
        /// pick, leaves the box unchanged.
        /// </summary>
        private void BtnBrowseCsvFolder_Click(object sender, RoutedEventArgs e)
        {
            string dir = ExplorerFolderPicker.Pick(Lang.T(global::Resources.Strings.bCu(), global::Resources.Strings.bCV()), OutputFolderBox.Text?.Trim() ?? global::Resources.Strings.p());
            if (!string.IsNullOrEmpty(dir))
            {
                OutputFolderBox.Text = dir;
            }
        }

        /// <summary>
        /// Live radio state, used for button enabling; the run itself reads _runGridMode.
        /// </summary>
        private bool GridMode => GridModeRadio.IsChecked == true;

        /// <summary>
        /// Sets the floor handler's source from the mode captured at the click. ProvidedSolids is
        /// cleared in both modes, and exactly one of link and grid curves is set.
        /// </summary>
        private void ApplySource(ExecuteDivideHandler h)
        {
            if (_runGridMode)
            {
                h.TargetLink = null;
                h.ProvidedSolids = null;
                h.SourceGridCurves = _gridCurves;
            }
            else
            {
                h.TargetLink = _selectedLink;
                h.ProvidedSolids = null;
                h.SourceGridCurves = null;
            }
        }

        /// <summary>
        /// With no floors, the chain goes straight to ceilings. Otherwise the pass is marked Idle
        /// so OnCompleted continues to ceilings, and the handler gets a copy of the floor list.
        /// </summary>
        private void StageFloors()
        {
            if (_selection.FloorCount == 0)
            {
                StageCeilings();
                return;
            }
            _floorRun = FloorRunState.Idle;
            _floorHandler.TargetFloors = new List<FloorData>(_selection.Floors);
            ApplySource(_floorHandler);
            ShowStatus(Lang.T(global::Resources.Strings.bfs(), global::Resources.Strings.bfT()), StatusTone.Working);
            SafeEvent.RaiseQueued(_floorEvent);
        }

        /// <summary>
        /// After the first floor pass (Idle), the result is recorded under one label and ceilings
        /// follow. After the pass over converted ceilings (Running), it goes under another label
        /// and walls follow, since ceilings are then done.
        /// </summary>
        private void OnCompleted(string result)
        {
            if (_floorRun == FloorRunState.Idle)
            {
                _results.AppendLine(Lang.T(global::Resources.Strings.bft() + result, global::Resources.Strings.bfU() + result));
                StageCeilings();
            }
            else
            {
                _results.AppendLine(Lang.T(global::Resources.Strings.bfu() + result, global::Resources.Strings.bfV() + result));
                StageWall();
            }
        }

        /// <summary>
        /// Skips to walls when the run had no ceilings.
        /// </summary>
        private void StageCeilings()
        {
            if (!_hasCeilings)
            {
                StageWall();
                return;
            }

            // Direct path: the ceiling handler gets a copy of the snapshot ceilings and the same
            // source choice as ApplySource makes, and the chain continues in OnCeilingsCompleted.
            if (SupportsCeilings)
            {
                _ceilingHandler.TargetCeilings = new List<CeilingData>(_runSelection.Ceilings);
                if (_runGridMode)
                {
                    _ceilingHandler.TargetLink = null;
                    _ceilingHandler.ProvidedSolids = null;
                    _ceilingHandler.SourceGridCurves = _gridCurves;
                }
                else
                {
                    _ceilingHandler.TargetLink = _selectedLink;
                    _ceilingHandler.ProvidedSolids = null;
                    _ceilingHandler.SourceGridCurves = null;
                }
                ShowStatus(Lang.T(global::Resources.Strings.bfv(), global::Resources.Strings.bfW()), StatusTone.Working);
                SafeEvent.RaiseQueued(_ceilingEvent);
                return;
            }

            // Without the ceiling create API, convert to floors first, then run the floor divide.
            _convertHandler.TargetCeilings = new List<CeilingData>(_runSelection.Ceilings);
            // The chain continues in OnFloorsConverted, or in OnConvertError on failure.
            ShowStatus(Lang.T(global::Resources.Strings.bfw(), global::Resources.Strings.bfX()), StatusTone.Working);
            SafeEvent.RaiseQueued(_convertEvent);
        }

        /// <summary>
        /// Records the ceiling result, then moves to walls.
        /// </summary>
        private void OnCeilingsCompleted(string result)
        {
            _results.AppendLine(Lang.T(global::Resources.Strings.bfx() + result, global::Resources.Strings.bfY() + result));
            StageWall();
        }

        /// <summary>
        /// No converted floors means nothing to divide, so a note is recorded and walls follow.
        /// Otherwise the floor handler runs a second time on the converted floors, marked Running
        /// so its completion leads to walls instead of back to ceilings.
        /// </summary>
        private void OnConverted(List<FloorData> floors)
        {
            _convertedFloors = floors ?? new List<FloorData>();
            if (_convertedFloors.Count == 0)
            {
                _results.AppendLine(Lang.T(global::Resources.Strings.bfy(), global::Resources.Strings.bfZ()));
                StageWall();
                return;
            }

            _floorRun = FloorRunState.Running;
            _floorHandler.TargetFloors = new List<FloorData>(_convertedFloors);
            ApplySource(_floorHandler);
            ShowStatus(Lang.T(global::Resources.Strings.bfz(), global::Resources.Strings.bGA()), StatusTone.Working);
            SafeEvent.RaiseQueued(_floorEvent);
        }

        /// <summary>
        /// The last stage; with no walls the run ends at once. The handler gets a copy of the
        /// snapshot wall ids, and in link mode it receives the link instance held by the chosen
        /// link data.
        /// </summary>
        private void StageWall()
        {
            if (!_hasWalls)
            {
                Finished();
                return;
            }

            _wallHandler.SourceWallIds = new List<ElementId>(_runSelection.WallIds);
            if (_runGridMode)
            {
                _wallHandler.LinkInstance = null;
                _wallHandler.SourceGridCurves = _gridCurves;
            }
            else
            {
                _wallHandler.LinkInstance = _selectedLink.LinkInstance;
                _wallHandler.SourceGridCurves = null;
            }
            ShowStatus(Lang.T(global::Resources.Strings.bGa(), global::Resources.Strings.bGB()), StatusTone.Working);
            SafeEvent.RaiseQueued(_wallEvent);
        }

        /// <summary>
        /// Builds one result line from the counts. With 5 successes, 1 failure and 2 detail lines,
        /// the line carries 5 and 1 plus a note with 2; with no details that note is left out.
        /// </summary>
        private void OnWallCompleted(int success, int fail, List<string> details)
        {
            int n = details?.Count ?? 0;
            string extra = Lang.T(global::Resources.Strings.bGb() + success + global::Resources.Strings.bGC() + fail + global::Resources.Strings.Tb(), global::Resources.Strings.bGc() + success + global::Resources.Strings.bGD() + fail);
            if (n > 0)
            {
                extra += Lang.T(global::Resources.Strings.bGd() + n + global::Resources.Strings.aba(), global::Resources.Strings.HG() + n + global::Resources.Strings.bGE());
            }
            _results.AppendLine(Lang.T(global::Resources.Strings.bGe() + extra, global::Resources.Strings.bGF() + extra));
            Finished();
        }

        /// <summary>
        /// Clears the running flag, then re-enables the run and export buttons from current state.
        /// EnableDivide runs afterwards so the run button also respects selection and source.
        /// </summary>
        private void Finished()
        {
            _running = false;
            RunButton.IsEnabled = true;
            ExportButton.IsEnabled = AnyCsvData;
            EnableDivide();

            // With no stage lines recorded, a default text is shown in place of an empty dialog.
            string info = _results.ToString().Trim();
            if (string.IsNullOrEmpty(info))
            {
                info = Lang.T(global::Resources.Strings.bGf(), global::Resources.Strings.bGG());
            }

            ShowStatus(Lang.T(global::Resources.Strings.bGg(), global::Resources.Strings.bGH()), StatusTone.Success);
            Msg.Notify(info, Lang.T(global::Resources.Strings.bGh(), global::Resources.Strings.bGI()), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Grid mode needs at least one grid and link mode needs a chosen link. For example, grid
        /// mode with 3 grids, Total 4 and no run in progress enables the button.
        /// </summary>
        private void EnableDivide()
        {
            bool ok = GridMode ? _grids.Count > 0 : _selectedLink != null;
            RunButton.IsEnabled = !_running && _selection.Total > 0 && ok;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            W.Close();
        }

        /// <summary>
        /// Each callback below posts its work to the dispatcher, so UI updates and stage changes
        /// run on the window's thread in arrival order.
        /// </summary>
        private void OnFloorCompleted(string result) => Dispatcher.BeginInvoke(new Action(() =>
        {
            OnCompleted(result);
        }));

        private void OnFloorError(string message) => Dispatcher.BeginInvoke(new Action(() =>
        {
            OnCompleted(message);
        }));

        private void OnCeilingDone(string result) => Dispatcher.BeginInvoke(new Action(() =>
        {
            OnCeilingsCompleted(result);
        }));

        private void OnCeilingError(string message) => Dispatcher.BeginInvoke(new Action(() =>
        {
            OnCeilingsCompleted(message);
        }));

        private void OnProgress(string message) => Dispatcher.BeginInvoke(new Action(() =>
        {
            ShowStatus(message, StatusTone.Working);
        }));

        private void OnFloorsConverted(List<FloorData> floors) => Dispatcher.BeginInvoke(new Action(() =>
        {
            OnConverted(floors);
        }));

        /// <summary>
        /// A failed conversion skips the floor pass for ceilings, records the message and moves on
        /// to walls.
        /// </summary>
        private void OnConvertError(string message) => Dispatcher.BeginInvoke(new Action(() =>
        {
            _results.AppendLine(Lang.T(global::Resources.Strings.cGL() + message, global::Resources.Strings.cGl() + message));
            StageWall();
        }));

        /// <summary>
        /// Only the counts and details are passed on; the wall id list is not used here.
        /// </summary>
        private void OnWallFinished(int success, int fail, List<ElementId> wallIds, List<string> details) => Dispatcher.BeginInvoke(new Action(() =>
        {
            OnWallCompleted(success, fail, details);
        }));

        /// <summary>
        /// A wall handler message is recorded and ends the run immediately through Finished.
        /// </summary>
        private void OnWallMessage(string message) => Dispatcher.BeginInvoke(new Action(() =>
        {
            _results.AppendLine(Lang.T(global::Resources.Strings.cGK() + message, global::Resources.Strings.cGk() + message));
            Finished();
        }));

        /// <summary>
        /// Sets the text, then the dot fill and text colour for the tone, using new brushes on each
        /// call; Neutral is the default tone and also covers any unlisted value.
        /// </summary>
        private void ShowStatus(string text, StatusTone level = StatusTone.Neutral)
        {
            StatusText.Text = text;
            System.Windows.Media.Color fill;
            System.Windows.Media.Color fg;
            switch (level)
            {
                case StatusTone.Working:
                    fill = System.Windows.Media.Color.FromRgb(0xFF, 0xC1, 0x07);
                    fg = System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88);
                    break;
                case StatusTone.Success:
                    fill = System.Windows.Media.Color.FromRgb(0x6B, 0xCB, 0x77);
                    fg = System.Windows.Media.Color.FromRgb(0x6B, 0xCB, 0x77);
                    break;
                case StatusTone.Warning:
                    fill = System.Windows.Media.Color.FromRgb(0xFF, 0xA5, 0x00);
                    fg = System.Windows.Media.Color.FromRgb(0xFF, 0xA5, 0x00);
                    break;
                case StatusTone.Error:
                    fill = System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x6B);
                    fg = System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x6B);
                    break;
                default:
                    fill = System.Windows.Media.Color.FromRgb(0x44, 0x44, 0x44);
                    fg = System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66);
                    break;
            }
            StatusDot.Fill = new System.Windows.Media.SolidColorBrush(fill);
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(fg);
        }
    }
}

/*
 * Drives wall placement from a picked CAD drawing through a Revit external event: each action
 * fills settings on the shared WallEventHandler, sets its Action and queues the event, and the
 * handler answers through C# events that this window marshals back onto the UI thread with the
 * Dispatcher. The window does no model work itself; it checks input (CAD chosen, base level set,
 * top level above base, at least one type checked), reads unit boxes as millimetres or degrees,
 * and shows results, errors and revision diffs. Two instance flags decide where the answers go:
 * one sends completion to registered listeners instead of dialogs, and the other hides the notice
 * after an automatic revision apply. The colour combos draw from one option list and are kept
 * distinct from each other, and theme brushes live in the window's resource dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Column;
using QUANOVIO.Shared;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Window = System.Windows.Window;
using Button = System.Windows.Controls.Button;
using RadioButton = System.Windows.Controls.RadioButton;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBlock = System.Windows.Controls.TextBlock;
using StackPanel = System.Windows.Controls.StackPanel;
using Border = System.Windows.Controls.Border;
using ContentControl = System.Windows.Controls.ContentControl;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using SelectionChangedEventHandler = System.Windows.Controls.SelectionChangedEventHandler;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using RoutedEventHandler = System.Windows.RoutedEventHandler;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using CancelEventHandler = System.ComponentModel.CancelEventHandler;
using CancelEventArgs = System.ComponentModel.CancelEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Colors = System.Windows.Media.Colors;
using Brush = System.Windows.Media.Brush;
using Visibility = System.Windows.Visibility;
using WallColorOption = QUANOVIO.Column.ColorOption;

namespace QUANOVIO.AutoWall
{
    public partial class WallWindow : Window
    {
        /// <summary>
        /// Raised after _handler.Action is set, so the handler runs the chosen action in Revit's
        /// API context rather than on this UI thread.
        /// </summary>
        private readonly ExternalEvent _event;
        /// <summary>
        /// Shared with the external event; this window writes its input properties before each
        /// raise and subscribes to its result events until the window closes.
        /// </summary>
        private readonly WallEventHandler _handler;
        /// <summary>
        /// When set, hide, show and close go to this window instead of the WallWindow, and it
        /// becomes the owner of the result and type dialogs.
        /// </summary>
        internal Window OwnerWindow;
        /// <summary>
        /// True while a run started by GetValidationError is pending; OnPlacementCompleted and
        /// OnErrorOccurred then clear it and report to _locateCallback instead of opening dialogs.
        /// </summary>
        private bool _inTypeSelect;
        /// <summary>
        /// Multicast delegate built by AddCompletionListener; called with success and the handler's
        /// message only for runs started through GetValidationError.
        /// </summary>
        private Action<bool, string> _locateCallback;
        /// <summary>
        /// Set when OnRevisionCompared queues ApplyRevision on its own, so the next
        /// OnRevisionApplied clears it and shows nothing.
        /// </summary>
        private bool _silentRefresh;
        /// <summary>
        /// Reentrancy guard: EnforceUniqueColors swaps ItemsSource and SelectedValue on combos,
        /// which raises SelectionChanged and would call it again; the flag makes those nested calls
        /// return at once.
        /// </summary>
        private bool _colorsInitialized;

        /// <summary>
        /// One static list shared by every colour combo; Value is the colour index handed to the
        /// handler and ColorHex only drives how the item is drawn.
        /// </summary>
        private static readonly List<WallColorOption> _colorOptions = new List<WallColorOption>
        {
            new WallColorOption { Value = 1, Display = Lang.T("BYLAYER", "随图层"), ColorHex = "#FFFFFF" },
            new WallColorOption { Value = 2, Display = Lang.T("RED", "红色"),     ColorHex = "#FF0000" },
            new WallColorOption { Value = 3, Display = Lang.T("GREEN", "绿色"),   ColorHex = "#00FF00" },
            new WallColorOption { Value = 4, Display = Lang.T("CYAN", "青色"),    ColorHex = "#00FFFF" },
            new WallColorOption { Value = 5, Display = Lang.T("MAGENTA", "洋红"), ColorHex = "#FF00FF" },
            new WallColorOption { Value = 6, Display = Lang.T("YELLOW", "黄色"),  ColorHex = "#FFFF00" },
            new WallColorOption { Value = 7, Display = "Blue",                    ColorHex = "#0000FF" },
            new WallColorOption { Value = 8, Display = Lang.T("WHITE", "白色"),   ColorHex = "#FFFFFF" },
            new WallColorOption { Value = 9, Display = Lang.T("GRAY", "灰色"),    ColorHex = "#808080" },
        };

        /// <summary>
        /// Target for hide, show, activate and close: the owner window if one was given, otherwise
        /// this window.
        /// </summary>
        private Window W => OwnerWindow ?? this;

        /// <summary>
        /// Everything the window needs comes from the external event and its handler; the handler's
        /// events are hooked here and unhooked in OnClosed.
        /// </summary>
        public WallWindow(ExternalEvent ev, WallEventHandler handler)
        {
            InitializeComponent();
            _event = ev;
            _handler = handler;

            _handler.DataLoaded      += OnDataLoaded;
            _handler.TypesLoaded     += OnTypesLoaded;
            _handler.CADPicked       += OnCADPicked;
            _handler.PlacementCompleted += OnPlacementCompleted;
            _handler.ErrorOccurred      += OnErrorOccurred;
            _handler.RevisionCompared   += OnRevisionCompared;
            _handler.RevisionApplied    += OnRevisionApplied;
            Closed += OnClosed;

            // 初始化颜色 ComboBox
            WallLineColorCombo.ItemsSource = _colorOptions;
            // Defaults for the line-placement colours; DoLocate falls back to the same values when
            // a combo has no selection.
            WallLineColorCombo.SelectedValue = (short)4;
            WallTextColorCombo.ItemsSource = _colorOptions;
            WallTextColorCombo.SelectedValue = (short)4;

            ArchLineColorCombo.ItemsSource = _colorOptions;
            ArchLineColorCombo.SelectedValue = (short)3;
            StructRefColorCombo.ItemsSource = _colorOptions;
            StructRefColorCombo.SelectedValue = (short)1;
            ArchTextColorCombo.ItemsSource = _colorOptions;
            ArchTextColorCombo.SelectedValue = (short)4;
            LeaderColorCombo.ItemsSource = _colorOptions;
            LeaderColorCombo.SelectedValue = (short)5;
            // Hooked after the defaults are set, so those first assignments do not reach
            // EnforceUniqueColors; the explicit call just below covers the start state instead.
            ArchLineColorCombo.SelectionChanged += ArchLineColorCombo_SelectionChanged;
            StructRefColorCombo.SelectionChanged += StructRefColorCombo_SelectionChanged;
            EnforceUniqueColors();

            ThemeManager.Initialize();
            // Applies the stored theme for this window first, then makes the toggle button show
            // the same state.
            OnTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggle, ThemeManager.ForWindow(this));

            // Each box is bound to a default in millimetres (degrees for the angle tolerance)
            // together with its label; DoLocate and DoRecognize read them back through TryReadMm
            // and TryReadDeg.
            ProjUnits.BindMm(WallHeightBox, 3000, WallHeightLabel);
            ProjUnits.BindMm(MinWidthBox, 100, MinWidthLabel);
            ProjUnits.BindMm(MaxWidthBox, 1000, MaxWidthLabel);
            ProjUnits.BindDeg(AngleToleranceBox, 1, AngleToleranceLabel);
            ProjUnits.BindMm(ThicknessToleranceBox, 15, ThicknessLabel);
            ProjUnits.BindMm(MaxLabelDistanceBox, 1500, LabelDistanceLabel);
            ProjUnits.Label(UnitLabel, UnitKind.None);

            // 恢复上次保存的窗口状态（位置/大小/最大化）
            WindowOptionStore.Apply(this);

            // Each normal and hover theme key is mapped to the same string for the "LineColor"
            // sync.
            ModelingColorSync.Attach(this, "LineColor", new Dictionary<string, string>
            {
                [ThemeManager.KeyAccent] = "1", [ThemeManager.KeyAccentHover] = "1",
                [ThemeManager.KeySuccess] = "3", [ThemeManager.KeySuccessHover] = "3",
                [ThemeManager.KeyArchWall] = "4", [ThemeManager.KeyArchWallHover] = "4",
                [ThemeManager.KeyRefWall] = "2", [ThemeManager.KeyRefWallHover] = "2",
                [ThemeManager.KeyWarmText] = "5", [ThemeManager.KeyWarmTextHover] = "5",
            });
            // Run again once the sync is attached, so the three recognition colours are checked
            // against whatever selection it leaves.
            EnforceUniqueColors();

            // Saves the window state captured here; the constructor restored it earlier through
            // WindowOptionStore.Apply.
            Closing += OnWinClosing;
        }

        private void OnToggleTheme(object sender, RoutedEventArgs e)
        {
            // Flips the stored theme, then repaints the brushes and the toggle from the new value.
            ThemeManager.ToggleWindow(this);
            OnTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggle, ThemeManager.ForWindow(this));
        }

        private void OnTheme(bool dark)
        {
            // Dark and light sets write the same thirteen keys, so a switch in either direction
            // overwrites every brush the other set wrote.
            if (dark)
            {
                SetColor("WindowBg", "#FF1E1E1E");
                SetColor("PanelBg", "#FF252526");
                SetColor("CardBg", "#FF2D2D30");
                SetColor(ThemeManager.KeySuccess, "#FF4CAF50");
                SetColor("BorderBrush", "#FF3F3F46");
                SetColor("DividerBrush", "#FF3F3F46");
                SetColor("TextPrimary", "#FFF1F1F1");
                SetColor("TextSecondary", "#808080");
                SetColor("InputBg", "#FF333337");
                SetColor("InputBorder", "#FF555555");
                SetColor("ButtonFg", "#FFF1F1F1");
                SetColor("ButtonBg", "#FF2D2D30");
                SetColor("StatusFg", "#FFF1F1F1");
                return;
            }
            SetColor("WindowBg", "#FFF5F5F5");
            SetColor("PanelBg", "#FFFFFFFF");
            SetColor("CardBg", "#FFEDEDED");
            SetColor(ThemeManager.KeySuccess, "#FF2E7D32");
            SetColor("BorderBrush", "#FFD0D0D0");
            SetColor("DividerBrush", "#FFD0D0D0");
            SetColor("TextPrimary", "#FF1E1E1E");
            SetColor("TextSecondary", "#FF6E6E6E");
            SetColor("InputBg", "#FFFAFAFA");
            SetColor("InputBorder", "#FFBDBDBD");
            SetColor("ButtonFg", "#FFFFFFFF");
            SetColor("ButtonBg", "#FFEDEDED");
            SetColor("StatusFg", "#FF333333");
        }

        private void SetColor(string key, string hex)
        {
            // Replaces the entry in the window's resource dictionary with a new brush, so elements
            // that look the key up dynamically pick up the change; the hex must be a format
            // ColorConverter accepts or it throws.
            Resources[key] = new System.Windows.Media.SolidColorBrush(
                (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        private void OnPickCAD(object sender, RoutedEventArgs e)
        {
            // 先隐藏窗口，避免在范围选择阶段挡住界面
            W.Hide();
            // The result arrives in OnCADPicked, which shows the window again; on failure
            // OnErrorOccurred shows it as well.
            _handler.Action = WallAction.PickCAD;
            SafeEvent.RaiseQueued(_event);
        }

        private void OnPlaceModeChanged(object sender, RoutedEventArgs e)
        {
            // Returns early when it runs before the panels exist, as can happen while the XAML is
            // still loading and radio states are set.
            if (StandardOptionsPanel == null || AdvancedOptionsPanel == null) return;
            var lineMode = StandardModeRadio.IsChecked == true;
            StandardOptionsPanel.Visibility = lineMode ? Visibility.Visible : Visibility.Collapsed;
            AdvancedOptionsPanel.Visibility = lineMode ? Visibility.Collapsed : Visibility.Visible;

            // Revision compare works only in line mode, and the main button caption follows the
            // mode.
            if (CompareRevisionButton != null) CompareRevisionButton.IsEnabled = lineMode;
            if (PlaceButton != null) PlaceButton.Content = lineMode ? Lang.T("定位", "Locate") : Lang.T("主WL识别", "Auto-detect");
        }

        private void OnLocateToggleClick(object sender, RoutedEventArgs args)
        {
            RunByMode();
        }

        /// <summary>
        /// Chooses the action from PlainWallsRadio: unchecked runs DoLocate (PlaceWalls), checked
        /// runs DoRecognize (PlaceArchWalls); the result says whether the event was queued.
        /// </summary>
        private bool RunByMode()
        {
            if (PlainWallsRadio.IsChecked != true)
                return DoLocate();
            return DoRecognize();
        }

        /// <summary>
        /// Listeners stay attached until removed and are called for every validation-driven run,
        /// not only the next one.
        /// </summary>
        internal void AddCompletionListener(Action<bool, string> listener)
        {
            _locateCallback += listener;
        }

        internal void RemoveCompletionListener(Action<bool, string> listener)
        {
            _locateCallback -= listener;
        }

        /// <summary>
        /// Does more than validate: when the checks pass it starts the run through RunByMode and
        /// returns null, and the outcome arrives later through the completion listeners. The first
        /// two checks return text without a message box, but the checks inside CheckReady and the
        /// leader colour check still show notices.
        /// </summary>
        internal string GetValidationError()
        {
            if (!_handler.HasSelectedCAD)
                return Lang.T("请先选择 CAD", "Please select a DWG first");
            if (LevelCombo.SelectedItem == null)
                return Lang.T("请选择目标标高", "Please select target level");
            // Set before the run so the handler's answer is sent to _locateCallback; cleared again
            // if nothing was queued, so a later normal run still opens its dialogs.
            _inTypeSelect = true;
            if (RunByMode())
                return null;
            _inTypeSelect = false;
            return Lang.T("参数校验未通过", "Validation failed");
        }

        private void OnMethodModeChanged(object sender, RoutedEventArgs e)
        {
            if (ArchPanel == null) return;
            // In ArchModeRadio mode the Arch panel shows and the plain panel hides, and the other
            // way round.
            var heightMode = ArchModeRadio.IsChecked == true;
            ArchPanel.Visibility = heightMode ? Visibility.Visible : Visibility.Collapsed;
            PlainPanel.Visibility = heightMode ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnLevelChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = LevelCombo.SelectedItem as Level;
            if (selected == null || _handler?.Levels == null)
                return;
            // Only levels strictly above the base qualify; for example a base at elevation 3000
            // with levels at 0, 3000, 6000 and 9000 leaves 6000 and 9000, and the first in the
            // handler's order is picked. If none are higher the selection is cleared (-1), and
            // CheckReady then rejects top-level mode.
            var higher = _handler.Levels.Where(l => l.Elevation > selected.Elevation).ToList();
            TopLevelCombo.ItemsSource = higher;
            TopLevelCombo.SelectedIndex = higher.Count > 0 ? 0 : -1;
        }

        private void OnReload(object sender, RoutedEventArgs e)
        {
            // Results arrive in OnDataLoaded, which fills the level list and type count.
            _handler.Action = WallAction.LoadData;
            SafeEvent.RaiseQueued(_event);
            SetStatus(Lang.T("⌛ 正在加载数据…", "⌛ Loading data…"));
        }

        private void OnShowTypes(object sender, RoutedEventArgs e)
        {
            // The handler answers in OnTypesLoaded, which opens the type picker.
            _handler.Action = WallAction.LoadTypes;
            SafeEvent.RaiseQueued(_event);
        }

        private void OnLocate(object sender, RoutedEventArgs e)
        {
            DoLocate();
        }

        /// <summary>
        /// Returns false without queuing if CheckReady fails; the caller uses this result.
        /// </summary>
        private bool DoLocate()
        {
            if (!CheckReady()) return false;
            _handler.SelectedLevel = LevelCombo.SelectedItem as Level;
            // Unboxes the selected value to short, falling back to 4 when nothing is selected.
            _handler.LineColorIndex = (short)(WallLineColorCombo.SelectedValue ?? (short)4);
            _handler.TextColorIndex = (short)(WallTextColorCombo.SelectedValue ?? (short)4);
            // A box that does not parse leaves the handler's earlier value unchanged instead of
            // resetting it.
            if (ProjUnits.TryReadMm(MinWidthBox, out var mw)) _handler.MinWallWidthMm = mw;
            if (ProjUnits.TryReadMm(MaxWidthBox, out var maxW)) _handler.MaxWallWidthMm = maxW;
            if (ProjUnits.TryReadDeg(AngleToleranceBox, out var angleDeg)) _handler.AngleToleranceDeg = angleDeg;
            if (ProjUnits.TryReadMm(WallHeightBox, out var hMm)) _handler.WallHeightMm = hMm;
            if (ProjUnits.TryReadMm(ThicknessToleranceBox, out var thkMm)) _handler.ThicknessToleranceMm = thkMm;
            if (ProjUnits.TryReadMm(MaxLabelDistanceBox, out var maxDist)) _handler.MaxLabelDistanceMm = maxDist;
            // Null TopLevel means the handler works from the fixed height; a level is passed only
            // in top-level mode.
            _handler.TopLevel = TopLevelRadio.IsChecked == true ? TopLevelCombo.SelectedItem as Level : null;
            _handler.Action = WallAction.PlaceWalls;
            SafeEvent.RaiseQueued(_event);
            SetStatus(Lang.T("⌛ 正在定位构件…", "⌛ Locating components…"));
            return true;
        }

        private void OnRecognize(object sender, RoutedEventArgs e)
        {
            DoRecognize();
        }

        /// <summary>
        /// Recognition pass: checks readiness and leader colour clashes, copies all recognition
        /// settings to the handler, then queues PlaceArchWalls.
        /// </summary>
        private bool DoRecognize()
        {
            if (!CheckReady()) return false;
            if (UseLeaderLinesCheck.IsChecked == true)
            {
                var leader = (short)(LeaderColorCombo.SelectedValue ?? (short)5);
                var arch = (short)(ArchLineColorCombo.SelectedValue ?? (short)3);
                var refColor = (short)(StructRefColorCombo.SelectedValue ?? (short)1);
                bool sameAsArch = leader == arch;
                bool sameAsRef = TraceSingleLinesCheck.IsChecked == true && leader == refColor;
                if (sameAsArch || sameAsRef)
                {
                    var other = sameAsArch ? Lang.T("构件线", "the wall line") : Lang.T("标注", "the reference line");
                    Msg.Notify(Lang.T("引线颜色与" + other + "相同，请更换", "Leader color matches " + other + ", please change it"),
                        Lang.T("出图颜色重复", "Duplicate output color"));
                    return false;
                }
            }
            _handler.SelectedLevel = LevelCombo.SelectedItem as Level;
            _handler.TextColorIndex = (short)(ArchTextColorCombo.SelectedValue ?? (short)4);
            _handler.ArchLineColorIndex = (short)(ArchLineColorCombo.SelectedValue ?? (short)3);
            _handler.StructRefColorIndex = (short)(StructRefColorCombo.SelectedValue ?? (short)1);
            _handler.TraceSingleLines = TraceSingleLinesCheck.IsChecked == true;
            _handler.UseLeaderLines = UseLeaderLinesCheck.IsChecked == true;
            _handler.LeaderColorIndex = (short)(LeaderColorCombo.SelectedValue ?? (short)5);
            _handler.GuessTypeByThickness = GuessTypeCheck.IsChecked == true;
            if (ProjUnits.TryReadMm(MinWidthBox, out var mw)) _handler.MinWallWidthMm = mw;
            if (ProjUnits.TryReadMm(MaxWidthBox, out var maxW)) _handler.MaxWallWidthMm = maxW;
            if (ProjUnits.TryReadDeg(AngleToleranceBox, out var angleD)) _handler.AngleToleranceDeg = angleD;
            if (ProjUnits.TryReadMm(WallHeightBox, out var hMm)) _handler.WallHeightMm = hMm;
            if (ProjUnits.TryReadMm(ThicknessToleranceBox, out var thkMm)) _handler.ThicknessToleranceMm = thkMm;
            if (ProjUnits.TryReadMm(MaxLabelDistanceBox, out var maxDist)) _handler.MaxLabelDistanceMm = maxDist;
            _handler.TopLevel = TopLevelRadio.IsChecked == true ? TopLevelCombo.SelectedItem as Level : null;
            _handler.Action = WallAction.PlaceArchWalls;
            SafeEvent.RaiseQueued(_event);
            SetStatus(Lang.T("⌛ 正在执行 Main/WL 识别与定位…", "⌛ Running Main/WL detection and locate…"));
            return true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => W.Close();

        /// <summary>
        /// Needs only a picked CAD, not a level or types; the handler answers in
        /// OnRevisionCompared.
        /// </summary>
        private void OnCompare(object sender, RoutedEventArgs e)
        {
            if (!_handler.HasSelectedCAD)
            {
                Msg.Notify(Lang.T("请先选择 CAD", "Please select a DWG first"), Lang.T("提示", "Notice"));
                return;
            }
            _handler.Action = WallAction.CompareRevision;
            SafeEvent.RaiseQueued(_event);
            SetStatus(Lang.T("⌛ 结合文件修订部件名称 ——> 激活视图修订部件…", "⌛ Compare DWG revisions with model…"));
        }

        private void OnDataLoaded()
        {
            // Invoke blocks the raising thread until the UI has taken the handler's lists, so they
            // are read while the handler is still in this call.
            Dispatcher.Invoke(() =>
            {
                LevelCombo.ItemsSource = _handler.Levels;
                // Matched by Id rather than by reference, so the earlier choice survives even if
                // the reloaded list holds different Level objects; otherwise the first level is
                // chosen.
                var previous = _handler.SelectedLevel != null
                    ? _handler.Levels.FirstOrDefault(l => l.Id == _handler.SelectedLevel.Id)
                    : null;
                if (previous != null)
                    LevelCombo.SelectedItem = previous;
                else if (_handler.Levels.Count > 0)
                    LevelCombo.SelectedIndex = 0;

                if (_handler.HasSelectedCAD)
                {
                    CadFileLabel.Text = _handler.SelectedCADFileName;
                    // Casts the success brush from resources; it must be a SolidColorBrush, which
                    // SetColor always stores.
                    CadFileLabel.Foreground = (SolidColorBrush)Resources[ThemeManager.KeySuccess];
                }
                SelectTypesButton.IsEnabled = _handler.AvailableTypes.Count > 0;
                UpdateTypeCountDisplay();
                SetStatus(Lang.T(
                    $"✅ 已加载 {_handler.Levels.Count} 个标高、{_handler.AvailableTypes.Count} 种构件类型",
                    $"✅ Loaded {_handler.Levels.Count} levels, {_handler.AvailableTypes.Count} types"));
            });
        }

        private void OnTypesLoaded()
        {
            // BeginInvoke queues the work and returns, so the handler is not held while the modal
            // type dialog below stays open.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SelectTypesButton.IsEnabled = _handler.AvailableTypes.Count > 0;
                UpdateTypeCountDisplay();
                if (_handler.AvailableTypes != null && _handler.AvailableTypes.Count > 0)
                {
                    var dlg = new WallTypeSelectWindow(_handler.AvailableTypes, W);
                    // The dialog edits IsChecked on the handler's type objects, so on confirm only
                    // the count label needs refreshing.
                    if (dlg.ShowDialog() == true)
                        UpdateTypeCountDisplay();
                }
            }));
        }

        private void OnCADPicked()
        {
            Dispatcher.Invoke(() =>
            {
                CadFileLabel.Text = _handler.SelectedCADFileName;
                CadFileLabel.Foreground = (SolidColorBrush)Resources[ThemeManager.KeySuccess];

                // Preselects the level the CAD drawing is placed on, if it is in the loaded list;
                // otherwise the current choice stays.
                var level = _handler.Levels.FirstOrDefault(l => l.Id == _handler.CadLevelId);
                if (level != null)
                    LevelCombo.SelectedItem = level;

                // Brings back the window hidden by OnPickCAD.
                W.Show();
                W.Activate();
            });
        }

        private void OnPlacementCompleted(string msg)
        {
            Dispatcher.Invoke(() =>
            {
                SetStatus(msg);
                // A validation-driven run goes only to the listeners with success true; a normal
                // run shows placed and skipped rows in the result dialog.
                if (_inTypeSelect)
                {
                    _inTypeSelect = false;
                    _locateCallback?.Invoke(true, msg);
                }
                else
                {
                    var dlg = new QUANOVIO.Column.ColumnResultWindow(msg, _handler.PlacedRows, _handler.SkippedRows, W);
                    dlg.ShowDialog();
                }
            });
        }

        private void OnRevisionCompared()
        {
            Dispatcher.Invoke(() =>
            {
                SetStatus(_handler.RevisionSummary);

                // No differences: the user gets a notice, and if the handler reports
                // HasSilentRefresh the apply step is still queued with _silentRefresh set, so its
                // completion message is not shown.
                if (_handler.RevisionRows.Count == 0)
                {
                    Msg.Notify(Lang.T("选中的CAD与活动模型一致，无需复核", "Selected CAD matches active model, no review needed"), "VELLETO");
                    if (_handler.HasSilentRefresh)
                    {
                        _silentRefresh = true;
                        _handler.Action = WallAction.ApplyRevision;
                        SafeEvent.RaiseQueued(_event);
                    }
                    return;
                }

                var dlg = new QUANOVIO.Column.ColumnRevisionWindow(
                    _handler.RevisionSummary, _handler.RevisionRows, W);
                // The revision dialog stays modeless; the callback queues ApplyRevision, and the
                // result comes back in OnRevisionApplied.
                dlg.ShowModeless(() =>
                {
                    _handler.Action = WallAction.ApplyRevision;
                    SafeEvent.RaiseQueued(_event);
                    SetStatus(Lang.T("⌛ 正在修订…", "⌛ Applying changes…"));
                });
            });
        }

        private void OnRevisionApplied(string msg)
        {
            Dispatcher.Invoke(() =>
            {
                // Consumes the flag set in OnRevisionCompared, so only that one automatic apply
                // stays quiet.
                if (_silentRefresh)
                {
                    _silentRefresh = false;
                    return;
                }
                SetStatus(msg);
                Msg.Notify(msg, Lang.T("✅ 完成", "Done"));
            });
        }

        private void OnErrorOccurred(string msg)
        {
            Dispatcher.Invoke(() =>
            {
                // Shows the window again in case it was hidden for CAD picking.
                W.Show();
                W.Activate();
                SetStatus(Lang.T("❌ 错误: " + msg, "❌ Error: " + msg));
                // A validation-driven run reports failure to the listeners and clears the flag;
                // otherwise a warning box is shown.
                if (_inTypeSelect)
                {
                    _inTypeSelect = false;
                    _locateCallback?.Invoke(false, msg);
                }
                else
                    Msg.Notify(msg, Lang.T("错误", "Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure with a notice: CAD, base
        /// level, top level (only in top-level mode), then at least one checked type.
        /// </summary>
        private bool CheckReady()
        {
            if (!_handler.HasSelectedCAD)
            {
                Msg.Notify(Lang.T("请先选择 CAD", "Please select a DWG first"), Lang.T("提示", "Notice"));
                return false;
            }
            if (LevelCombo.SelectedItem == null)
            {
                Msg.Notify(Lang.T("请选择目标标高", "Please select target level"), Lang.T("提示", "Notice"));
                return false;
            }
            if (TopLevelRadio.IsChecked == true)
            {
                var top = TopLevelCombo.SelectedItem as Level;
                var bottom = LevelCombo.SelectedItem as Level;
                if (top == null)
                {
                    Msg.Notify(Lang.T("请选择截止标高", "Please select top level"), Lang.T("提示", "Notice"));
                    return false;
                }
                // The base is known to be non-null here because the level check above already
                // passed; equal elevations are rejected as well as lower ones.
                if (top.Elevation <= bottom.Elevation)
                {
                    Msg.Notify(Lang.T("截止标高必须高于当前标高", "Top level must be above current level"), Lang.T("提示", "Notice"));
                    return false;
                }
            }
            var types = _handler.AvailableTypes;
            if (types == null || !types.Any(t => t.IsChecked))
            {
                Msg.Notify(Lang.T("请至少选择一个构件类型", "Please select at least one type"), Lang.T("提示", "Notice"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// For example 3 of 5 types checked shows "3/5 types selected" in the success brush; none
        /// checked turns the label orange-red, and an empty or null list shows the no-types text.
        /// </summary>
        private void UpdateTypeCountDisplay()
        {
            int total = _handler.AvailableTypes?.Count ?? 0;
            int selected = _handler.AvailableTypes?.Count(t => t.IsChecked) ?? 0;
            TypeCountLabel.Text = total > 0
                ? Lang.T($"{selected}/{total} 类构件已选", $"{selected}/{total} types selected")
                : Lang.T("未检测到构件类型", "No types detected");
            TypeCountLabel.Foreground = selected > 0
                ? (System.Windows.Media.SolidColorBrush)Resources[ThemeManager.KeySuccess]
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.OrangeRed);
        }

        // 紧凑状态条：有文字才显示，清空则收起，避免把状态栏撑出一条长空白。
        private void SetStatus(string text)
        {
            StatusText.Text = text;
            StatusBorder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Keeps the three recognition colours apart: the reference combo loses the wall line
        /// colour, and the leader combo loses both. For example setting the wall line to 1 removes
        /// 1 from the reference list, its old value 1 is gone, so it moves to the first remaining
        /// item, 2; the leader list then leaves out 1 and 2 and keeps 5. The wall line combo itself
        /// is never narrowed.
        /// </summary>
        private void EnforceUniqueColors()
        {
            if (_colorsInitialized) return;
            if (ArchLineColorCombo == null || StructRefColorCombo == null || LeaderColorCombo == null) return;
            // Reset in finally so an exception in EnsureUnique cannot leave later calls blocked.
            _colorsInitialized = true;
            try
            {
                var primary = (short)(ArchLineColorCombo.SelectedValue ?? (short)3);
                EnsureUnique(StructRefColorCombo, _colorOptions.Where(c => c.Value != primary).ToList());

                // StructRefColorCombo 可能刚被挪过位置，重新读取再算 LeaderColorCombo，避免两两还是撞色。
                var secondary = (short)(StructRefColorCombo.SelectedValue ?? (short)1);
                EnsureUnique(LeaderColorCombo, _colorOptions.Where(c => c.Value != primary && c.Value != secondary).ToList());
            }
            finally { _colorsInitialized = false; }
        }

        /// <summary>
        /// Does nothing when the list is empty; otherwise keeps the current value if it is still
        /// offered, else selects the first offered value.
        /// </summary>
        private static void EnsureUnique(ComboBox cmb, List<WallColorOption> available)
        {
            if (cmb == null || available.Count == 0) return;

            var current = cmb.SelectedValue;
            // Swapping ItemsSource can clear or change the selection, so the value is read
            // beforehand and set again below.
            cmb.ItemsSource = available;
            if (current != null && available.Any(c => c.Value.Equals(current)))
                cmb.SelectedValue = current;
            else
                cmb.SelectedValue = available[0].Value;
        }

        /// <summary>
        /// Both handlers recompute the narrowed lists on any change; the guard in
        /// EnforceUniqueColors stops the calls it triggers itself.
        /// </summary>
        private void ArchLineColorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => EnforceUniqueColors();

        private void StructRefColorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => EnforceUniqueColors();

        private void OnClosing(object sender, CancelEventArgs e)
        {
            _handler.DataLoaded -= OnDataLoaded;
            _handler.TypesLoaded -= OnTypesLoaded;
            _handler.CADPicked -= OnCADPicked;
            _handler.PlacementCompleted -= OnPlacementCompleted;
            _handler.ErrorOccurred -= OnErrorOccurred;
            _handler.RevisionCompared -= OnRevisionCompared;
            _handler.RevisionApplied -= OnRevisionApplied;
        }

        /// <summary>
        /// Unhooks every handler event hooked in the constructor, so later handler events no longer
        /// reach this closed window.
        /// </summary>
        private void OnClosed(object s, EventArgs e)
        {
            _handler.DataLoaded -= OnDataLoaded;
            _handler.TypesLoaded -= OnTypesLoaded;
            _handler.CADPicked -= OnCADPicked;
            _handler.PlacementCompleted -= OnPlacementCompleted;
            _handler.ErrorOccurred -= OnErrorOccurred;
            _handler.RevisionCompared -= OnRevisionCompared;
            _handler.RevisionApplied -= OnRevisionApplied;
        }

        /// <summary>
        /// Stores position, size and maximised state for WindowOptionStore.Apply to restore next
        /// time.
        /// </summary>
        private void OnWinClosing(object s, CancelEventArgs e)
        {
            WindowOptionStore.Capture(this);
        }
    }
}

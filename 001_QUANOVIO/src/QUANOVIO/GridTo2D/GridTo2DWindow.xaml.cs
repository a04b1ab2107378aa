/*
 * Runs a modeless WPF panel that controls how Revit levels and grids appear in views. It switches
 * datum ends between model (3D) and view-specific (2D) extents. It captures view-specific datum
 * lines from one source view and rebuilds them in chosen target views. It also lists, hides, shows
 * and sets bubbles on datums of the active view. Click handlers read the controls, store a lambda
 * as the handler's PendingAction and raise the external event; each Revit-side method opens a
 * transaction and posts its status back through Dispatcher.BeginInvoke. Captured data lives in
 * fields that capture methods set and apply handlers copy, so a source is captured before
 * applying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Failures;
using Grid = Autodesk.Revit.DB.Grid;
using ElementIdHelper = QUANOVIO.IssueRecord.Utils.ElementIdHelper;
using static QUANOVIO.Shared.WpfColors;

namespace QUANOVIO.GridTo2D
{
    public partial class GridTo2DWindow : Window
    {
        /// <summary>
        /// Keyed by level name; each GridSpan holds the nearest-grid anchor of both curve ends plus
        /// the source curve. Only the dispatcher callback in CaptureLevelSourceInRevit assigns it,
        /// and ApplyLevels_Click copies it before queuing work.
        /// </summary>
        private Dictionary<string, GridSpan> _capturedLevelData;
        /// <summary>
        /// Horizontal unit vector produced by NormalizeTo2D for the source view. The same vector is
        /// reused in every target view, both to choose perpendicular grids and to measure offsets
        /// along it, so offsets taken in the source stay comparable.
        /// </summary>
        private XYZ      _capturedLevelDirection;
        /// <summary>
        /// Used only to label status messages of later apply runs.
        /// </summary>
        private string   _capturedLevelSourceName;
        /// <summary>
        /// Chosen by OnLevelSourcePicked. CaptureLevelSourceInRevit reads this field when the
        /// queued action runs, not when it is queued.
        /// </summary>
        private ViewItem _levelFormatSource;
        /// <summary>
        /// _uiApp gives the UI side the active document, the view list and the main window handle.
        /// _exEvent and _handler form the channel through which every document change in this
        /// window is queued.
        /// </summary>
        private readonly UIApplication      _uiApp;
        private readonly ExternalEvent      _exEvent;
        private readonly RevitActionHandler _handler;
        /// <summary>
        /// Grid name mapped to the first view-specific curve of that grid in the captured source
        /// view.
        /// </summary>
        private Dictionary<string, Curve>  _capturedGridCurves;
        /// <summary>
        /// Grid name mapped to two flags: index 0 holds the End0 bubble state, index 1 the End1
        /// bubble state, as read in the source view.
        /// </summary>
        private Dictionary<string, bool[]> _capturedGridBubbles;
        private string   _capturedGridSourceName;
        /// <summary>
        /// Plan-ness as defined by IsPlanView. ApplyGridsToViews skips any target whose plan-ness
        /// differs from this value.
        /// </summary>
        private bool     _capturedGridSourceIsPlan;
        private ViewItem _gridFormatSource;
        /// <summary>
        /// Snapshot of non-template plan, section and elevation views built by LoadViews. Views
        /// confirmed in the finder window are resolved only against this list.
        /// </summary>
        private List<ViewItem> _viewList;
        /// <summary>
        /// The single outstanding subscription to SelectionBroker.ViewsConfirmed. It is kept so
        /// that opening a new picker can detach the old handler first.
        /// </summary>
        private Action _viewPickAction;

        /// <summary>
        /// Entries are added only when no entry with the same element id value is present. Each
        /// chip's X button removes its own entry by reference.
        /// </summary>
        private readonly List<ViewItem> _levelTargetViews = new List<ViewItem>();
        private readonly List<ViewItem> _gridTargetViews  = new List<ViewItem>();
        /// <summary>
        /// Updated by ApplyTheme to the mode most recently applied.
        /// </summary>
        private bool _isLight = true;

        public GridTo2DWindow(UIApplication uiApp, ExternalEvent exEvent, RevitActionHandler handler)
        {
            // InitializeComponent runs first because ApplyTheme writes into Resources and touches
            // themeToggleButton, and the chip renderers clear panels the XAML creates. LoadViews
            // then fills _viewList before any picker can open.
            InitializeComponent();

            _uiApp    = uiApp;
            _exEvent  = exEvent;
            _handler  = handler;

            QUANOVIO.Shared.ThemeManager.Initialize();
            // The boolean that ThemeManager.ForWindow returns is passed to ApplyTheme as isLight,
            // which selects the Light or Dark column of _lightOverrides.
            ApplyTheme(QUANOVIO.Shared.ThemeManager.ForWindow(this));

            LoadViews();
            RenderGridChips();
            RenderLevelChips();
        }

        // ----------------------------------------------------------------
        // 主題
        // ----------------------------------------------------------------
        private static readonly Dictionary<string, (string Light, string Dark)> _lightOverrides =
            new Dictionary<string, (string, string)>
        {
            { "ThemeWindowBg",            ("#F3F3F3", "#1E1E1E") },
            { "ThemePanelBg",             ("#FFFFFF", "#252526") },
            { "ThemeInputBg",             ("#FFFFFF", "#252526") },
            { "ThemeForegroundBold",      ("#1A1A1A", "#FFFFFF") },
            { "ThemeForeground",          ("#1A1A1A", "#CCCCCC") },
            { "AccentBrown",              ("#8B6B4A", "#6B4C30") },
            { "ButtonBg",                 ("#E5E5E5", "#6F6F6F") },
            { "ThemeHeaderForeground",    ("#1A1A1A", "#DBE6FF") },
            { "ThemeForegroundSecondary", ("#333333", "#9DA5B4") },
            { "ButtonBorder",             ("#C6C6C6", "#3E3E42") },
            { "Divider",                  ("#EDEDED", "#2D2D30") },
            { "ThemeForegroundMuted",     ("#6B6B6B", "#8A8A8A") },
            { "ThemePlaceholder",         ("#B0B0B0", "#525252") },
            { "ButtonFg",                 ("#1A1A1A", "#E0E0E0") },
            { "ThemeHint",                ("#B0B0B0", "#525252") },
            { "GobackButtonBg",           ("#B91C1C", "#8B0000") },
            { "AccentYellow",             ("#B45309", COL_YELLOW) },
            { "ThemeControlBg",           ("#FAFAFA", "#2D2D30") },
            { "ThemeBorder",              ("#000000", "#3E3E42") },
            { "ThemeCardBg",              ("#252526", "#252526") },
            { "InfoBlue",                 ("#0369A1", "#007ACC") },
            { "SuccessGreen",             ("#064E3B", "#1E3A2E") },
            { "WarningYellow",            ("#B45309", "#332400") },
            { "ErrorRed",                 ("#B91C1C", "#3A1E1E") },
        };

        /// <summary>
        /// Asks ThemeManager to toggle this window and then reads its mode back. The brushes
        /// therefore follow what ThemeManager reports, not a flag flipped locally.
        /// </summary>
        private void ToggleTheme_Click(object sender, RoutedEventArgs e)
        {
            QUANOVIO.Shared.ThemeManager.ToggleWindow(this);
            ApplyTheme(QUANOVIO.Shared.ThemeManager.ForWindow(this));
        }

        // ================================================================
        // 主題 — 運行時覆寫 WPF 畫刷
        // ================================================================
        private void ApplyTheme(bool isLight)
        {
            // For each resource key in _lightOverrides, a new SolidColorBrush is built from the
            // Light or the Dark hex and replaces the window-level resource of that name.
            // ThemeCardBg has the same value in both columns, so it does not change on toggle.
            _isLight = isLight;
            foreach (var kvp in _lightOverrides)
            {
                string hex = isLight ? kvp.Value.Light : kvp.Value.Dark;
                Resources[kvp.Key] = new System.Windows.Media.SolidColorBrush(HexToColor(hex));
            }
            if (themeToggleButton != null)
            {
                QUANOVIO.Shared.ThemeManager.SetToggle(themeToggleButton, isLight);
                themeToggleButton.ToolTip = isLight
                    ? QUANOVIO.Shared.Lang.T("切換至黑色主題", "Switch to dark theme")
                    : QUANOVIO.Shared.Lang.T("切換至白色主題", "Switch to light theme");
            }
            // Chips hold brush objects fetched once through GetBrush, not live resource lookups.
            // Without this re-render they would keep the previous mode's colors.
            RenderGridChips();
            RenderLevelChips();
        }

        /// <summary>
        /// Converts a hex color string, such as the entries in _lightOverrides, into a WPF Color
        /// through ColorConverter and unboxes the result.
        /// </summary>
        private static System.Windows.Media.Color HexToColor(string hex)
            => (System.Windows.Media.Color)
               System.Windows.Media.ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// Falls back to a gray brush when the key is missing or its resource is not a
        /// SolidColorBrush, so callers always receive a non-null brush.
        /// </summary>
        private System.Windows.Media.SolidColorBrush GetBrush(string key)
        {
            return Resources[key] as System.Windows.Media.SolidColorBrush
                ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
        }

        /// <summary>
        /// 將狀態色票解析成當前主題下可讀的 Brush；其他色碼直接轉成 Brush。
        /// </summary>
        private System.Windows.Media.Brush StatusBrush(string name)
        {
            // The shared status color constants are matched by string value and replaced with the
            // current theme's brush, so a warning or error stays readable in both modes. Info and
            // blue share InfoBlue; success and green share SuccessGreen; warn and yellow share
            // WarningYellow. Any other string is parsed as a color and does not change with the
            // theme.
            if (name == COL_INFO    || name == COL_BLUE)   return GetBrush("InfoBlue");
            if (name == COL_SUCCESS || name == COL_GREEN)  return GetBrush("SuccessGreen");
            if (name == COL_WARN    || name == COL_YELLOW) return GetBrush("WarningYellow");
            if (name == COL_ERROR)                         return GetBrush("ErrorRed");
            return new System.Windows.Media.SolidColorBrush(HexToColor(name));
        }

        private void ShowStatus(TextBlock target, string text, string color)
        {
            // A null target is ignored, so callers can pass a status block that may be absent.
            if (target == null) return;
            target.Text = text;
            target.Foreground = StatusBrush(color);
        }

        private void ShowStatusAndNotify(TextBlock target, string text, string color)
        {
            ShowStatus(target, text, color);
            // The window keeps the full text while a shortened copy goes to Msg.Notify. Leading
            // whitespace and a leading check mark are removed first. Example: "✓ 3 grid(s) shown."
            // is notified as "3 grid(s) shown.".
            string message = (text ?? "").Trim();
            if (message.StartsWith("✓"))
                message = message.Substring(1).TrimStart();
            // Prefixes are tried in this order against the already-trimmed text, so at most one of
            // each is stripped. Any space after the Chinese colon stays in the message.
            foreach (string prefix in new[] { "完成：", "Done: " })
            {
                if (message.StartsWith(prefix))
                    message = message.Substring(prefix.Length);
            }
            QUANOVIO.Shared.Msg.Notify(this, message, "格線 / 標高 2D");
        }

        // ================================================================
        // 視圖清單
        // ================================================================
        /// <summary>在 UI Thread 拿 doc。</summary>
        private Document GetActiveDoc() => _uiApp.ActiveUIDocument?.Document;

        private void LoadViews()
        {
            try
            {
                var doc = GetActiveDoc();
                // With no active document the list is set to empty rather than left null. Lookups
                // in OpenFindViewWindow then resolve nothing instead of failing.
                if (doc == null) { _viewList = new List<ViewItem>(); return; }
                // Only these six view types enter the list, and templates are filtered out. A
                // finder pick of any other view, such as a 3D view or a sheet, later resolves to
                // nothing.
                var allowedTypes = new HashSet<ViewType>
                {
                    ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.EngineeringPlan,
                    ViewType.AreaPlan, ViewType.Section, ViewType.Elevation
                };
                // Each ViewItem stores the element id as a long from ElementIdHelper.GetValue. The
                // same value is later turned back into an ElementId with ElementIdHelper.Create
                // when the queued Revit work runs. Any exception during collection leaves an empty
                // list.
                _viewList = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate && allowedTypes.Contains(v.ViewType))
                    .Select(v => new ViewItem
                    {
                        Name           = v.Name,
                        ElementIdValue = ElementIdHelper.GetValue(v.Id),
                        ViewTypeName   = ViewItem.GetTypeName(v.ViewType),
                        ViewTypeOrder  = ViewItem.GetTypeOrder(v.ViewType),
                    }).ToList();
            }
            catch { _viewList = new List<ViewItem>(); }
        }

        /// <param name="singleSelect">單選模式：只取第一個選取的視圖</param>
        private void OpenFindViewWindow(bool singleSelect, Action<List<ViewItem>> onConfirm)
        {
            // Reloading here makes the id lookup below include views created or renamed since the
            // window opened.
            LoadViews(); // 確保視圖列表是最新的

            // A picker opened earlier but never confirmed would otherwise also fire on the next
            // confirmation, so its handler is detached first.
            if (_viewPickAction != null)
                QUANOVIO.ViewEdit.SelectionBroker.ViewsConfirmed -= _viewPickAction;

            // pickAction is declared as null first so the lambda can refer to itself. That lets it
            // unsubscribe on its first run, which makes each subscription fire once.
            Action pickAction = null;
            pickAction = () =>
            {
                QUANOVIO.ViewEdit.SelectionBroker.ViewsConfirmed -= pickAction;
                // The shared field is cleared only if it still points to this handler, so the
                // handler of a newer picker is not lost.
                if (_viewPickAction == pickAction) _viewPickAction = null;

                var selectedIds = QUANOVIO.ViewEdit.SelectionBroker.SelectedViewIds
                                  ?? new List<ElementId>();

                // Broker ids are mapped back to ViewItems by long value. Null ids and ids of views
                // outside _viewList are dropped, and results keep the broker's order.
                var idToViewItem = new Dictionary<long, ViewItem>();
                foreach (var vi in _viewList ?? new List<ViewItem>())
                    idToViewItem[vi.ElementIdValue] = vi;

                var results = new List<ViewItem>();
                foreach (var eid in selectedIds)
                {
                    if (eid == null) continue;
                    long val = ElementIdHelper.GetValue(eid);
                    if (idToViewItem.TryGetValue(val, out var vi))
                        results.Add(vi);
                }
                // In single-select mode only the first resolved view is kept.
                if (singleSelect && results.Count > 1)
                    results = results.Take(1).ToList();

                // Dispatcher.Invoke runs onConfirm on the window's dispatcher, so it can edit
                // target lists and controls whichever thread raises ViewsConfirmed.
                Dispatcher.Invoke(() => onConfirm(results));
            };
            _viewPickAction = pickAction;

            QUANOVIO.ViewEdit.SelectionBroker.ViewsConfirmed += pickAction;

            // The finder opens modeless and, when possible, is owned by the Revit main window
            // handle. A failure while setting the owner is ignored, and the window still opens.
            var win = new QUANOVIO.FindView.FindViewWindow(_uiApp, true, null, false);
            try { new WindowInteropHelper(win).Owner = _uiApp.MainWindowHandle; } catch { }
            win.Show();
        }

        private static bool IsElevationOrSectionView(ViewItem v)
        {
            // Compares against the translated type labels stored in ViewItem.ViewTypeName. It
            // therefore matches only when ViewItem.GetTypeName produced exactly these strings for
            // elevations and sections.
            return v != null &&
                   (v.ViewTypeName == QUANOVIO.Shared.Lang.T("立面圖", "Elevation") ||
                    v.ViewTypeName == QUANOVIO.Shared.Lang.T("剖面圖", "Section"));
        }

        private static bool IsPlanView(ViewType vt)
        {
            // Covers floor, ceiling, engineering and area plans, the four plan types that
            // LoadViews accepts. Section and elevation count as non-plan.
            return vt == ViewType.FloorPlan ||
                   vt == ViewType.CeilingPlan ||
                   vt == ViewType.EngineeringPlan ||
                   vt == ViewType.AreaPlan;
        }

        private string FormatPoint(XYZ p)
        {
            // Each coordinate is formatted with ProjUnits.Len and right-aligned in a ten-character
            // field, so the start and end columns line up in the lists.
            return $"X:{QUANOVIO.Shared.ProjUnits.Len(p.X, true),10}  Y:{QUANOVIO.Shared.ProjUnits.Len(p.Y, true),10}";
        }

        // ================================================================
        // 標高 — 按鈕處理器
        // ================================================================
        private void SwitchLevelsToViewSpecific_Click(object sender, RoutedEventArgs e)
        {
            // Queues the switch for the active view. Nothing has to be read from the window first,
            // so the method group is stored directly.
            _handler.PendingAction = SwitchLevelsToViewSpecific;
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        private void SwitchLevelsToModel_Click(object sender, RoutedEventArgs e)
        {
            // Queues SwitchLevelsToModel for the active view.
            _handler.PendingAction = SwitchLevelsToModel;
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        private void LoadLevelEndStatus_Click(object sender, RoutedEventArgs e)
        {
            // Queues a read-only refresh of the level end status grid for the active view.
            _handler.PendingAction = LoadLevelEndStatus;
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        /// <summary>
        /// Opens the picker in single-select mode; the chosen view goes to OnLevelSourcePicked.
        /// </summary>
        private void PickLevelSource_Click(object sender, RoutedEventArgs e)
            => OpenFindViewWindow(true, OnLevelSourcePicked);

        private void CaptureLevelSource()
        {
            // Guards against capturing before a source is chosen, because the Revit-side capture
            // reads _levelFormatSource.ElementIdValue.
            if (_levelFormatSource == null)
            {
                ShowStatus(levelPickStatusText,
                    Shared.Lang.T("請先選取格式來源視圖", "Please pick a format source view first"), COL_WARN);
                return;
            }
            _handler.PendingAction = CaptureLevelSourceInRevit;
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        /// <summary>
        /// Opens the picker in multi-select mode; AddLevelTargets keeps only elevation and section
        /// views.
        /// </summary>
        private void AddLevelTargets_Click(object sender, RoutedEventArgs e)
            => OpenFindViewWindow(false, AddLevelTargets);

        private void ClearLevelTargets_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the targets also disables Apply through UpdateLevelApplyButton.
            _levelTargetViews.Clear();
            RenderLevelChips();
            UpdateLevelApplyButton();
        }

        private void RenderLevelChips()
        {
            // Rebuilds the whole panel from _levelTargetViews on each call. The null check lets
            // this run even when the panel field is not set.
            if (levelViewChipsPanel == null) return;
            levelViewChipsPanel.Children.Clear();
            foreach (var v in _levelTargetViews)
            {
                // captured pins this iteration's ViewItem for the close handler, which removes
                // that exact object and re-renders.
                var captured = v;
                var closeBtn = new System.Windows.Controls.Button
                {
                    Content          = "X",
                    BorderThickness  = new Thickness(0),
                    Background       = System.Windows.Media.Brushes.Transparent,
                    Foreground       = GetBrush("ThemePlaceholder"),
                    Padding          = new Thickness(4, 0, 0, 0),
                    Cursor           = System.Windows.Input.Cursors.Hand,
                    FontSize         = 10,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                closeBtn.Click += (_, __) =>
                {
                    _levelTargetViews.Remove(captured);
                    RenderLevelChips();
                    UpdateLevelApplyButton();
                };

                var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                content.Children.Add(new TextBlock
                {
                    Text       = v.Name,
                    FontSize   = 11,
                    Foreground = GetBrush("ThemeForegroundSecondary"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    MaxWidth       = 160,
                    TextTrimming   = TextTrimming.CharacterEllipsis,
                    ToolTip        = v.Name,
                });
                content.Children.Add(closeBtn);

                // Every brush is taken from the current resources at build time, which is why
                // ApplyTheme re-renders the chips.
                levelViewChipsPanel.Children.Add(new Border
                {
                    Background       = GetBrush("ThemeControlBg"),
                    BorderBrush      = GetBrush("ThemeBorder"),
                    BorderThickness  = new Thickness(1),
                    CornerRadius     = new CornerRadius(12),
                    Margin           = new Thickness(3),
                    Padding          = new Thickness(8, 3, 4, 3),
                    Child            = content,
                    ToolTip          = v.ViewTypeName + "  " + v.Name,
                });
            }

            // With no targets, a muted hint replaces the chips so the panel is never blank.
            if (_levelTargetViews.Count == 0)
            {
                levelViewChipsPanel.Children.Add(new TextBlock
                {
                    Text       = Shared.Lang.T("請選取一至多個平面圖或立面圖", "Pick 1..n plan or elevation views"),
                    Foreground = GetBrush("ThemeForegroundMuted"),
                    FontSize   = 11,
                    Margin     = new Thickness(4),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                });
            }
        }

        private void UpdateLevelApplyButton()
        {
            // Apply is enabled only when a capture produced at least one level and at least one
            // target is listed. Capture, add, clear and chip removal all call this method.
            applyLevelViewsButton.IsEnabled = _capturedLevelData != null &&
                                              _capturedLevelData.Count > 0 &&
                                              _levelTargetViews.Count > 0;
        }

        private void ApplyLevels_Click(object sender, RoutedEventArgs e)
        {
            // Same two conditions as UpdateLevelApplyButton, reported as warnings in the summary
            // line.
            if (_capturedLevelData == null || _capturedLevelData.Count == 0)
                { ShowStatus(levelSummaryText, Shared.Lang.T("未捕捉格線", "Nothing captured yet"), COL_WARN); return; }
            if (_levelTargetViews.Count == 0)
                { ShowStatus(levelSummaryText, Shared.Lang.T("未加入任何目標視圖", "No target views added"), COL_WARN); return; }

            // Targets, captured data, direction and source name are copied into locals now, so
            // edits in the window between queuing and execution cannot change the queued work. The
            // dictionary copy is shallow: its GridSpan objects are shared with the field.
            var targets      = _levelTargetViews.ToList();
            var data         = new Dictionary<string, GridSpan>(_capturedLevelData);
            var direction    = _capturedLevelDirection;
            var sourceName   = _capturedLevelSourceName;
            // The checkbox state becomes the symmetric flag of ApplyLevelsToViews.
            bool symmetric   = levelUseBubblesCheckBox != null && levelUseBubblesCheckBox.IsChecked == true;

            _handler.PendingAction = uiApp => ApplyLevelsToViews(uiApp, targets, data, direction, symmetric, sourceName);
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        // ================================================================
        // 偵測立面視圖的剖面方向
        // ================================================================
        private XYZ GetViewRightDirection(View view, List<Level> levels)
        {
            // The first level whose in-view curve is a non-degenerate Line gives the direction,
            // with view-specific curves tried before model curves; a level that throws is skipped.
            // If no level qualifies, view.RightDirection is used. NormalizeTo2D turns any result,
            // including null, into a horizontal unit vector.
            XYZ dir = null;
            // 方法1：從標高在視圖中的曲線推導方向向量
            foreach (var lvl in levels)
            {
                try
                {
                    DatumPlane datum = lvl;
                    var crvs = datum.GetCurvesInView(DatumExtentType.ViewSpecific, view);
                    if (crvs == null || crvs.Count == 0)
                        crvs = datum.GetCurvesInView(DatumExtentType.Model, view);
                    if (crvs != null && crvs.Count > 0 && crvs[0] is Line l)
                    {
                        // The order of the curve's two ends does not matter, since NormalizeTo2D
                        // folds a vector and its opposite into the same result.
                        var d = l.GetEndPoint(1) - l.GetEndPoint(0);
                        if (d.GetLength() > 1e-9) { dir = d; break; }
                    }
                }
                catch { }
            }
            // 方法2：回退 view.RightDirection
            if (dir == null)
            {
                try { dir = view.RightDirection; } catch { }
            }
            return NormalizeTo2D(dir);
        }

        /// <summary>
        /// 將方向向量正規化至 2D（Z=0），並統一朝 +X 側（X 為 0 時朝 +Y）。
        /// </summary>
        private XYZ NormalizeTo2D(XYZ dir)
        {
            // Z is dropped, the rest is normalized, and the sign is chosen so X is positive, or Y
            // when X is zero. Example: (-3, 4, 5) flattens to (-3, 4, 0), normalizes to (-0.6,
            // 0.8, 0) and is negated to (0.6, -0.8, 0); (0, -2, 0) becomes (0, 1, 0). Null or
            // vertical input gives BasisX.
            if (dir == null) return XYZ.BasisX; // fallback
            var flat = new XYZ(dir.X, dir.Y, 0.0);
            if (flat.GetLength() < 1e-9) return XYZ.BasisX;
            flat = flat.Normalize();
            if (flat.X < -1e-9 || (Math.Abs(flat.X) < 1e-9 && flat.Y < 0))
                flat = flat.Negate();
            return flat;
        }

        // ================================================================
        // 找出在視圖中與 panelDir 近乎垂直的格線
        // ================================================================
        /// <summary>
        /// 回傳 Dictionary { gridName → 格線起點 }，只收與 panelDir 近乎垂直的格線。
        /// </summary>
        private Dictionary<string, XYZ> GetOrderedGridNames(
            Document doc, View sourceView, XYZ panelDir)
        {
            // Keeps only grids whose in-view line is within the 0.1 dot tolerance of perpendicular
            // to panelDir, about 5.7 degrees, so each kept grid marks one position along panelDir.
            // Example: with panelDir (1, 0, 0), a grid along (0, 1, 0) is kept and one along (0.2,
            // 0.98, 0) is dropped.
            var result = new Dictionary<string, XYZ>();
            foreach (var grid in GetGrids(doc, sourceView))
            {
                try
                {
                    DatumPlane datum = grid;
                    IList<Curve> crvs = null;
                    // Model curves are tried before view-specific ones here, the reverse of
                    // GetLevels. Either kind gives a line whose first end point is stored.
                    try { crvs = datum.GetCurvesInView(DatumExtentType.Model, sourceView); } catch { }
                    if (crvs == null || crvs.Count == 0)
                    {
                        try { crvs = datum.GetCurvesInView(DatumExtentType.ViewSpecific, sourceView); } catch { }
                    }
                    if (crvs == null || crvs.Count == 0) continue;
                    if (!(crvs[0] is Line l)) continue;

                    var gridDir = l.GetEndPoint(1) - l.GetEndPoint(0);
                    if (gridDir.GetLength() < 1e-9) continue;
                    gridDir = gridDir.Normalize();

                    if (Math.Abs(gridDir.DotProduct(panelDir)) > 0.1) continue;

                    // When two grids share a name, the first one seen keeps the entry. The stored
                    // point is used only through its projection on panelDir, and on a nearly
                    // perpendicular grid any point gives nearly the same projection.
                    if (!result.ContainsKey(grid.Name))
                        result[grid.Name] = l.GetEndPoint(0);
                }
                catch { }
            }
            return result;
        }

        /// <summary>沿 dir 找出最近的格線，並記錄與該格線的帶號距離。</summary>
        private NearestGrid FindNearestGrid(XYZ point, XYZ dir, Dictionary<string, XYZ> grids)
        {
            // Only projections on dir are compared, so distance along the other axes does not
            // matter. Offset is the point's projection minus the grid's, so its sign keeps the
            // side. Example: dir (1, 0, 0), point at X = 12, grids A at X = 0 and B at X = 10 give
            // distances 12 and 2, so B wins with offset +2. With no grids the name stays null and
            // the offset 0; on a tie the first grid enumerated is kept.
            string nearestName = null;
            double bestDist = double.MaxValue;
            double offset = 0.0;
            double pointProj = point.DotProduct(dir);
            foreach (var kvp in grids)
            {
                double gridProj = kvp.Value.DotProduct(dir);
                double dist = Math.Abs(pointProj - gridProj);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    nearestName = kvp.Key;
                    offset = pointProj - gridProj;
                }
            }
            return new NearestGrid { GridName = nearestName, Offset = offset };
        }

        private Line GetDatumLine(DatumPlane datum, View view)
        {
            // Returns the datum's first in-view curve as a Line, preferring model extents. It
            // returns null when there is no curve, when both lookups throw, or when the curve is
            // not straight.
            IList<Curve> crvs = null;
            try { crvs = datum.GetCurvesInView(DatumExtentType.Model, view); } catch { }
            if (crvs == null || crvs.Count == 0)
            {
                try { crvs = datum.GetCurvesInView(DatumExtentType.ViewSpecific, view); } catch { }
            }
            if (crvs == null || crvs.Count == 0) return null;
            return crvs[0] as Line;
        }

        /// <summary>
        /// 依錨定格線位置 + 偏移量，求出在目標線上的對應點。
        /// </summary>
        private XYZ ProjectToGrid(NearestGrid anchor, XYZ origin, XYZ lineDir, double dot,
            XYZ panelDir, Dictionary<string, XYZ> grids)
        {
            // Finds t so that origin + lineDir·t projects onto panelDir at the grid's projection
            // plus the offset. That projection grows by dot for each unit of t, so t = (gridProj +
            // offset − originProj) / dot. Example: panelDir (1, 0, 0), origin (5, 0, 3), lineDir
            // (1, 0, 0), dot 1, grid at X = 10 and offset 2 give t = 7 and the point (12, 0, 3). A
            // missing anchor name gives null.
            if (anchor.GridName == null) return null;
            if (!grids.TryGetValue(anchor.GridName, out XYZ gridPoint)) return null;
            double t = (gridPoint.DotProduct(panelDir) + anchor.Offset - origin.DotProduct(panelDir)) / dot;
            return origin + lineDir.Multiply(t);
        }

        private static double SignedWidth(double a, double b)
        {
            // Returns the magnitude of b with the sign of a; a value of zero for a counts as
            // positive. Example: SignedWidth(-1.5, 2) is -2 and SignedWidth(2, -1.5) is 1.5.
            double abs = Math.Abs(b);
            return a < 0 ? -abs : abs;
        }

        // ================================================================
        // 標高清單 — 顯示 / 隱藏 / 軸號
        // ================================================================
        private void RefreshLevelList_Click(object sender, RoutedEventArgs e)
        {
            // The current selection is saved as id values before queuing, so LoadLevelList can
            // reselect the same levels after it replaces the list items.
            var selectedIds = levelList.SelectedItems.Cast<LevelItem>()
                .Select(l => l.ElementIdValue).ToHashSet();
            _handler.PendingAction = uiApp => LoadLevelList(uiApp, selectedIds);
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        private void ShowLevels_Click(object sender, RoutedEventArgs e) => SetLevelVisibility(true);
        private void HideLevels_Click(object sender, RoutedEventArgs e) => SetLevelVisibility(false);

        private void SetLevelVisibility(bool visible)
        {
            // Ids and the count are captured on the UI side. The count is the number selected and
            // is reported as is, even when some ids no longer resolve.
            var selected = levelList.SelectedItems.Cast<LevelItem>().ToList();
            if (selected.Count == 0)
            {
                ShowStatus(levelCountStatusText, Shared.Lang.T("請先選取標高", "Select levels first"), COL_WARN);
                return;
            }
            var ids = selected.Select(l => l.ElementIdValue).ToList();
            int count = selected.Count;
            _handler.PendingAction = uiApp => SetLevelVisibilityInRevit(uiApp, ids, visible, count);
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        /// <summary>
        /// The four bubble buttons differ only in the datum end and the show flag.
        /// </summary>
        private void ShowLevelEnd0Bubble_Click(object sender, RoutedEventArgs e) => SetLevelBubbles(DatumEnds.End0, true);
        private void HideLevelEnd0Bubble_Click(object sender, RoutedEventArgs e) => SetLevelBubbles(DatumEnds.End0, false);
        private void ShowLevelEnd1Bubble_Click(object sender, RoutedEventArgs e) => SetLevelBubbles(DatumEnds.End1, true);
        private void HideLevelEnd1Bubble_Click(object sender, RoutedEventArgs e) => SetLevelBubbles(DatumEnds.End1, false);

        private void SetLevelBubbles(DatumEnds end, bool show)
        {
            // Same selection guard and capture as SetLevelVisibility, with the end and show flag
            // passed through to the Revit-side method.
            var selected = levelList.SelectedItems.Cast<LevelItem>().ToList();
            if (selected.Count == 0)
            {
                ShowStatus(levelCountStatusText, Shared.Lang.T("請先選取標高", "Select levels first"), COL_WARN);
                return;
            }
            var ids = selected.Select(l => l.ElementIdValue).ToList();
            int count = selected.Count;
            _handler.PendingAction = uiApp => SetLevelBubblesInRevit(uiApp, ids, end, show, count);
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        // ================================================================
        // DatumPlane 端點模式
        // ================================================================
        private bool IsAnyEndModel(DatumPlane datum, View view)
        {
            // True when at least one end uses model extents. Any API error reads as false, so
            // CaptureLevelSourceInRevit leaves that datum as it is.
            try { return datum.GetDatumExtentTypeInView(DatumEnds.End0, view) == DatumExtentType.Model
                     || datum.GetDatumExtentTypeInView(DatumEnds.End1, view) == DatumExtentType.Model; }
            catch { return false; }
        }

        private bool SetDatumEndsViewSpecific(DatumPlane datum, View view)
        {
            // Returns true only when it issued the change, which callers count as switched. Both
            // ends already view-specific, or an exception, returns false. It writes to the
            // document, so callers run it inside a started transaction.
            try
            {
                if (datum.GetDatumExtentTypeInView(DatumEnds.End0, view) == DatumExtentType.ViewSpecific &&
                    datum.GetDatumExtentTypeInView(DatumEnds.End1, view) == DatumExtentType.ViewSpecific)
                    return false;
                datum.SetDatumExtentType(DatumEnds.End0, view, DatumExtentType.ViewSpecific);
                datum.SetDatumExtentType(DatumEnds.End1, view, DatumExtentType.ViewSpecific);
                return true;
            }
            catch { return false; }
        }

        private bool SetDatumEndsModel(DatumPlane datum, View view)
        {
            // Mirror of SetDatumEndsViewSpecific toward model extents, with the same return rule:
            // true only when it issued the change.
            try
            {
                if (datum.GetDatumExtentTypeInView(DatumEnds.End0, view) == DatumExtentType.Model &&
                    datum.GetDatumExtentTypeInView(DatumEnds.End1, view) == DatumExtentType.Model)
                    return false;
                datum.SetDatumExtentType(DatumEnds.End0, view, DatumExtentType.Model);
                datum.SetDatumExtentType(DatumEnds.End1, view, DatumExtentType.Model);
                return true;
            }
            catch { return false; }
        }

        private string GetEndStatus(DatumPlane datum, DatumEnds end, View view)
        {
            // Any extent other than ViewSpecific is shown as 3D; an API error gives "?".
            try { return datum.GetDatumExtentTypeInView(end, view) == DatumExtentType.ViewSpecific
                     ? QUANOVIO.Shared.Lang.T("2D", "2D") : QUANOVIO.Shared.Lang.T("3D", "3D"); }
            catch { return "?"; }
        }

        private List<Level> GetLevels(Document doc, View view)
        {
            // Tests every level in the document and keeps it when it has any curve in the view,
            // checking view-specific curves before model curves. A level whose test throws is left
            // out.
            return new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>().Where(lv =>
            {
                try
                {
                    DatumPlane datum = lv;
                    var crvs  = datum.GetCurvesInView(DatumExtentType.ViewSpecific, view);
                    if (crvs != null && crvs.Count > 0) return true;
                    var crvs2 = datum.GetCurvesInView(DatumExtentType.Model, view);
                    return crvs2 != null && crvs2.Count > 0;
                }
                catch { return false; }
            }).ToList();
        }

        private void GetLevelEndpoints(Level lv, View view, out XYZ endpoint0, out XYZ endpoint1)
        {
            // Both outputs start null and stay null when there is no curve or the API throws;
            // LoadLevelList shows null as "?".
            endpoint0 = null;
            endpoint1 = null;
            try
            {
                DatumPlane datum = lv;
                var crvs = datum.GetCurvesInView(DatumExtentType.ViewSpecific, view);
                if (crvs == null || crvs.Count == 0)
                    crvs = datum.GetCurvesInView(DatumExtentType.Model, view);
                if (crvs != null && crvs.Count > 0)
                {
                    endpoint0 = crvs[0].GetEndPoint(0);
                    endpoint1 = crvs[0].GetEndPoint(1);
                }
            }
            catch { }
        }

        // ================================================================
        // 格線 — 按鈕處理器
        // ================================================================
        private void SwitchGridsToViewSpecific_Click(object sender, RoutedEventArgs e)
        {
            // Queues SwitchGridsToViewSpecific for the active view.
            _handler.PendingAction = SwitchGridsToViewSpecific;
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        private void SwitchGridsToModel_Click(object sender, RoutedEventArgs e)
        {
            // Queues SwitchGridsToModel for the active view.
            _handler.PendingAction = SwitchGridsToModel;
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        private void LoadGridEndStatus_Click(object sender, RoutedEventArgs e)
        {
            // Queues a refresh of the grid end status grid for the active view.
            _handler.PendingAction = LoadGridEndStatus;
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        /// <summary>
        /// Opens the picker in single-select mode; the chosen view goes to OnGridSourcePicked.
        /// </summary>
        private void PickGridSource_Click(object sender, RoutedEventArgs e)
            => OpenFindViewWindow(true, OnGridSourcePicked);

        private void CaptureGridSource()
        {
            // Guards against capturing before a source is chosen, because CaptureGridSourceInRevit
            // reads _gridFormatSource.ElementIdValue.
            if (_gridFormatSource == null)
            {
                ShowStatus(gridPickStatusText,
                    Shared.Lang.T("請先選取格式來源視圖", "Please pick a format source view first"), COL_WARN);
                return;
            }
            _handler.PendingAction = CaptureGridSourceInRevit;
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        /// <summary>
        /// Unlike the level picker, any picked view is accepted here; plan versus non-plan is
        /// checked only at apply time.
        /// </summary>
        private void AddGridTargets_Click(object sender, RoutedEventArgs e)
            => OpenFindViewWindow(false, AddGridTargets);

        private void ClearGridTargets_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the targets also disables Apply through UpdateGridApplyButton.
            _gridTargetViews.Clear();
            RenderGridChips();
            UpdateGridApplyButton();
        }

        private void RenderGridChips()
        {
            // Same chip layout and close behavior as RenderLevelChips, built from
            // _gridTargetViews.
            gridViewChipsPanel.Children.Clear();
            foreach (var v in _gridTargetViews)
            {
                var captured = v;
                var closeBtn = new System.Windows.Controls.Button
                {
                    Content          = "X",
                    BorderThickness  = new Thickness(0),
                    Background       = System.Windows.Media.Brushes.Transparent,
                    Foreground       = GetBrush("ThemePlaceholder"),
                    Padding          = new Thickness(4, 0, 0, 0),
                    Cursor           = System.Windows.Input.Cursors.Hand,
                    FontSize         = 10,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                closeBtn.Click += (_, __) =>
                {
                    _gridTargetViews.Remove(captured);
                    RenderGridChips();
                    UpdateGridApplyButton();
                };

                var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                content.Children.Add(new TextBlock
                {
                    Text       = v.Name,
                    FontSize   = 11,
                    Foreground = GetBrush("ThemeForegroundSecondary"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    MaxWidth       = 160,
                    TextTrimming   = TextTrimming.CharacterEllipsis,
                    ToolTip        = v.Name,
                });
                content.Children.Add(closeBtn);

                gridViewChipsPanel.Children.Add(new Border
                {
                    Background       = GetBrush("ThemeControlBg"),
                    BorderBrush      = GetBrush("ThemeBorder"),
                    BorderThickness  = new Thickness(1),
                    CornerRadius     = new CornerRadius(12),
                    Margin           = new Thickness(3),
                    Padding          = new Thickness(8, 3, 4, 3),
                    Child            = content,
                    ToolTip          = v.ViewTypeName + "  " + v.Name,
                });
            }

            if (_gridTargetViews.Count == 0)
            {
                gridViewChipsPanel.Children.Add(new TextBlock
                {
                    Text       = Shared.Lang.T("請選取一至多個平面圖或立面圖", "Pick 1..n plan or elevation views"),
                    Foreground = GetBrush("ThemeForegroundMuted"),
                    FontSize   = 11,
                    Margin     = new Thickness(4),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                });
            }
        }

        private void UpdateGridApplyButton()
        {
            // Apply is enabled only when at least one grid curve was captured and at least one
            // target is listed.
            applyGridViewsButton.IsEnabled = _capturedGridCurves != null &&
                                             _capturedGridCurves.Count > 0 &&
                                             _gridTargetViews.Count > 0;
        }

        private void ApplyGrids_Click(object sender, RoutedEventArgs e)
        {
            if (_capturedGridCurves == null || _capturedGridCurves.Count == 0)
                { ShowStatus(gridApplyStatusText, Shared.Lang.T("未捕捉格線", "Nothing captured yet"), COL_WARN); return; }
            if (_gridTargetViews.Count == 0)
                { ShowStatus(gridApplyStatusText, Shared.Lang.T("未加入任何目標視圖", "No target views added"), COL_WARN); return; }

            // The same snapshot approach as ApplyLevels_Click. When the bubble checkbox is off, or
            // nothing was captured, an empty dictionary is passed, and ApplyGridsToViews then
            // leaves bubbles unchanged.
            var targets      = _gridTargetViews.ToList();
            var curves       = new Dictionary<string, Curve>(_capturedGridCurves);
            var sourceName   = _capturedGridSourceName;
            bool sourceIsPlan = _capturedGridSourceIsPlan;
            bool useBubbles  = useBubblesCheckBox != null && useBubblesCheckBox.IsChecked == true;
            var bubbles      = useBubbles && _capturedGridBubbles != null
                ? new Dictionary<string, bool[]>(_capturedGridBubbles)
                : new Dictionary<string, bool[]>();

            _handler.PendingAction = uiApp => ApplyGridsToViews(uiApp, targets, curves, bubbles, sourceIsPlan, sourceName);
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        // ================================================================
        // 格線清單 — 顯示 / 隱藏 / 軸號
        // ================================================================
        private void RefreshGridList_Click(object sender, RoutedEventArgs e)
        {
            // Saves the selection by id value so LoadGridList can restore it after rebuilding the
            // list.
            var selectedIds = gridSelectionList.SelectedItems.Cast<GridItem>()
                .Select(g => g.ElementIdValue).ToHashSet();
            _handler.PendingAction = uiApp => LoadGridList(uiApp, selectedIds);
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        private void ShowGrids_Click(object sender, RoutedEventArgs e) => SetGridVisibility(true);
        private void HideGrids_Click(object sender, RoutedEventArgs e) => SetGridVisibility(false);

        private void SetGridVisibility(bool visible)
        {
            // Captures ids and the selection count for the queued work; the count is reported even
            // for ids that no longer resolve.
            var selected = gridSelectionList.SelectedItems.Cast<GridItem>().ToList();
            if (selected.Count == 0)
            {
                ShowStatus(gridStatusText, Shared.Lang.T("請先選取格線", "Select grids first"), COL_WARN);
                return;
            }
            var ids = selected.Select(g => g.ElementIdValue).ToList();
            int count = selected.Count;
            _handler.PendingAction = uiApp => SetGridVisibilityInRevit(uiApp, ids, visible, count);
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        /// <summary>
        /// The four grid bubble buttons differ only in the datum end and the show flag.
        /// </summary>
        private void ShowGridEnd0Bubble_Click(object sender, RoutedEventArgs e) => SetGridBubbles(DatumEnds.End0, true);
        private void HideGridEnd0Bubble_Click(object sender, RoutedEventArgs e) => SetGridBubbles(DatumEnds.End0, false);
        private void ShowGridEnd1Bubble_Click(object sender, RoutedEventArgs e) => SetGridBubbles(DatumEnds.End1, true);
        private void HideGridEnd1Bubble_Click(object sender, RoutedEventArgs e) => SetGridBubbles(DatumEnds.End1, false);

        private void SetGridBubbles(DatumEnds end, bool show)
        {
            // Same selection guard as SetGridVisibility, passing the end and show flag through.
            var selected = gridSelectionList.SelectedItems.Cast<GridItem>().ToList();
            if (selected.Count == 0)
            {
                ShowStatus(gridStatusText, Shared.Lang.T("請先選取格線", "Select grids first"), COL_WARN);
                return;
            }
            var ids = selected.Select(g => g.ElementIdValue).ToList();
            int count = selected.Count;
            _handler.PendingAction = uiApp => SetGridBubblesInRevit(uiApp, ids, end, show, count);
            Shared.SafeEvent.RaiseQueued(_exEvent);
        }

        // ================================================================
        // Grid 端點模式
        // ================================================================
        private bool IsAnyEndModel(Grid grid, View view)
        {
            // These Grid overloads repeat the DatumPlane ones. Calls that pass a Grid bind here,
            // while levels cast to DatumPlane bind to the earlier overloads.
            try
            {
                DatumPlane datum = grid;
                return datum.GetDatumExtentTypeInView(DatumEnds.End0, view) == DatumExtentType.Model
                    || datum.GetDatumExtentTypeInView(DatumEnds.End1, view) == DatumExtentType.Model;
            }
            catch { return false; }
        }

        private bool SetDatumEndsViewSpecific(Grid grid, View view)
        {
            // Returns true only when it changed an end; both ends already view-specific, or an
            // exception, returns false.
            try
            {
                DatumPlane datum = grid;
                if (datum.GetDatumExtentTypeInView(DatumEnds.End0, view) == DatumExtentType.ViewSpecific &&
                    datum.GetDatumExtentTypeInView(DatumEnds.End1, view) == DatumExtentType.ViewSpecific)
                    return false;
                datum.SetDatumExtentType(DatumEnds.End0, view, DatumExtentType.ViewSpecific);
                datum.SetDatumExtentType(DatumEnds.End1, view, DatumExtentType.ViewSpecific);
                return true;
            }
            catch { return false; }
        }

        private bool SetDatumEndsModel(Grid grid, View view)
        {
            // Returns true only when it changed an end to model extents; both ends already model,
            // or an exception, returns false.
            try
            {
                DatumPlane datum = grid;
                if (datum.GetDatumExtentTypeInView(DatumEnds.End0, view) == DatumExtentType.Model &&
                    datum.GetDatumExtentTypeInView(DatumEnds.End1, view) == DatumExtentType.Model)
                    return false;
                datum.SetDatumExtentType(DatumEnds.End0, view, DatumExtentType.Model);
                datum.SetDatumExtentType(DatumEnds.End1, view, DatumExtentType.Model);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 把來源曲線的端點投影到目標視圖中的基準線上，得到新的 2D 曲線。
        /// </summary>
        private Curve ProjectCurveOntoDatum(DatumPlane datum, View view, Curve source)
        {
            // Projects both source end points onto the infinite line through the target datum's
            // first in-view curve, which is tried as model extents first. The target keeps its own
            // position and takes only its extent from the source. Example: target (0,0,0)–(10,0,0)
            // and source (2,5,0)–(8,5,0) give t 2 and 8, so the new line is (2,0,0)–(8,0,0). A
            // null source or no target curve gives null.
            if (source == null) return null;
            IList<Curve> crvs = null;
            try { crvs = datum.GetCurvesInView(DatumExtentType.Model, view); } catch { }
            if (crvs == null || crvs.Count == 0)
            {
                try { crvs = datum.GetCurvesInView(DatumExtentType.ViewSpecific, view); } catch { }
            }
            if (crvs == null || crvs.Count == 0) return null;

            var targetLine = crvs[0] as Line;
            var sourceLine = source as Line;
            // When either curve is not a Line, the source is returned unchanged and written as it
            // is.
            if (targetLine == null || sourceLine == null) return source;

            var origin = targetLine.GetEndPoint(0);
            var dir    = targetLine.GetEndPoint(1) - origin;
            if (dir.GetLength() < 1e-9) return null;
            dir = dir.Normalize();

            var s0 = sourceLine.GetEndPoint(0);
            var s1 = sourceLine.GetEndPoint(1);
            double t0 = (s0 - origin).DotProduct(dir);
            double t1 = (s1 - origin).DotProduct(dir);
            var p0 = origin + dir.Multiply(t0);
            var p1 = origin + dir.Multiply(t1);
            // Ends closer than 1e-6, as with a source running across the target line, give null,
            // which callers count as invalid or failed.
            if (p0.DistanceTo(p1) < 1e-6) return null;
            return Line.CreateBound(p0, p1);
        }

        private string GetEndStatus(Grid grid, DatumEnds end, View view)
        {
            // Same labels as the DatumPlane overload: 2D for view-specific, 3D otherwise, "?" when
            // the API throws.
            try { return ((DatumPlane)grid).GetDatumExtentTypeInView(end, view) == DatumExtentType.ViewSpecific
                     ? QUANOVIO.Shared.Lang.T("2D", "2D") : QUANOVIO.Shared.Lang.T("3D", "3D"); }
            catch { return "?"; }
        }

        private List<Grid> GetGrids(Document doc, View view)
        {
            // Same membership test as GetLevels, applied to all grids: any view-specific or model
            // curve in the view counts, and a grid whose test throws is left out.
            return new FilteredElementCollector(doc).OfClass(typeof(Grid))
                .Cast<Grid>().Where(g =>
            {
                try
                {
                    DatumPlane datum = g;
                    var crvs  = datum.GetCurvesInView(DatumExtentType.ViewSpecific, view);
                    if (crvs != null && crvs.Count > 0) return true;
                    var crvs2 = datum.GetCurvesInView(DatumExtentType.Model, view);
                    return crvs2 != null && crvs2.Count > 0;
                }
                catch { return false; }
            }).ToList();
        }

        // ================================================================
        // Revit 端工作 — 標高
        // ================================================================
        private void SwitchLevelsToViewSpecific(UIApplication uiApp)
        {
            // Runs when the external event executes. It switches all levels found in the active
            // view to view-specific extents in one transaction and reports switched against total.
            // Levels already 2D count in the total but not as switched.
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return;
                var doc  = uiDoc.Document;
                var view = uiDoc.ActiveView;
                if (view == null) return;

                var levels = GetLevels(doc, view);
                if (levels.Count == 0)
                {
                    // Status text is posted with BeginInvoke onto the window's dispatcher rather
                    // than set directly from the Revit callback.
                    Dispatcher.BeginInvoke(new Action(() =>
                        ShowStatus(levelStatusText,
                            Shared.Lang.T("目前視圖中沒有標高", "No levels in the active view"), COL_WARN)));
                    return;
                }

                int switched = 0;
                using (var tx = new Transaction(doc, "Levels to View-Specific"))
                {
                    tx.Start();
                    foreach (var lv in levels)
                        if (SetDatumEndsViewSpecific((DatumPlane)lv, view)) switched++;
                    // Any exception while switching or committing reaches the catch below, and its
                    // message is shown with the error color.
                    TxCheck.CommitOrThrow(tx);
                }

                int total = levels.Count;
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatusAndNotify(levelStatusText,
                        Shared.Lang.T($"共 {total} 條，已切換 {switched} 條為 2D",
                                      $"Switched {switched} of {total} to 2D"),
                        COL_INFO)));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(levelStatusText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        /// <summary>
        /// Mirror of SwitchLevelsToViewSpecific toward model extents. It reports to
        /// levelApplyStatusText and uses the yellow status color.
        /// </summary>
        private void SwitchLevelsToModel(UIApplication uiApp)
        {
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return;
                var doc  = uiDoc.Document;
                var view = uiDoc.ActiveView;
                if (view == null) return;

                var levels = GetLevels(doc, view);
                if (levels.Count == 0)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                        ShowStatus(levelApplyStatusText,
                            Shared.Lang.T("目前視圖中沒有標高", "No levels in the active view"), COL_WARN)));
                    return;
                }

                int switched = 0;
                using (var tx = new Transaction(doc, "Levels to Model"))
                {
                    tx.Start();
                    foreach (var lv in levels)
                        if (SetDatumEndsModel((DatumPlane)lv, view)) switched++;
                    TxCheck.CommitOrThrow(tx);
                }

                int total = levels.Count;
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatusAndNotify(levelApplyStatusText,
                        Shared.Lang.T($"共 {total} 條，已切換 {switched} 條為 3D",
                                      $"Switched {switched} of {total} to 3D"),
                        COL_YELLOW)));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(levelApplyStatusText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        private void LoadLevelEndStatus(UIApplication uiApp)
        {
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return;
                var doc  = uiDoc.Document;
                var view = uiDoc.ActiveView;
                if (view == null) return;

                // One row per level in the view, sorted by name with NaturalSortComparer, each end
                // shown as 2D, 3D or "?".
                var rows = GetLevels(doc, view)
                    .OrderBy(lv => lv.Name, new NaturalSortComparer())
                    .Select(lv => new EndStatusRecord
                    {
                        Name       = lv.Name,
                        End0Status = GetEndStatus(lv, DatumEnds.End0, view),
                        End1Status = GetEndStatus(lv, DatumEnds.End1, view),
                    })
                    .ToList();

                Dispatcher.BeginInvoke(new Action(() => levelStatusList.ItemsSource = rows));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(levelStatusText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        private void OnLevelSourcePicked(List<ViewItem> results)
        {
            // Takes the first elevation or section view among the results; any other type is
            // rejected with a warning and the earlier source is kept.
            var source = results.FirstOrDefault(IsElevationOrSectionView);
            if (source == null)
            {
                ShowStatus(levelPickStatusText, Shared.Lang.T("請選取一個 RIAP_V 立面視圖", "Please pick one RIAP_V view"), COL_WARN);
                return;
            }
            _levelFormatSource = source;
            selectedLevelViewText.Text = _levelFormatSource.Name;
            selectedLevelViewText.Foreground = GetBrush("ThemeForegroundSecondary");
            ShowStatus(levelPickStatusText,
                Shared.Lang.T($"格式來源: {_levelFormatSource.Name}  記得先按「捕捉」",
                              $"Format source: {_levelFormatSource.Name} — press 'Capture' next"),
                COL_INFO);
            // The capture is queued immediately. Its own status text replaces the hint above when
            // it posts.
            CaptureLevelSource();
        }

        private void CaptureLevelSourceInRevit(UIApplication uiApp)
        {
            try
            {
                // Capture runs in two stages. Levels with any model end in the source view are
                // first switched to view-specific and committed. The levels are then collected
                // again, because only view-specific curves are read below.
                var doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null) return;

                // _levelFormatSource is read when the action runs. A deleted view, or an id that
                // is not a view, gives the not-found error.
                var sourceView = doc.GetElement(ElementIdHelper.Create(_levelFormatSource.ElementIdValue)) as View;
                if (sourceView == null)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                        ShowStatus(levelPickStatusText,
                            Shared.Lang.T("找不到來源視圖", "Source view not found"), COL_ERROR)));
                    return;
                }

                var levels = GetLevels(doc, sourceView);
                var modelEnded = levels.Where(lv => IsAnyEndModel(lv, sourceView)).ToList();
                if (modelEnded.Count > 0)
                {
                    using (var tx = new Transaction(doc, "Source Levels to View-Specific"))
                    {
                        tx.Start();
                        foreach (var lv in modelEnded)
                            SetDatumEndsViewSpecific((DatumPlane)lv, sourceView);
                        TxCheck.CommitOrThrow(tx);
                    }
                    levels = GetLevels(doc, sourceView);
                }

                // The direction and the perpendicular grids are both taken from the source view.
                // Each level end is then tied to its nearest grid along that direction.
                XYZ direction = GetViewRightDirection(sourceView, levels);
                var grids = GetOrderedGridNames(doc, sourceView, direction);

                var spans = new Dictionary<string, GridSpan>();
                foreach (var lv in levels)
                {
                    try
                    {
                        // Levels with no view-specific curve are skipped, as are any that throw
                        // while being read.
                        var crvs = ((DatumPlane)lv).GetCurvesInView(DatumExtentType.ViewSpecific, sourceView);
                        if (crvs == null || crvs.Count == 0) continue;
                        var curve = crvs[0];
                        // Keyed by level name, which is how each target view finds the matching
                        // level.
                        spans[lv.Name] = new GridSpan
                        {
                            Start = FindNearestGrid(curve.GetEndPoint(0), direction, grids),
                            End   = FindNearestGrid(curve.GetEndPoint(1), direction, grids),
                            Curve = curve,
                        };
                    }
                    catch { }
                }

                string sourceName = sourceView.Name;
                int count    = spans.Count;
                // FindNearestGrid leaves the name null only when it had no grid to compare, so
                // anchored usually equals either the level count or zero.
                int anchored = spans.Values.Count(s => s.Start.GridName != null && s.End.GridName != null);
                bool switchedAny = modelEnded.Count > 0;
                int switchedCount = modelEnded.Count;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // All capture fields are set together in one dispatcher callback, so the apply
                    // handler reads data, direction and name from the same capture.
                    _capturedLevelData       = spans;
                    _capturedLevelDirection  = direction;
                    _capturedLevelSourceName = sourceName;
                    UpdateLevelApplyButton();

                    string msg = Shared.Lang.T(
                        $"[{sourceName}] 已捕捉 {count} 條標高，{anchored} 條對齊格線",
                        $"Captured {count} levels from [{sourceName}], {anchored} anchored to grids");
                    if (switchedAny)
                        msg += Shared.Lang.T($" (已切換 {switchedCount} 條為視圖特定)",
                                             $" ({switchedCount} switched to view-specific)");
                    ShowStatus(levelPickStatusText, msg, COL_INFO);
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(levelPickStatusText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        private void AddLevelTargets(List<ViewItem> results)
        {
            // Only elevation and section views are added, and ids already listed are skipped. The
            // warning appears only when something was picked but nothing was added, which includes
            // the case where every pick was a duplicate.
            int added = 0;
            foreach (var v in results.Where(IsElevationOrSectionView))
            {
                if (_levelTargetViews.All(t => t.ElementIdValue != v.ElementIdValue))
                {
                    _levelTargetViews.Add(v);
                    added++;
                }
            }
            RenderLevelChips();
            UpdateLevelApplyButton();
            if (added == 0 && results.Count > 0)
                ShowStatus(levelSummaryText,
                    Shared.Lang.T("未加入：請選取立面或剖面視圖", "Nothing added: pick elevation or section views"),
                    COL_WARN);
        }

        private void ApplyLevelsToViews(UIApplication uiApp, List<ViewItem> targets,
            Dictionary<string, GridSpan> data, XYZ direction, bool symmetric, string sourceName)
        {
            try
            {
                // All targets are handled in one transaction. In each view the grids perpendicular
                // to the captured direction are collected. Each level whose name matches a
                // captured span is switched to view-specific and given a new line: from grid
                // positions plus offsets when both ends are anchored, otherwise by projecting the
                // source curve. Levels in the view with no captured name are left untouched.
                var doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null) return;

                // projected counts grid-anchored writes and copied counts direct projections.
                // perpendicular counts target lines running across the captured direction, and
                // unanchored counts anchors whose grid is absent in the view. invalid counts
                // missing or degenerate geometry, and setFailed counts writes the API rejected.
                int viewsDone = 0, switched = 0, projected = 0, copied = 0;
                int perpendicular = 0, unanchored = 0, invalid = 0, setFailed = 0;
                var missingViews = new List<string>();
                string lastError = null;

                using (var tx = new Transaction(doc, $"Apply Levels to {targets.Count} Views"))
                {
                    tx.Start();
                    foreach (var item in targets)
                    {
                        var view = doc.GetElement(ElementIdHelper.Create(item.ElementIdValue)) as View;
                        if (view == null) { missingViews.Add(item.Name); continue; }

                        // Grid positions are read per target view, so a level keeps the same
                        // offsets from same-named grids wherever that view draws them.
                        var grids = GetOrderedGridNames(doc, view, direction);
                        foreach (var level in GetLevels(doc, view))
                        {
                            if (!data.TryGetValue(level.Name, out GridSpan span)) continue;

                            DatumPlane datum = level;
                            // The switch is made and counted before the geometry checks, so
                            // switched can include levels that are then skipped.
                            if (SetDatumEndsViewSpecific(datum, view)) switched++;

                            Curve newCurve;
                            bool anchored = false;
                            // Both ends need a grid name for anchoring; otherwise the branch below
                            // projects the captured source curve.
                            if (span.Start.GridName != null && span.End.GridName != null)
                            {
                                var line = GetDatumLine(datum, view);
                                if (line == null) { invalid++; continue; }

                                var origin  = line.GetEndPoint(0);
                                var lineDir = line.GetEndPoint(1) - origin;
                                if (lineDir.GetLength() < 1e-9) { invalid++; continue; }
                                lineDir = lineDir.Normalize();

                                // dot is the cosine between the target level line and the captured
                                // direction. ProjectToGrid divides by it, so values below 0.1 are
                                // skipped and counted as perpendicular.
                                double dot = lineDir.DotProduct(direction);
                                if (Math.Abs(dot) < 0.1) { perpendicular++; continue; }

                                var start = span.Start;
                                var end   = span.End;
                                // The symmetric option swaps the offset magnitudes between the two
                                // ends while each end keeps its own sign. Example: a start offset
                                // of -1.5 and an end offset of +2 become -2 and +1.5.
                                if (symmetric)
                                {
                                    start = new NearestGrid
                                    {
                                        GridName = span.Start.GridName,
                                        Offset   = SignedWidth(span.Start.Offset, span.End.Offset),
                                    };
                                    end = new NearestGrid
                                    {
                                        GridName = span.End.GridName,
                                        Offset   = SignedWidth(span.End.Offset, span.Start.Offset),
                                    };
                                }

                                var p0 = ProjectToGrid(start, origin, lineDir, dot, direction, grids);
                                var p1 = ProjectToGrid(end,   origin, lineDir, dot, direction, grids);
                                // Null means the anchor grid name is not among this view's
                                // perpendicular grids.
                                if (p0 == null || p1 == null) { unanchored++; continue; }
                                if (p0.DistanceTo(p1) < 1e-6) { invalid++; continue; }

                                newCurve = Line.CreateBound(p0, p1);
                                anchored = true;
                            }
                            else
                            {
                                // Non-anchored spans fall back to projecting the captured curve
                                // onto this level's line; null counts as invalid.
                                newCurve = ProjectCurveOntoDatum(datum, view, span.Curve);
                                if (newCurve == null) { invalid++; continue; }
                            }

                            try
                            {
                                // A rejected curve is counted, and its message is kept; only the
                                // last such message is reported.
                                datum.SetCurveInView(DatumExtentType.ViewSpecific, view, newCurve);
                                if (anchored) projected++;
                                else copied++;
                            }
                            catch (Exception ex)
                            {
                                setFailed++;
                                lastError = ex.Message;
                            }
                        }
                        // Counts every resolved view, even one where no level matched.
                        viewsDone++;
                    }
                    TxCheck.CommitOrThrow(tx);
                }

                // invalid and setFailed are reported together as failed.
                int failed = invalid + setFailed;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    int total = projected + copied;
                    string msg = Shared.Lang.T(
                        $"[{sourceName}] → {viewsDone} 個視圖，{total} 條標高",
                        $"[{sourceName}] → {viewsDone} views, {total} levels");
                    msg = msg
                        + Shared.Lang.T($" (格線定位 {projected}", $" ({projected} grid-anchored")
                        + (copied > 0 ? Shared.Lang.T($"，直接投影 {copied}", $", {copied} projected directly") : "")
                        + ")";
                    if (switched > 0)
                        msg += Shared.Lang.T($" (已切換 {switched} 條為視圖特定)", $" ({switched} switched to view-specific)");
                    if (unanchored > 0)
                        msg += Shared.Lang.T($"；{unanchored} 條找不到對應格線", $"; {unanchored} not anchored to grids in the target view");
                    if (perpendicular > 0)
                        msg += Shared.Lang.T($"；{perpendicular} 條方向與來源不符已略過",
                                             $"; {perpendicular} skipped because their direction does not match the source");
                    if (failed > 0)
                        msg += Shared.Lang.T($"；{failed} 條失敗", $"; {failed} failed")
                             + (lastError != null ? " — " + lastError : "");
                    if (missingViews.Count > 0)
                        msg += Shared.Lang.T("；找不到視圖：" + string.Join(", ", missingViews),
                                             "; Views not found: " + string.Join(", ", missingViews));

                    // Any skipped level, failure or missing view turns the summary to the warning
                    // color; otherwise it uses the success color.
                    bool hasProblems = unanchored > 0 || perpendicular > 0 || failed > 0 || missingViews.Count > 0;
                    ShowStatusAndNotify(levelSummaryText, msg, hasProblems ? COL_WARN : COL_SUCCESS);
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(levelSummaryText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        private void LoadLevelList(UIApplication uiApp, HashSet<long> selectedIds)
        {
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return;
                var doc  = uiDoc.Document;
                var view = uiDoc.ActiveView;
                if (view == null) return;

                // Lists all levels in the document, not only those in the active view, sorted by
                // elevation. End points come from the in-view curve and show "?" when there is
                // none. A level that throws while being read is dropped, and a bubble read that
                // throws counts as hidden.
                string viewName = view.Name;
                var items = new FilteredElementCollector(doc).OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(lv => lv.Elevation)
                    .Select(lv =>
                    {
                        try
                        {
                            GetLevelEndpoints(lv, view, out XYZ p0, out XYZ p1);
                            bool bubble0 = false, bubble1 = false;
                            try { bubble0 = ((DatumPlane)lv).IsBubbleVisibleInView(DatumEnds.End0, view); } catch { }
                            try { bubble1 = ((DatumPlane)lv).IsBubbleVisibleInView(DatumEnds.End1, view); } catch { }
                            return new LevelItem
                            {
                                Name              = lv.Name,
                                Elevation         = Shared.ProjUnits.Len(lv.Elevation, true),
                                StartPoint        = p0 != null ? FormatPoint(p0) : "?",
                                EndPoint          = p1 != null ? FormatPoint(p1) : "?",
                                IsVisible         = !lv.IsHidden(view),
                                End0BubbleVisible = bubble0,
                                End1BubbleVisible = bubble1,
                                ElementIdValue    = ElementIdHelper.GetValue(lv.Id),
                            };
                        }
                        catch { return null; }
                    })
                    .Where(x => x != null)
                    .ToList();

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    levelListHeaderText.Text = Shared.Lang.T("目前視圖：" + viewName, "Active view: " + viewName);
                    levelList.ItemsSource = items;
                    // New LevelItem objects are created on each load, so the previous selection is
                    // restored by id value after ItemsSource is replaced.
                    if (selectedIds.Count > 0)
                    {
                        foreach (LevelItem item in levelList.Items)
                        {
                            if (selectedIds.Contains(item.ElementIdValue))
                                levelList.SelectedItems.Add(item);
                        }
                    }
                    ShowStatus(levelCountStatusText,
                        Shared.Lang.T($"標高 {items.Count} 條", $"Found {items.Count} level(s)"), COL_INFO);
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(levelCountStatusText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        private void SetLevelVisibilityInRevit(UIApplication uiApp, List<long> ids, bool visible, int count)
        {
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return;
                var doc  = uiDoc.Document;
                var view = uiDoc.ActiveView;
                if (view == null) return;

                // Hide or unhide takes the whole id list in one call inside a single transaction.
                var elementIds = ids.Select(id => ElementIdHelper.Create(id)).ToList();
                using (var tx = new Transaction(doc, visible ? "Show Levels" : "Hide Levels"))
                {
                    tx.Start();
                    if (visible) view.UnhideElements(elementIds);
                    else         view.HideElements(elementIds);
                    TxCheck.CommitOrThrow(tx);
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowStatusAndNotify(levelCountStatusText,
                        Shared.Lang.T($"{count} 條標高已{(visible ? "顯示" : "隱藏")}",
                                      $"✓ {count} level(s) {(visible ? "shown" : "hidden")}."),
                        COL_SUCCESS);
                    // Refreshing through the click handler queues another external event and keeps
                    // the current selection.
                    RefreshLevelList_Click(null, null);
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(levelCountStatusText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        private void SetLevelBubblesInRevit(UIApplication uiApp, List<long> ids, DatumEnds end, bool show, int count)
        {
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return;
                var doc  = uiDoc.Document;
                var view = uiDoc.ActiveView;
                if (view == null) return;

                // The same end label names the transaction and appears in the message.
                string endLabel = end == DatumEnds.End0
                    ? Shared.Lang.T("端點 0", "End 0")
                    : Shared.Lang.T("端點 1", "End 1");
                using (var tx = new Transaction(doc, "Level Bubbles " + endLabel + " " + (show ? "Show" : "Hide")))
                {
                    tx.Start();
                    foreach (long id in ids)
                    {
                        // Ids that no longer resolve to a Level are skipped, while the message
                        // still uses the selection count.
                        var level = doc.GetElement(ElementIdHelper.Create(id)) as Level;
                        if (level == null) continue;
                        if (show) ((DatumPlane)level).ShowBubbleInView(end, view);
                        else      ((DatumPlane)level).HideBubbleInView(end, view);
                    }
                    TxCheck.CommitOrThrow(tx);
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowStatusAndNotify(levelCountStatusText,
                        Shared.Lang.T($"{count} 條標高{endLabel}軸號已{(show ? "顯示" : "隱藏")}",
                                      $"{count} level(s): {endLabel} bubble {(show ? "shown" : "hidden")}."),
                        COL_SUCCESS);
                    RefreshLevelList_Click(null, null);
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(levelCountStatusText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        // ================================================================
        // Revit 端工作 — 格線
        // ================================================================
        private void SwitchGridsToViewSpecific(UIApplication uiApp)
        {
            // Grid version of SwitchLevelsToViewSpecific: it switches all grids found in the
            // active view in one transaction and reports to gridCountText.
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return;
                var doc  = uiDoc.Document;
                var view = uiDoc.ActiveView;
                if (view == null) return;

                var grids = GetGrids(doc, view);
                if (grids.Count == 0)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                        ShowStatus(gridCountText,
                            Shared.Lang.T("目前視圖中沒有格線", "No grids in the active view"), COL_WARN)));
                    return;
                }

                int switched = 0;
                using (var tx = new Transaction(doc, "Grids to View-Specific"))
                {
                    tx.Start();
                    foreach (var g in grids)
                        if (SetDatumEndsViewSpecific(g, view)) switched++;
                    TxCheck.CommitOrThrow(tx);
                }

                int total = grids.Count;
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatusAndNotify(gridCountText,
                        Shared.Lang.T($"共 {total} 條，已切換 {switched} 條為 2D",
                                      $"Switched {switched} of {total} to 2D"),
                        COL_INFO)));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(gridCountText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        /// <summary>
        /// Grid version of SwitchLevelsToModel; it reports to gridSummaryText with the yellow
        /// status color.
        /// </summary>
        private void SwitchGridsToModel(UIApplication uiApp)
        {
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return;
                var doc  = uiDoc.Document;
                var view = uiDoc.ActiveView;
                if (view == null) return;

                var grids = GetGrids(doc, view);
                if (grids.Count == 0)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                        ShowStatus(gridSummaryText,
                            Shared.Lang.T("目前視圖中沒有格線", "No grids in the active view"), COL_WARN)));
                    return;
                }

                int switched = 0;
                using (var tx = new Transaction(doc, "Grids to Model"))
                {
                    tx.Start();
                    foreach (var g in grids)
                        if (SetDatumEndsModel(g, view)) switched++;
                    TxCheck.CommitOrThrow(tx);
                }

                int total = grids.Count;
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatusAndNotify(gridSummaryText,
                        Shared.Lang.T($"共 {total} 條，已切換 {switched} 條為 3D",
                                      $"Switched {switched} of {total} to 3D"),
                        COL_YELLOW)));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(gridSummaryText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        private void LoadGridEndStatus(UIApplication uiApp)
        {
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return;
                var doc  = uiDoc.Document;
                var view = uiDoc.ActiveView;
                if (view == null) return;

                // One row per grid in the view, sorted by NaturalSortComparer, each end shown as
                // 2D, 3D or "?".
                var rows = GetGrids(doc, view)
                    .OrderBy(g => g.Name, new NaturalSortComparer())
                    .Select(g => new EndStatusRecord
                    {
                        Name       = g.Name,
                        End0Status = GetEndStatus(g, DatumEnds.End0, view),
                        End1Status = GetEndStatus(g, DatumEnds.End1, view),
                    })
                    .ToList();

                Dispatcher.BeginInvoke(new Action(() => gridPreviewList.ItemsSource = rows));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(gridCountText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        private void OnGridSourcePicked(List<ViewItem> results)
        {
            // Unlike the level source, any view type is accepted and the first result is used. An
            // empty result keeps the previous source.
            if (results.Count == 0) return;
            _gridFormatSource = results[0];
            selectedGridViewText.Text = _gridFormatSource.Name;
            selectedGridViewText.Foreground = GetBrush("ThemeForegroundSecondary");
            ShowStatus(gridPickStatusText,
                Shared.Lang.T($"格式來源: {_gridFormatSource.Name}  記得先按「捕捉」",
                              $"Format source: {_gridFormatSource.Name} — press 'Capture' next"),
                COL_INFO);
            CaptureGridSource();
        }

        private void CaptureGridSourceInRevit(UIApplication uiApp)
        {
            try
            {
                // Uses the same two-stage capture as levels. For each grid it stores the first
                // view-specific curve and both bubble states. No direction or anchoring is
                // computed; only whether the source is a plan is recorded for the apply check.
                var doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null) return;

                var sourceView = doc.GetElement(ElementIdHelper.Create(_gridFormatSource.ElementIdValue)) as View;
                if (sourceView == null)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                        ShowStatus(gridPickStatusText,
                            Shared.Lang.T("找不到來源視圖", "Source view not found"), COL_ERROR)));
                    return;
                }

                var grids = GetGrids(doc, sourceView);
                var modelEnded = grids.Where(g => IsAnyEndModel(g, sourceView)).ToList();
                if (modelEnded.Count > 0)
                {
                    using (var tx = new Transaction(doc, "Source Grids to View-Specific"))
                    {
                        tx.Start();
                        foreach (var g in modelEnded)
                            SetDatumEndsViewSpecific(g, sourceView);
                        TxCheck.CommitOrThrow(tx);
                    }
                    grids = GetGrids(doc, sourceView);
                }

                var curves  = new Dictionary<string, Curve>();
                var bubbles = new Dictionary<string, bool[]>();
                foreach (var g in grids)
                {
                    try
                    {
                        var crvs = ((DatumPlane)g).GetCurvesInView(DatumExtentType.ViewSpecific, sourceView);
                        if (crvs != null && crvs.Count > 0)
                        {
                            // A grid is recorded only when it has a view-specific curve; a bubble
                            // read that throws counts as hidden.
                            curves[g.Name] = crvs[0];
                            bool bubble0 = false, bubble1 = false;
                            try { bubble0 = ((DatumPlane)g).IsBubbleVisibleInView(DatumEnds.End0, sourceView); } catch { }
                            try { bubble1 = ((DatumPlane)g).IsBubbleVisibleInView(DatumEnds.End1, sourceView); } catch { }
                            bubbles[g.Name] = new[] { bubble0, bubble1 };
                        }
                    }
                    catch { }
                }

                string sourceName = sourceView.Name;
                int count = curves.Count;
                bool isPlan = IsPlanView(sourceView.ViewType);
                bool switchedAny = modelEnded.Count > 0;
                int switchedCount = modelEnded.Count;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _capturedGridCurves       = curves;
                    _capturedGridBubbles      = bubbles;
                    _capturedGridSourceName   = sourceName;
                    _capturedGridSourceIsPlan = isPlan;
                    UpdateGridApplyButton();

                    string msg = Shared.Lang.T(
                        $"[{sourceName}] 已捕捉 {count} 條格線",
                        $"Captured {count} grids from [{sourceName}]");
                    if (switchedAny)
                        msg += Shared.Lang.T($" (已切換 {switchedCount} 條為視圖特定)",
                                             $" ({switchedCount} switched to view-specific)");
                    ShowStatus(gridPickStatusText, msg, COL_INFO);
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(gridPickStatusText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        private void AddGridTargets(List<ViewItem> results)
        {
            // Any view type is accepted and ids already listed are skipped; no warning is shown
            // when nothing is added.
            foreach (var v in results)
            {
                if (_gridTargetViews.All(t => t.ElementIdValue != v.ElementIdValue))
                    _gridTargetViews.Add(v);
            }
            RenderGridChips();
            UpdateGridApplyButton();
        }

        private void ApplyGridsToViews(UIApplication uiApp, List<ViewItem> targets,
            Dictionary<string, Curve> curves, Dictionary<string, bool[]> bubbles,
            bool sourceIsPlan, string sourceName)
        {
            try
            {
                // All targets are handled in one transaction. A target whose plan-ness differs
                // from the source is skipped and listed in the summary. For each grid in the
                // target whose name was captured, the ends are switched to view-specific, the
                // source curve is projected onto the target line, and the captured bubble states
                // are applied when present.
                var doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null) return;

                int gridsApplied = 0, viewsDone = 0, switched = 0, failed = 0;
                var missingViews    = new List<string>();
                var mismatchedViews = new List<string>();
                string lastError = null;

                using (var tx = new Transaction(doc, $"Apply Grids to {targets.Count} Views"))
                {
                    tx.Start();
                    foreach (var item in targets)
                    {
                        var view = doc.GetElement(ElementIdHelper.Create(item.ElementIdValue)) as View;
                        if (view == null) { missingViews.Add(item.Name); continue; }
                        if (IsPlanView(view.ViewType) != sourceIsPlan) { mismatchedViews.Add(item.Name); continue; }

                        int applied = 0;
                        foreach (var grid in GetGrids(doc, view))
                        {
                            if (!curves.TryGetValue(grid.Name, out Curve source)) continue;

                            DatumPlane datum = grid;
                            if (SetDatumEndsViewSpecific(grid, view)) switched++;

                            var newCurve = ProjectCurveOntoDatum(datum, view, source);
                            // Null from the projection is counted as failed, and the grid keeps
                            // whatever extent it had after switching.
                            if (newCurve == null) { failed++; continue; }

                            try
                            {
                                datum.SetCurveInView(DatumExtentType.ViewSpecific, view, newCurve);
                                // Bubble flags are applied only when a two-element entry exists.
                                // An error on one end neither stops the other end nor counts as a
                                // failure.
                                if (bubbles.TryGetValue(grid.Name, out bool[] flags) && flags.Length == 2)
                                {
                                    try
                                    {
                                        if (flags[0]) datum.ShowBubbleInView(DatumEnds.End0, view);
                                        else          datum.HideBubbleInView(DatumEnds.End0, view);
                                    }
                                    catch { }
                                    try
                                    {
                                        if (flags[1]) datum.ShowBubbleInView(DatumEnds.End1, view);
                                        else          datum.HideBubbleInView(DatumEnds.End1, view);
                                    }
                                    catch { }
                                }
                                // applied counts only grids whose new curve was written.
                                applied++;
                            }
                            catch (Exception ex)
                            {
                                failed++;
                                lastError = ex.Message;
                            }
                        }
                        gridsApplied += applied;
                        viewsDone++;
                    }
                    TxCheck.CommitOrThrow(tx);
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    string msg = Shared.Lang.T(
                        $"[{sourceName}] → {viewsDone} 個視圖，{gridsApplied} 條格線",
                        $"[{sourceName}] → {viewsDone} views, {gridsApplied} grids");
                    if (switched > 0)
                        msg += Shared.Lang.T($" (已切換 {switched} 條為視圖特定)", $" ({switched} switched to view-specific)");
                    if (failed > 0)
                        msg += Shared.Lang.T($"；{failed} 條失敗", $"; {failed} failed")
                             + (lastError != null ? " — " + lastError : "");
                    if (mismatchedViews.Count > 0)
                        msg += Shared.Lang.T("；視圖類型與來源不符：" + string.Join(", ", mismatchedViews),
                                             "; View type differs from the source: " + string.Join(", ", mismatchedViews));
                    if (missingViews.Count > 0)
                        msg += Shared.Lang.T("；找不到視圖：" + string.Join(", ", missingViews),
                                             "; Views not found: " + string.Join(", ", missingViews));

                    bool hasProblems = failed > 0 || mismatchedViews.Count > 0 || missingViews.Count > 0;
                    ShowStatusAndNotify(gridApplyStatusText, msg, hasProblems ? COL_WARN : COL_SUCCESS);
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(gridApplyStatusText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        private void LoadGridList(UIApplication uiApp, HashSet<long> selectedIds)
        {
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return;
                var doc  = uiDoc.Document;
                var view = uiDoc.ActiveView;
                if (view == null) return;

                // Lists all grids in the document, sorted by NaturalSortComparer. Unlike the level
                // list, the points come from the grid's own Curve rather than its curve in the
                // active view. A grid that throws while being read is dropped.
                string viewName = view.Name;
                var items = new FilteredElementCollector(doc).OfClass(typeof(Grid))
                    .Cast<Grid>()
                    .OrderBy(g => g.Name, new NaturalSortComparer())
                    .Select(g =>
                    {
                        try
                        {
                            var curve = g.Curve;
                            var p0 = curve.GetEndPoint(0);
                            var p1 = curve.GetEndPoint(1);
                            bool bubble0 = false, bubble1 = false;
                            try { bubble0 = ((DatumPlane)g).IsBubbleVisibleInView(DatumEnds.End0, view); } catch { }
                            try { bubble1 = ((DatumPlane)g).IsBubbleVisibleInView(DatumEnds.End1, view); } catch { }
                            return new GridItem
                            {
                                Name              = g.Name,
                                StartPoint        = FormatPoint(p0),
                                EndPoint          = FormatPoint(p1),
                                IsVisible         = !g.IsHidden(view),
                                End0BubbleVisible = bubble0,
                                End1BubbleVisible = bubble1,
                                ElementIdValue    = ElementIdHelper.GetValue(g.Id),
                            };
                        }
                        catch { return null; }
                    })
                    .Where(x => x != null)
                    .ToList();

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    gridListHeaderText.Text = Shared.Lang.T("目前視圖：" + viewName, "Active view: " + viewName);
                    gridSelectionList.ItemsSource = items;
                    // New GridItem objects are created on each load, so the previous selection is
                    // restored by id value.
                    if (selectedIds.Count > 0)
                    {
                        foreach (GridItem item in gridSelectionList.Items)
                        {
                            if (selectedIds.Contains(item.ElementIdValue))
                                gridSelectionList.SelectedItems.Add(item);
                        }
                    }
                    ShowStatus(gridStatusText,
                        Shared.Lang.T($"格線 {items.Count} 條", $"Found {items.Count} grid(s)"), COL_INFO);
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(gridStatusText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        private void SetGridVisibilityInRevit(UIApplication uiApp, List<long> ids, bool visible, int count)
        {
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return;
                var doc  = uiDoc.Document;
                var view = uiDoc.ActiveView;
                if (view == null) return;

                // Hide or unhide takes the whole id list in one call inside a single transaction.
                var elementIds = ids.Select(id => ElementIdHelper.Create(id)).ToList();
                using (var tx = new Transaction(doc, visible ? "Show Grids" : "Hide Grids"))
                {
                    tx.Start();
                    if (visible) view.UnhideElements(elementIds);
                    else         view.HideElements(elementIds);
                    TxCheck.CommitOrThrow(tx);
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowStatusAndNotify(gridStatusText,
                        Shared.Lang.T($"{count} 條格線已{(visible ? "顯示" : "隱藏")}",
                                      $"✓ {count} grid(s) {(visible ? "shown" : "hidden")}."),
                        COL_SUCCESS);
                    // Queues a list reload that keeps the current selection.
                    RefreshGridList_Click(null, null);
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(gridStatusText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        private void SetGridBubblesInRevit(UIApplication uiApp, List<long> ids, DatumEnds end, bool show, int count)
        {
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null) return;
                var doc  = uiDoc.Document;
                var view = uiDoc.ActiveView;
                if (view == null) return;

                string endLabel = end == DatumEnds.End0
                    ? Shared.Lang.T("端點 0", "End 0")
                    : Shared.Lang.T("端點 1", "End 1");
                using (var tx = new Transaction(doc, "Grid Bubbles " + endLabel + " " + (show ? "Show" : "Hide")))
                {
                    tx.Start();
                    foreach (long id in ids)
                    {
                        // Ids that no longer resolve to a Grid are skipped; the message still uses
                        // the selection count.
                        var grid = doc.GetElement(ElementIdHelper.Create(id)) as Grid;
                        if (grid == null) continue;
                        if (show) ((DatumPlane)grid).ShowBubbleInView(end, view);
                        else      ((DatumPlane)grid).HideBubbleInView(end, view);
                    }
                    TxCheck.CommitOrThrow(tx);
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowStatusAndNotify(gridStatusText,
                        Shared.Lang.T($"{count} 條格線{endLabel}軸號已{(show ? "顯示" : "隱藏")}",
                                      $"{count} grid(s): {endLabel} bubble {(show ? "shown" : "hidden")}."),
                        COL_SUCCESS);
                    RefreshGridList_Click(null, null);
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowStatus(gridStatusText,
                        Shared.Lang.T("錯誤: " + ex.Message, "Error: " + ex.Message), COL_ERROR)));
            }
        }

        // ================================================================
        // 資料結構
        // ================================================================
        /// <summary>端點最近的格線名稱與沿方向的帶號偏移。</summary>
        private sealed class NearestGrid
        {
            /// <summary>
            /// Null when no candidate grid was found; ProjectToGrid then returns null for this end.
            /// </summary>
            public string GridName;
            /// <summary>
            /// The point's projection minus the grid's projection along the captured direction, in
            /// the document's internal length units. It is positive when the end lies on the
            /// positive side of the grid.
            /// </summary>
            public double Offset;
        }

        /// <summary>一條標高的兩端錨定資訊與原始曲線。</summary>
        private sealed class GridSpan
        {
            /// <summary>
            /// Start and End belong to curve end points 0 and 1 of the source level line.
            /// </summary>
            public NearestGrid Start;
            public NearestGrid End;
            /// <summary>
            /// The captured view-specific curve, projected by ProjectCurveOntoDatum when either end
            /// has no grid name.
            /// </summary>
            public Curve Curve;
        }
    }
}

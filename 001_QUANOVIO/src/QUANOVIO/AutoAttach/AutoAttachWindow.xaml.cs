/*
 * Runs a modeless WPF window for a Revit wall-attach tool: the user picks walls, host levels,
 * linked files and structure kinds, and the window turns these choices into AttachOptions on a
 * shared AttachEventHandler. Each Revit-side job starts the same way: the window sets the
 * handler's Action and raises the ExternalEvent. The handler reports back through callbacks
 * assigned in the constructor, and each callback marshals onto the window's dispatcher before
 * touching controls. Per-link level choices live on the AttachLinkInfo objects themselves. On each
 * run, settings are copied into the static LevelState, and later windows restore them from there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using QUANOVIO.ViewEdit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using CheckBoxSelection;
using Resources;
using Color = System.Windows.Media.Color;
using TextBox = System.Windows.Controls.TextBox;
using Visibility = System.Windows.Visibility;

namespace QUANOVIO.AutoAttach;

/// <summary>
///   Окно Авто-привязки стен к конструкциям: выбор стен, уровней хоста и связей; запуск идёт
///   через внешнее событие Revit.
/// </summary>
public partial class AutoAttachWindow : Window
{
    /// <summary>
    /// Exact feet-to-millimetre factor (Revit lengths are in feet). It turns elevations into
    /// whole-mm keys and stored mm values back into feet.
    /// </summary>
    private const double mmPerFoot = 304.8;

    /// <summary>
    /// Raising this event makes Revit run the shared handler; the window always sets
    /// _handler.Action (and Options for a run) before raising.
    /// </summary>
    private readonly ExternalEvent _apiEvent;
    private readonly AttachEventHandler _handler;
    /// <summary>
    /// Invoked once, from OnClosedHandler, after the broker subscription is removed.
    /// </summary>
    private readonly Action _onClosed;
    /// <summary>
    /// May hold null despite the non-null type; OnBrowseStructs checks for that before use.
    /// </summary>
    private readonly UIApplication _uiApp;
    /// <summary>
    /// Replaced wholesale by PushContext whenever the handler sends fresh context.
    /// </summary>
    private List<LevelChoice> _hostLevels;
    private List<AttachLinkInfo> _links;
    private bool _hostNoStructure;          // режим хоста без конструкций
    private bool _sameForOtherFiles;        // одни и те же уровни связи для других документов
    private Action? _linksConfirmedHandler; // подписка на подтверждение выбора связей из Revit (отписка при закрытии)
    /// <summary>
    /// Filled only from the selection broker or from LoadState. It gates the link-levels button,
    /// the link counts and the host-no-structure run check, and it filters which links contribute
    /// levels to a run.
    /// </summary>
    private readonly HashSet<ElementId> _selectedLinks = new();            // отмеченные связи (хост-док)
    /// <summary>
    /// Bottom and top lists hold separate items built from the same levels, so one level can be
    /// checked in one list and not the other.
    /// </summary>
    private readonly ObservableCollection<LevelItemVM> _bottomLevels = new();   // ни одно не отмечено = все
    private readonly ObservableCollection<LevelItemVM> _topLevels = new();      // ни одно не отмечено = все

    /// <summary>
    /// Order matters here: controls must exist before they are filled, levels must exist before
    /// LoadState can restore their checks, and LoadState runs after BindMm so restored text
    /// replaces the bound defaults.
    /// </summary>
    public AutoAttachWindow(ExternalEvent apiEvent, AttachEventHandler handler, Action onClosed,
        List<LevelChoice>? hostLevels = null, List<AttachLinkInfo>? links = null,
        UIApplication? uiApp = null)
    {
        InitializeComponent();

        _apiEvent = apiEvent;
        _handler = handler;
        _onClosed = onClosed;
        _uiApp = uiApp!;
        _hostLevels = hostLevels ?? new List<LevelChoice>();
        _links = links ?? new List<AttachLinkInfo>();
        // Filled before LoadState because restored checks are matched against these items by
        // elevation key.
        FillLevels(_hostLevels, _bottomLevels, _topLevels);

        UpdateHintText();
        ShowPending();

        ProjUnits.BindMm(maxHeightBox, 0, maxHeightUnitText);
        // 400 here matches the fallback minimum split that OnRun and LoadState use.
        ProjUnits.BindMm(minSplitBox, 400, minSplitUnitText);

        maxHeightUnitText.Text = Lang.T(ProjUnits.LenSymbol + Strings.AA_MaxHeightHint,
            ProjUnits.LenSymbol + Strings.AA_MaxHeightHintEn);
        minSplitUnitText.Text = Lang.T(ProjUnits.LenSymbol + Strings.AA_MinSplitHint + ProjUnits.LenMm(400, false),
            ProjUnits.LenSymbol + Strings.AA_MinSplitHintEn + ProjUnits.LenMm(400, false));

        maxHeightBox.ToolTip = Lang.T(Strings.Set_RunTopOffset, Strings.Set_RunTopOffsetEn);
        minSplitBox.ToolTip = Lang.T(Strings.Btn_MinSplit + ProjUnits.LenMm(400, true) + Strings.Tail,
            Strings.Btn_MinSplitEn + ProjUnits.LenMm(400, true) + Strings.Tail);

        // Restores only if a run in this session has already saved state; otherwise the XAML
        // defaults stay.
        LoadState();

        // These assignments overwrite whatever callbacks a previous window set on the same
        // handler. All of them may be called from Revit's thread, so each one wraps its work in
        // Dispatcher.Invoke.
        _handler.OnLinksCollected = PushContext;
        _handler.OnRequestHide = RequestHide;
        _handler.OnRequestShow = RequestShow;
        _handler.OnSelected = OnSelected;
        _handler.OnRun = OnRunDone;
        Closed += OnClosedHandler;

        ThemeManager.Initialize();
        ApplyTheme(ThemeManager.ForWindow(this));
        ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));

        // The handler can already hold walls picked earlier, so their count is shown straight
        // away.
        UpdatePendingCount(_handler.WallIds.Count);
    }

    // ---- Тема ----

    private void OnToggleTheme(object sender, RoutedEventArgs e)
    {
        // Toggle first, then read the flag back, so the brushes and the toggle button both reflect
        // the new state.
        ThemeManager.ToggleWindow(this);
        ApplyTheme(ThemeManager.ForWindow(this));
        ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
    }

    /// <summary>
    /// Replaces window-level brush resources by key, so controls that use them as dynamic resources
    /// repaint. Some keys share a colour: in dark mode keys 5 and 6 share DarkColor5, and in light
    /// mode keys 2 and 11 share LightColor2.
    /// </summary>
    private void ApplyTheme(bool dark)
    {
        if (dark)
        {
            ApplyStr(Strings.ThemeKey1, Strings.DarkColor1);
            ApplyStr(Strings.ThemeKey2, Strings.DarkColor2);
            ApplyStr(Strings.ThemeKey3, Strings.DarkColor3);
            ApplyStr(Strings.ThemeKey4, Strings.DarkColor4);
            ApplyStr(Strings.ThemeKey5, Strings.DarkColor5);
            ApplyStr(Strings.ThemeKey6, Strings.DarkColor5);
            ApplyStr(Strings.ThemeKey7, Strings.DarkColor6);
            ApplyStr(Strings.ThemeKey8, Strings.DarkColor7);
            ApplyStr(Strings.ThemeKey9, Strings.DarkColor8);
            ApplyStr(Strings.ThemeKey10, Strings.DarkColor9);
            ApplyStr(Strings.ThemeKey11, Strings.DarkColor10);
            return;
        }
        ApplyStr(Strings.ThemeKey1, Strings.LightColor1);
        ApplyStr(Strings.ThemeKey2, Strings.LightColor2);
        ApplyStr(Strings.ThemeKey3, Strings.LightColor3);
        ApplyStr(Strings.ThemeKey4, Strings.LightColor4);
        ApplyStr(Strings.ThemeKey5, Strings.LightColor5);
        ApplyStr(Strings.ThemeKey6, Strings.LightColor6);
        ApplyStr(Strings.ThemeKey7, Strings.LightColor7);
        ApplyStr(Strings.ThemeKey8, Strings.LightColor8);
        ApplyStr(Strings.ThemeKey9, Strings.LightColor9);
        ApplyStr(Strings.ThemeKey10, Strings.LightColor10);
        ApplyStr(Strings.ThemeKey11, Strings.LightColor2);
    }

    private void ApplyStr(string key, string hex)
    {
        // ConvertFromString throws if the hex string is malformed. The indexer replaces any
        // existing entry under the key.
        Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
    }

    // ---- Выбор стен ----

    private void OnSelectLinks(object sender, RoutedEventArgs e)
    {
        // The handler performs the wall pick on the Revit side and reports the result through
        // OnSelected.
        _handler!.Action = AttachAction.SelectWalls;
        SetStatus(Lang.T(Strings.AA_Set_SelLinks, Strings.AA_Set_SelLinksEn));
        SafeEvent.RaiseQueued(_apiEvent);
    }

    /// <summary>Вызывается из Revit. Показывает число выбранных стен и сообщение.</summary>
    private void OnSelected(int count, string docTitle)
    {
        // Invoke blocks the calling Revit thread until the UI update finishes.
        Dispatcher.Invoke(() =>
        {
            UpdatePendingCount(count);
            // A non-empty document message takes priority over the count text.
            if (!string.IsNullOrEmpty(docTitle))
                SetStatus(docTitle);
            else
                SetStatus(count > 0 ? Lang.T(count + Strings.AA_Sel_CountHint,
                                            count + Strings.AA_Sel_CountHintEn)
                                   : Lang.T(Strings.AA_Sel_Click, Strings.AA_Sel_ClickEn));
        });
    }

    private void UpdatePendingCount(int count)
    {
        // Zero or a negative count shows the "none" text. For count 3, the first language variant
        // is prefix + "3" + end, while the English variant is only "3" + end.
        wallCountText.Text = count <= 0
            ? Lang.T(Strings.AA_NoLinksCount, Strings.AA_NoLinksCountEn)
            : Lang.T(Strings.AA_SelLinksCount + count.ToString() + Strings.AA_LibIdsEnd,
                     count.ToString() + Strings.AA_LibIdsEndEn);
    }

    private void UpdateLinksCount()
    {
        // Same pattern as the wall count, using the number of selected link ids.
        selectedLinksText.Text = _selectedLinks.Count != 0
            ? Lang.T(Strings.AA_LinksCount + _selectedLinks.Count + Strings.AA_LinksCountEnd,
                     _selectedLinks.Count + Strings.AA_LinksCountEn)
            : Lang.T(Strings.AA_NoLinksSelected, Strings.AA_NoLinksSelectedEn);
    }

    /// <summary>
    /// Checks run in a fixed order: at least one direction, the minimum split, at least one
    /// structure kind, and links for host-no-structure mode. Any failure except the small-split
    /// warning stops the run.
    /// </summary>
    private void OnRun(object? sender, RoutedEventArgs e)
    {
        if (adjustBottomCheck.IsChecked != true && adjustTopCheck.IsChecked != true)
        {
            Msg.Notify(Lang.T(Strings.AA_NoDir, Strings.AA_NoDirEn), Strings.T_Attach);
            return;
        }

        var minSplit = ReadMm(minSplitBox);
        // An empty or unreadable box reads as 0 and becomes the 400 mm default.
        if (minSplit <= 0) minSplit = 400.0;
        // This only warns; a value such as 50 mm is still passed on as MinSplitMm.
        if (minSplit < 100.0)
            Msg.Notify(Lang.T(Strings.AA_TopTooSmall + ProjUnits.LenMm(100, true) + Strings.AA_TopTooSmallEnd,
                              Strings.AA_TopTooSmallEn + ProjUnits.LenMm(100, true) + Strings.AA_TopTooSmallEndEn),
                       Strings.T_Attach, MessageBoxButton.OK, MessageBoxImage.Warning);

        // Each checked structure box adds exactly one StructKind; an empty set stops the run.
        var kinds = new HashSet<StructKind>();
        if (structFloorCheck.IsChecked == true) kinds.Add(StructKind.StructFloor);
        if (beamCheck.IsChecked == true) kinds.Add(StructKind.Beam);
        if (foundationCheck.IsChecked == true) kinds.Add(StructKind.Foundation);
        if (archFloorCheck.IsChecked == true) kinds.Add(StructKind.ArchFloor);
        if (roofCheck.IsChecked == true) kinds.Add(StructKind.Roof);
        if (ceilingCheck.IsChecked == true) kinds.Add(StructKind.Ceiling);
        if (kinds.Count == 0)
        {
            Msg.Notify(Lang.T(Strings.AA_NoTypes, Strings.AA_NoTypesEn), Strings.T_Attach);
            return;
        }

        // Режим хоста без выбранных связей — нет с чем сравнивать уровни.
        if (_hostNoStructure && _selectedLinks.Count == 0)
        {
            Msg.Notify(Lang.T(Strings.AA_NoLinksChosen,
                                            Strings.AA_NoLinksChosenEn), Strings.T_Attach,
                          MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Each elevation list joins the checked host elevations with the checked elevations of
        // selected links only, so links outside _selectedLinks add nothing even if they carry
        // checks. With nothing checked the lists are empty, which the collections' convention
        // reads as all levels. MaxHeightMm is 0 when the box is empty or non-positive.
        _handler!.Options = new AttachOptions
        {
            AdjustBottom = adjustBottomCheck.IsChecked == true,
            AdjustTop = adjustTopCheck.IsChecked == true,
            SplitWall = splitWallCheck.IsChecked == true,
            BeamTopInline = beamTopInlineCheck.IsChecked == true,
            MaxHeightMm = ReadMm(maxHeightBox),
            MinSplitMm = minSplit,
            Kinds = kinds,

            HostNoStructure = _hostNoStructure,
            LinkIds = _selectedLinks.ToList(),
            BottomLevelElevs = (_bottomLevels.Where(f => f.IsChecked).Select(f => f.ElevFt)
                .Concat(_links.Where(l => _selectedLinks.Contains(l.Id)).SelectMany(l => l.CheckedBot ?? new List<double>()))).ToList(),
            TopLevelElevs = (_topLevels.Where(f => f.IsChecked).Select(f => f.ElevFt)
                .Concat(_links.Where(l => _selectedLinks.Contains(l.Id)).SelectMany(l => l.CheckedTop ?? new List<double>()))).ToList()
        };
        SaveState();      // запомнить настройки до перезапуска Revit
        // Action is set after Options and SaveState, so the handler sees a complete request when
        // the event fires.
        _handler.Action = AttachAction.Run;
        SetStatus(Lang.T(Strings.AA_RunStart, Strings.AA_RunStartEn));
        SafeEvent.RaiseQueued(_apiEvent);
    }

    /// <summary>Вызывается из Revit по окончании запуска: сводка по стенам и причинам пропуска.</summary>
    private void OnRunDone(RunOutcome outcome)
    {
        // An error text replaces the summary entirely, and the status line is cleared either way.
        Dispatcher.Invoke(() =>
        {
            SetStatus(string.Empty);
            if (!string.IsNullOrEmpty(outcome.Error))
            {
                Msg.Notify(outcome.Error, Strings.T_Attach, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A wall counts as changed if either end moved. The two counts split the items, so
            // each item falls in exactly one of them.
            var changed = outcome.Items.Count(w => w.BottomChanged || w.TopChanged);
            var unchanged = outcome.Items.Count(w => !w.BottomChanged && !w.TopChanged);
            var sb = new StringBuilder();
            sb.AppendLine(Lang.T(Strings.AA_Changed + changed + Strings.AA_LibIdsEnd,
                                 Strings.AA_ChangedEn + changed));
            sb.AppendLine(Lang.T(Strings.AA_Unchanged + unchanged + Strings.AA_LibIdsEnd,
                                 Strings.AA_UnchangedEn + unchanged));

            // Only unchanged walls with a skip text are grouped, by exact text, with the most
            // frequent first. For example, three unchanged walls, two with reason X and one with
            // none, give the single line "X" with count 2.
            var reasons = outcome.Items
                .Where(w => !w.BottomChanged && !w.TopChanged && !string.IsNullOrEmpty(w.Skip))
                .GroupBy(w => w.Skip)
                .OrderByDescending(g => g.Count())
                .ToList();
            if (reasons.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(Lang.T(Strings.AA_SkipReasons, Strings.AA_SkipReasonsEn));
                // At most ten reason groups are listed; the rest are left out of the message.
                foreach (var g in reasons.Take(10))
                    sb.AppendLine(Strings.Dot + g.Key + Strings.AA_ReasonCountSep + g.Count() + Strings.Tail);
            }

            // TrimEnd drops the trailing newline left by the last AppendLine.
            Msg.Notify(sb.ToString().TrimEnd(), Strings.T_Attach, MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    // ---- Вывод статуса ----

    /// <summary>Строка сообщения; пустой текст скрывает её.</summary>
    private void SetStatus(string text)
    {
        messageText.Text = text;
        // Collapsing the border hides the whole message area whenever the text is null or empty.
        messageBorder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }


    /// <summary>Читает мм из поля; некорректный или неположительный ввод — 0.</summary>
    private static double ReadMm(TextBox box)
    {
        // Non-positive input such as "-5" gives 0, the same as unreadable text.
        return ProjUnits.TryReadMm(box, out var mm) && mm > 0 ? mm : 0;
    }

    /// <summary>Ключ уровня по высоте: футы → целые мм.</summary>
    private static long MmKey(double elevFt) => (long)Math.Round(elevFt * mmPerFoot);

    // ---- Запоминание настроек до перезапуска Revit ----
    // Уровни хоста запоминаем отмеченными по высоте (совпавшие высоты восстанавливаются). Связи — по id.
    private void SaveState()
    {
        // This flag marks that state exists; LoadState does nothing until it is true.
        LevelState.ShowHostLevels = true;
        // Each checkbox is kept in a fixed LevelState property, and LoadState reads the same
        // properties back into the same boxes. Change both methods together.
        LevelState.EnableAutoAttach = adjustBottomCheck.IsChecked == true;
        LevelState.EnableSnapping = adjustTopCheck.IsChecked == true;
        LevelState.SkipHiddenLevels = splitWallCheck.IsChecked == true;
        LevelState.ForceRefresh = beamTopInlineCheck.IsChecked == true;
        LevelState.IncludeGrids = structFloorCheck.IsChecked == true;
        LevelState.ShowDimensions = beamCheck.IsChecked == true;
        LevelState.KeepSelection = foundationCheck.IsChecked == true;
        LevelState.DebugTrace = archFloorCheck.IsChecked == true;
        LevelState.CacheResults = roofCheck.IsChecked == true;
        LevelState.SkipLinkedModels = ceilingCheck.IsChecked == true;
        LevelState.ShowLinkedLevels = _hostNoStructure;
        LevelState.ShowRooms = _sameForOtherFiles;
        // Stored in feet: 3048 mm becomes 10 ft, and LoadState formats it back through
        // ProjUnits.Len.
        LevelState.ZeroElevation = ReadMm(maxHeightBox) / mmPerFoot;
        LevelState.ElevationScale = ReadMm(minSplitBox) / mmPerFoot;
        // Host checks are saved as rounded whole-mm elevations via MmKey: 3.0 ft gives 914.4 and
        // is stored as 914. Any level at that elevation is restored as checked, whatever its name.
        LevelState.SelectedIds = new HashSet<long>(_bottomLevels.Where(f => f.IsChecked).Select(f => MmKey(f.ElevFt)));
        LevelState.ExcludedIds = new HashSet<long>(_topLevels.Where(f => f.IsChecked).Select(f => MmKey(f.ElevFt)));
        // The ids and per-link lists are copied, so later edits in the window do not change the
        // saved state. ToDictionary needs the link ids to be distinct.
        LevelState.SelectedElementIds = new HashSet<ElementId>(_selectedLinks);
        LevelState.ElementHeightSamples = _links.Where(l => _selectedLinks.Contains(l.Id))
                     .ToDictionary(l => l.Id, l => new List<double>(l.CheckedBot ?? new List<double>()));
        LevelState.ElementOffsetSamples = _links.Where(l => _selectedLinks.Contains(l.Id))
                     .ToDictionary(l => l.Id, l => new List<double>(l.CheckedTop ?? new List<double>()));
    }

    private void LoadState()
    {
        // Returning here keeps the constructor's defaults when nothing has been saved in this
        // session.
        if (!LevelState.ShowHostLevels) return;
        adjustBottomCheck.IsChecked = LevelState.EnableAutoAttach;
        adjustTopCheck.IsChecked = LevelState.EnableSnapping;
        splitWallCheck.IsChecked = LevelState.SkipHiddenLevels;
        beamTopInlineCheck.IsChecked = LevelState.ForceRefresh;
        structFloorCheck.IsChecked = LevelState.IncludeGrids;
        beamCheck.IsChecked = LevelState.ShowDimensions;
        foundationCheck.IsChecked = LevelState.KeepSelection;
        archFloorCheck.IsChecked = LevelState.DebugTrace;
        roofCheck.IsChecked = LevelState.CacheResults;
        ceilingCheck.IsChecked = LevelState.SkipLinkedModels;
        _hostNoStructure = LevelState.ShowLinkedLevels;
        _sameForOtherFiles = LevelState.ShowRooms;
        maxHeightBox.Text = ProjUnits.Len(LevelState.ZeroElevation, false);
        // A stored scale of 0 means nothing usable was saved, so the box falls back to 400 mm.
        minSplitBox.Text = ProjUnits.Len(LevelState.ElevationScale > 0 ? LevelState.ElevationScale : 400.0 / mmPerFoot, false);
        // Checks are matched by whole-mm elevation key, so they survive renamed levels but not
        // moved ones.
        foreach (var f in _bottomLevels) f.IsChecked = LevelState.SelectedIds.Contains(MmKey(f.ElevFt));
        foreach (var f in _topLevels) f.IsChecked = LevelState.ExcludedIds.Contains(MmKey(f.ElevFt));
        // Only stored links that are present in the current _links list are restored; other saved
        // ids are dropped.
        _selectedLinks.Clear();
        foreach (var l in _links)
            if (LevelState.SelectedElementIds.Contains(l.Id))
            {
                _selectedLinks.Add(l.Id);
                // The lists are copied again so the saved state stays independent of later edits.
                if (LevelState.ElementHeightSamples.TryGetValue(l.Id, out var down)) l.CheckedBot = new List<double>(down);
                if (LevelState.ElementOffsetSamples.TryGetValue(l.Id, out var up)) l.CheckedTop = new List<double>(up);
            }
        UpdateLinksCount();
        ShowPending();
        UpdateHintText();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // ---- Уровни и связи ----

    /// <summary>Уровни хоста и связей приходят передачей (вызывается из Revit).</summary>
    private void PushContext(List<LevelChoice> hostLevels, List<AttachLinkInfo> links)
    {
        // Null lists become empty. FillLevels keeps the existing checks for any level whose label
        // is unchanged.
        Dispatcher.Invoke(() =>
        {
            _hostLevels = hostLevels ?? new List<LevelChoice>();
            _links = links ?? new List<AttachLinkInfo>();
            FillLevels(_hostLevels, _bottomLevels, _topLevels);
            UpdateLinksCount();
            UpdateHintText();
            ShowPending();
        });
    }

    /// <summary>Кнопка уровней связей доступна, только когда выбраны связи.</summary>
    private void ShowPending()
    {
        // The button is disabled whenever the selection is empty.
        linkLevelsButton.IsEnabled = _selectedLinks.Count > 0;
    }

    private void OnEditHostLevels(object sender, RoutedEventArgs e)
    {
        bool ru = ThemeManager.ForWindow(this);
        // The picker gets the live collections, and only HostNoStructure is read from its result,
        // and only on OK.
        var w = new HostLevelPickerWindow(_bottomLevels, _topLevels, _hostNoStructure, ru) { Owner = this };
        if (w.ShowDialog() == true)
            _hostNoStructure = w.HostNoStructure;
        // Runs even after cancel, so the counts always reflect the current IsChecked values.
        UpdateHintText();
    }

    private void OnEditLinkLevels(object sender, RoutedEventArgs e)
    {
        // Only selected links are offered, so level choices for unselected links cannot be edited
        // here.
        var keep = _links.Where(l => _selectedLinks.Contains(l.Id)).ToList();
        if (keep.Count == 0)
        {
            Msg.Notify(Lang.T(Strings.AA_NoLinks, Strings.AA_NoLinksEn), Strings.T_Attach);
            return;
        }
        var ru = ThemeManager.ForWindow(this);
        var w = new LinkLevelPickerWindow(keep, ru, _sameForOtherFiles) { Owner = this };
        if (w.ShowDialog() == true)
        {
            _sameForOtherFiles = w.SameForOtherFiles;
            UpdateHintText();
        }
    }

    /// <summary>Открывает окно выбора связей. Подтверждённые связи возвращаются через
    /// <see cref="SelectionBroker.LinksConfirmed"/>.</summary>
    private void OnBrowseStructs(object sender, RoutedEventArgs e)
    {
        // Without a UIApplication the browser cannot be opened, so the click does nothing.
        if (_uiApp == null) return;
        // The previous subscription is removed first, so repeated clicks leave a single handler on
        // the static event.
        if (_linksConfirmedHandler != null)
            SelectionBroker.LinksConfirmed -= _linksConfirmedHandler;
        _linksConfirmedHandler = OnVisLinksConfirmed;
        SelectionBroker.LinksConfirmed += _linksConfirmedHandler;
        var vv = new QUANOVIO.FindView.FindViewWindow(_uiApp, true, null, true);
        // Владелец — главное окно Revit.
        try { new WindowInteropHelper(vv).Owner = _uiApp.MainWindowHandle; } catch { }
        // The window is modeless; confirmation arrives later through
        // SelectionBroker.LinksConfirmed.
        vv.Show();
    }

    private void OnVisLinksConfirmed()
    {
        // Replaces the selection with the broker's ids, then asks Revit to collect those links.
        // The handler replies through PushContext.
        Dispatcher.Invoke(() =>
        {
            _selectedLinks.Clear();
            foreach (var id in SelectionBroker.SelectedLinkIds) _selectedLinks.Add(id);
            UpdateLinksCount();
            ShowPending();
            _handler!.Action = AttachAction.CollectLinks;
            SafeEvent.RaiseQueued(_apiEvent);
        });
    }

    // ---- Показ и скрытие ----

    /// <summary>Скрыть окно (вызывается из Revit).</summary>
    private void RequestHide()
    {
        // Marshalled because the request may come from Revit's thread.
        Dispatcher.Invoke(HideWindow);
    }

    private void HideWindow()
    {
        Hide();
    }

    /// <summary>Показать окно обратно (вызывается из Revit).</summary>
    private void RequestShow()
    {
        Dispatcher.Invoke(ShowWindow);
    }

    private void ShowWindow()
    {
        Show();
        // Activate brings the window back to the front after it is shown.
        Activate();
    }

    private void OnClosedHandler(object? s, EventArgs e)
    {
        // Unsubscribing from the static broker event stops it from calling this closed window.
        if (_linksConfirmedHandler != null)
            SelectionBroker.LinksConfirmed -= _linksConfirmedHandler;
        _onClosed?.Invoke();
    }

    /// <summary>Заполняет списки уровней низа и верха из уровней хоста и связей.</summary>
    private static void FillLevels(List<LevelChoice> src,
        ObservableCollection<LevelItemVM> bot, ObservableCollection<LevelItemVM> top)
    {
        // Levels are deduplicated by name plus rounded mm elevation, with a NUL separator so a
        // name's digits cannot merge with the number, and the first of each group is kept. For
        // example, host and link levels both named L1 at 0 ft become one entry. Entries are
        // labelled with a host or link prefix and sorted by ascending elevation.
        var orderedLevels = src
            .GroupBy(l => l.Name + "\0" + Math.Round(l.ElevFt * mmPerFoot))
            .Select(g =>
            {
                // Дубликаты отсеиваются по имени+высоте.
                var first = g.First();
                var key = (first.IsLink && !string.IsNullOrEmpty(first.LinkName)
                    ? Strings.AA_Group_Link + first.LinkName + Strings.AA_Group_LinkEnd
                    : Strings.AA_Group_Host) + first.Name + Strings.Dot + ProjUnits.Len(first.ElevFt, true);
                return new { first.ElevFt, Key = key };
            })
            .OrderBy(d => d.ElevFt)
            .ToList();

        // Отметки сохраняются по подписи уровня.
        var oldBot = new HashSet<string>(bot.Where(f => f.IsChecked).Select(f => f.Label));
        var oldTop = new HashSet<string>(top.Where(f => f.IsChecked).Select(f => f.Label));

        bot.Clear();
        top.Clear();
        foreach (var o in orderedLevels)
        {
            // Both lists get their own item objects with the same label and elevation.
            bot.Add(new LevelItemVM { Label = o.Key, ElevFt = o.ElevFt, IsChecked = oldBot.Contains(o.Key) });
            top.Add(new LevelItemVM { Label = o.Key, ElevFt = o.ElevFt, IsChecked = oldTop.Contains(o.Key) });
        }
    }

    private void UpdateHintText()
    {
        // Host counts come from the live items. When the no-structure mode is off and nothing is
        // checked, the summary shows the "all levels" text.
        var botCount = _bottomLevels.Count(f => f.IsChecked);
        var topCount = _topLevels.Count(f => f.IsChecked);
        var modes = new List<string>();
        if (_hostNoStructure) modes.Add(Lang.T(Strings.AA_NoStruct, Strings.AA_NoStructEn));
        if (botCount > 0)
            modes.Add(Lang.T(Strings.AA_LevelsCount + botCount,
                             Strings.AA_LevelsCountEn + botCount));
        if (topCount > 0)
            modes.Add(Lang.T(Strings.AA_CeilsCount + topCount,
                             Strings.AA_CeilsCountEn + topCount));
        summaryText.Text = modes.Count == 0 ? Lang.T(Strings.AA_AllLevels, Strings.AA_AllLevelsEn)
            : string.Join(Strings.Dot, modes);

        // Связи: число отмеченных уровней низа / верха.
        var downN = _links.Where(l => _selectedLinks.Contains(l.Id)).Sum(l => (l.CheckedBot ?? new List<double>()).Count);
        var upN = _links.Where(l => _selectedLinks.Contains(l.Id)).Sum(l => (l.CheckedTop ?? new List<double>()).Count);
        if (_selectedLinks.Count == 0)
            linkStatusText.Text = Lang.T(Strings.AA_NoChosen, Strings.AA_NoChosenEn);
        else if (downN == 0 && upN == 0)
            linkStatusText.Text = Lang.T(Strings.AA_AllLevels, Strings.AA_AllLevelsEn);
        else
            linkStatusText.Text = Lang.T(Strings.AA_LevelsCount + downN + Strings.AA_DownUpSep + upN,
                Strings.AA_LevelsCountEn + downN + Strings.AA_DownUpSepEn + upN);
    }
}

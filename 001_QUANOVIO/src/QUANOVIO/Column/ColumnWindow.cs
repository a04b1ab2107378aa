/*
 * Main window for placing Revit columns from picked CAD lines. Buttons and combo changes write the
 * requested ColumnAction and settings onto the shared ColumnEventHandler, then raise the external
 * event so the handler does the Revit work; ColumnWindow.Logic.cs handles the events the handler
 * raises back. Each request follows the same order: set the handler fields and Action, raise the
 * event, then show a status. The constructor wires up the handler events, combos, theme and stored
 * options, and OnClosing detaches the handler events. ValidateSelection lets outside code start a
 * placement and receive the outcome through completion callbacks instead of dialogs.
 */
using QUANOVIO.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.Column;

public partial class ColumnWindow : System.Windows.Window
{
    /// <summary>
    /// Shared by the text and column color combos. Value 0 is the no-color entry, and the steel
    /// combo gets an extra Value -1 "None" entry in front of these.
    /// </summary>
    private static readonly List<ColorOption> ColorOptions =
    [
        new ColorOption { Value = 0, Display = "色無し", ColorHex = "#6C7086" },
        new ColorOption { Value = 1, Display = Lang.T("赤 (1)", "Red (1)"), ColorHex = "#FF00A0" },
        new ColorOption { Value = 2, Display = Lang.T("黄 (2)", "Yellow (2)"), ColorHex = "#C0C0C0" },
        new ColorOption { Value = 3, Display = Lang.T("緑 (3)", "Green (3)"), ColorHex = "#00C800" },
        new ColorOption { Value = 4, Display = Lang.T("水色 (4)", "Cyan (4)"), ColorHex = "#FF40BF" },
        new ColorOption { Value = 5, Display = Lang.T("青 (5)", "Blue (5)"), ColorHex = "#4040BF" },
        new ColorOption { Value = 6, Display = Lang.T("紫 (6)", "Magenta (6)"), ColorHex = "#BF00BF" },
        new ColorOption { Value = 7, Display = "白 (7)", ColorHex = "#FFA500" },
        new ColorOption { Value = 8, Display = Lang.T("灰 (8)", "Gray (8)"), ColorHex = "#404040" },
        new ColorOption { Value = 9, Display = Lang.T("黄緑 (9)", "Yellow-green (9)"), ColorHex = "#CDD6F4" },
    ];

    private readonly ExternalEvent _externalEvent;
    private readonly ColumnEventHandler _handler;
    /// <summary>
    /// Set only by the Load types button, so OnTypesLoaded knows to open the type picker.
    /// </summary>
    private bool _typeLoadRequested;
    /// <summary>
    /// When set, View uses this window for hiding, showing and owning dialogs instead of this one.
    /// </summary>
    internal System.Windows.Window? ParentWindow;
    /// <summary>
    /// True while a run started by ValidateSelection is pending; the result and error handlers then
    /// call _cadPickAction instead of showing dialogs.
    /// </summary>
    private bool _validationMode;
    private Action<bool, string>? _cadPickAction;
    /// <summary>
    /// Set when a revision is applied without user confirmation, to suppress the next applied
    /// message.
    /// </summary>
    private bool _silentRefresh;

    public ColumnWindow(ExternalEvent externalEvent, ColumnEventHandler handler)
    {
        InitializeComponent();
        // The checkbox mirrors the static TypeOnlyMatch.Enabled setting in both directions, and
        // OnVisibilityChanged resyncs it whenever it becomes visible.
        TypeOnlyMatchCheck.IsChecked = TypeOnlyMatch.Enabled;
        TypeOnlyMatchCheck.Checked += (_, _) => TypeOnlyMatch.Enabled = true;
        TypeOnlyMatchCheck.Unchecked += (_, _) => TypeOnlyMatch.Enabled = false;
        TypeOnlyMatchCheck.IsVisibleChanged += OnVisibilityChanged;
        _externalEvent = externalEvent;
        _handler = handler;
        // These subscriptions are undone in OnClosing, so any new handler event has to be added in
        // both places.
        _handler.DataLoaded += OnDataLoaded;
        _handler.TypesLoaded += OnTypesLoaded;
        _handler.CADPicked += OnCADPicked;
        _handler.PlacementCompleted += OnPlacementCompleted;
        _handler.ErrorOccurred += OnErrorOccurred;
        _handler.RevisionCompared += OnRevisionCompared;
        _handler.RevisionApplied += OnRevisionApplied;
        TextColorCombo.ItemsSource = ColorOptions;
        // Default selections are Value 7 for text, 2 for columns and -1 (None) for steel; PlanArc
        // uses the same values as fallbacks.
        TextColorCombo.SelectedValue = (short)7;
        ColumnColorCombo.ItemsSource = ColorOptions;
        ColumnColorCombo.SelectedValue = (short)2;
        SteelColorCombo.ItemsSource = new[] { new ColorOption { Value = -1, Display = Lang.T("なし (LINE/ARCのみ)", "None (LINE/ARC only)"), ColorHex = "#808080" } }.Concat(ColorOptions).ToList();
        SteelColorCombo.SelectedValue = (short)-1;
        ThemeManager.Initialize();
        ApplyTheme(ThemeManager.ForWindow(this));
        ThemeManager.SetToggle(ThemeButton, ThemeManager.ForWindow(this));
        // Runs after the defaults above are set, and the closing handler captures the options
        // again.
        WindowOptionStore.Apply(this);
        ModelingColorSync.Attach(this, "column_controls", new Dictionary<string, string>
        {
            ["text_color"] = "text_color_combo",
            ["steel_color"] = "steel_color_combo",
            ["src_line_color"] = "src_color_combo",
            ["column_color"] = "column_color_combo",
        });
        Closing += OnClosingSaveOptions;
    }

    public void SetMode(ColumnMode mode)
    {
        ConcreteRadio.IsChecked = mode == ColumnMode.Concrete;
        SteelRadio.IsChecked = mode == ColumnMode.Steel;
        SrcRadio.IsChecked = mode == ColumnMode.Src;
    }

    private void OnToggleTheme(object sender, System.Windows.RoutedEventArgs e)
    {
        ThemeManager.ToggleWindow(this);
        ApplyTheme(ThemeManager.ForWindow(this));
        ThemeManager.SetToggle(ThemeButton, ThemeManager.ForWindow(this));
    }

    /// <summary>
    /// Replaces each named brush in the window's resources with a fixed palette. AccentGreen and
    /// AccentOrange are also read by the status labels in ColumnWindow.Logic.cs.
    /// </summary>
    private void ApplyTheme(bool dark)
    {
        if (dark)
        {
            SetBrush("BgColor", "#1E1E2E"); SetBrush("BgLight", "#313244"); SetBrush("BgLighter", "#45475A");
            SetBrush("AccentGreen", "#A6E3A1"); SetBrush("AccentBlue", "#F9E2AF"); SetBrush("AccentOrange", "#F9E2AF"); SetBrush("AccentRed", "#585B70");
            SetBrush("TextPrimary", "#CDD6F4"); SetBrush("TextSecondary", "#A6ADC8"); SetBrush("TextLocked", "#6C7086");
            SetBrush("BgHover", "#585B70"); SetBrush("BorderBrush", "#45475A"); SetBrush("TextMuted", "#585B70");
        }
        else
        {
            SetBrush("BgColor", "#EFF1F5"); SetBrush("BgLight", "#E6E9EF"); SetBrush("BgLighter", "#DCE0E8");
            SetBrush("AccentGreen", "#40A02B"); SetBrush("AccentBlue", "#D49400"); SetBrush("AccentOrange", "#D49400"); SetBrush("AccentRed", "#D20F39");
            SetBrush("TextPrimary", "#4C4F69"); SetBrush("TextSecondary", "#6C6F85"); SetBrush("TextLocked", "#9CA0B0");
            SetBrush("BgHover", "#E6E9EF"); SetBrush("BorderBrush", "#DCE0E8"); SetBrush("TextMuted", "#ACB0BE");
        }
    }
    private void SetBrush(string key, string hex)
        => Resources[key] = new System.Windows.Media.SolidColorBrush(
               (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

    private void OnModeChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        // The null guard covers calls made while the controls are still being created and these
        // fields are not yet set.
        if (SteelNoteLabel is null || SteelColorLabel is null || SteelColorCombo is null) return;
        SteelNoteLabel.Text = (SteelRadio.IsChecked == true) ? Lang.T("SRC テキスト 線色", "SRC text line color") : Lang.T("テキスト 線色", "Text line color");
        // The steel color choice is shown only in SRC mode.
        SteelColorLabel.Visibility = SteelColorCombo.Visibility = (SrcRadio.IsChecked == true) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private void OnPickCAD(object sender, System.Windows.RoutedEventArgs e)
    {
        // Hides the window so the user can pick in Revit; OnCADPicked or OnErrorOccurred shows it
        // again.
        View.Hide();
        _handler.Action = ColumnAction.PickCAD;
        SafeEvent.RaiseQueued(_externalEvent);
    }

    private void OnFamilyChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A family change reloads its types without setting _typeLoadRequested, so the picker
        // dialog does not open.
        if (FamilyCombo.SelectedItem is not Family family) return;
        _handler.SelectedFamily = family;
        _handler.Action = ColumnAction.LoadTypes;
        SafeEvent.RaiseQueued(_externalEvent);
    }

    private void OnLoadTypes(object sender, System.Windows.RoutedEventArgs e)
    {
        if (FamilyCombo.SelectedItem is null)
        {
            Msg.Notify(Lang.T("ファミリが選択されていません。", "No family selected."), Lang.T("エラー", "Error"));
            return;
        }
        _typeLoadRequested = true;
        _handler.Action = ColumnAction.LoadTypes;
        SafeEvent.RaiseQueued(_externalEvent);
    }

    private void OnSelectTypes()
    {
        // With nothing to choose from, no dialog opens; the type count label is refreshed only
        // when the dialog returns true.
        if (_handler.AvailableTypes is null || _handler.AvailableTypes.Count == 0) return;
        var selectWindow = new TypeSelectWindow(_handler.AvailableTypes, View);
        if (selectWindow.ShowDialog() == true) UpdateTypeStatus();
    }

    private void OnLoadData(object sender, System.Windows.RoutedEventArgs e)
    {
        _handler.Action = ColumnAction.LoadData;
        SafeEvent.RaiseQueued(_externalEvent);
        SetStatus(Lang.T("Revit データ取得中...", "Loading Revit data..."));
    }

    private System.Windows.Window View => ParentWindow ?? this;

    /// <summary>
    /// Callbacks are multicast: each added action is called with the success flag and message when
    /// a validation-mode run ends.
    /// </summary>
    internal void AddCompletionCallback(Action<bool, string> action) => _cadPickAction += action;
    internal void RemoveCompletionCallback(Action<bool, string> action) => _cadPickAction -= action;

    /// <summary>
    /// Returns null once a placement has been queued, or else a message naming the first missing
    /// input. The checks mirror ValidateInputs, so failures return here before its message boxes
    /// can appear. _validationMode is set before PlanArc so the result goes to the callbacks, and
    /// it is cleared again if planning fails.
    /// </summary>
    internal string? ValidateSelection()
    {
        if (!_handler.HasSelectedCAD) return Lang.T("先に CAD 線を選択してください。", "Pick CAD lines first.");
        if (FamilyCombo.SelectedItem is null) return Lang.T("ファミリが選択されていません。", "No family selected.");
        if (LevelCombo.SelectedItem is null) return Lang.T("レベルが選択されていません。", "No level selected.");
        var types = _handler.AvailableTypes;
        if (types is null || !types.Any(t => t.IsChecked))
            return Lang.T("タイプが選択されていません。「タイプを読込」してチェックを入れてください。", "No types selected. Click 'Load types' and check at least one.");
        _validationMode = true;
        if (PlanArc()) return null;
        _validationMode = false;
        return Lang.T("計画に失敗しました。", "Planning failed.");
    }

    private void OnRun(object sender, System.Windows.RoutedEventArgs e)
        => PlanArc();

    /// <summary>
    /// Copies mode, level, colors and the checked type symbols onto the handler, then queues
    /// PlaceColumns. It returns false without raising the event when inputs or a type choice are
    /// missing.
    /// </summary>
    private bool PlanArc()
    {
        if (!ValidateInputs()) return false;
        var symbols = _handler.AvailableTypes.Where(t => t.IsChecked).Select(t => t.Symbol).ToList();
        if (symbols.Count == 0)
        {
            Msg.Notify(Lang.T("タイプが選択されていません。「タイプを読込」してチェックを入れてください。", "No types selected. Click 'Load types' and check at least one."), Lang.T("エラー", "Error"));
            return false;
        }
        // Steel wins if checked, then SRC; anything else is Concrete.
        _handler.Mode = SteelRadio.IsChecked == true ? ColumnMode.Steel : SrcRadio.IsChecked == true ? ColumnMode.Src : ColumnMode.Concrete;
        // Null selections fall back to the same defaults the constructor sets.
        _handler.SteelColor = (short)(SteelColorCombo.SelectedValue ?? (short)-1);
        _handler.SelectedLevel = LevelCombo.SelectedItem as Level;
        _handler.TextColor = (short)(TextColorCombo.SelectedValue ?? (short)7);
        _handler.ColumnColor = (short)(ColumnColorCombo.SelectedValue ?? (short)2);
        _handler.SelectedTypes = symbols;
        _handler.Action = ColumnAction.PlaceColumns;
        SafeEvent.RaiseQueued(_externalEvent);
        SetStatus(Lang.T("処理中...", "Processing..."));
        return true;
    }

    /// <summary>
    /// Checks the CAD pick, family and level in that order and shows one message box for the first
    /// missing item.
    /// </summary>
    private bool ValidateInputs()
    {
        if (!_handler.HasSelectedCAD)
        {
            Msg.Notify(Lang.T("先に CAD 線を選択してください。", "Pick CAD lines first."), Lang.T("エラー", "Error"));
            return false;
        }
        if (FamilyCombo.SelectedItem is null)
        {
            Msg.Notify(Lang.T("ファミリが選択されていません。", "No family selected."), Lang.T("エラー", "Error"));
            return false;
        }
        if (LevelCombo.SelectedItem is null)
        {
            Msg.Notify(Lang.T("レベルが選択されていません。", "No level selected."), Lang.T("エラー", "Error"));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Detaches every handler event wired in the constructor, so later handler events no longer
    /// reach this window.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _handler.DataLoaded -= OnDataLoaded;
        _handler.TypesLoaded -= OnTypesLoaded;
        _handler.CADPicked -= OnCADPicked;
        _handler.PlacementCompleted -= OnPlacementCompleted;
        _handler.ErrorOccurred -= OnErrorOccurred;
        _handler.RevisionCompared -= OnRevisionCompared;
        _handler.RevisionApplied -= OnRevisionApplied;
    }

    private void OnCompare(object sender, System.Windows.RoutedEventArgs e)
    {
        // Comparing needs a CAD selection; family and level are not checked here.
        if (!_handler.HasSelectedCAD)
        {
            Msg.Notify(Lang.T("先に CAD 線を選択してください。", "Pick CAD lines first."), Lang.T("エラー", "Error"));
            return;
        }
        _handler.Action = ColumnAction.CompareRevision;
        SafeEvent.RaiseQueued(_externalEvent);
        SetStatus(Lang.T("改訂を確認中...", "Checking revision..."));
    }
}

/*
 * A WPF dialog that collects a name, a note and a color hex for an issue group, in either Save
 * mode (new group) or Edit mode (existing group). The constructor applies the window theme, fills
 * the fields, sets the localized labels, and then shows either the composite-mode selector (Save)
 * or the add-target panel (Edit). The add buttons copy the edited group, the chosen link target
 * and the typed ID into MainViewModel and then run its commands. Confirm trims the inputs, stores
 * the composite-mode choice in Save mode, raises Confirmed with (name, note, hex) and closes;
 * Cancel only closes.
 */
using System;
using System.Windows;
using QUANOVIO.IssueRecord.UI.ViewModels;

namespace QUANOVIO.IssueRecord.UI;

/// <summary>
/// IssueEditWindow.xaml の code-behind。
/// Save モード：Name + Note 入力／Edit モード：Name + Note 編集。
/// Confirmed イベントで確定値を通知し、Cancel でウィンドウを閉じる。
/// </summary>
public partial class IssueEditWindow : Window
{
    /// <summary>
    /// Chooses which panel is visible, and whether OnConfirm writes the composite-mode selection
    /// back to the view model.
    /// </summary>
    public enum Mode { Save, Edit }

    private readonly Mode                         _mode;
    private readonly MainViewModel                _vm;
    /// <summary>
    /// May be null; it is read only by the add handlers, which make it the view model's
    /// SelectedGroup before running a command.
    /// </summary>
    private readonly IssueGroupViewModel?         _target;
    /// <summary>
    /// Not readonly because the color picker replaces it; its current value is the third argument
    /// of Confirmed.
    /// </summary>
    private          string                       _hex;

    /// <summary>
    /// Arguments are the trimmed name, the trimmed note and the hex string, in that order. It is
    /// raised only from OnConfirm, so closing through Cancel never raises it.
    /// </summary>
    public event Action<string, string, string>? Confirmed;

    /// <summary>
    /// 新規登録／編集ダイアログを初期化します。
    /// Edit 時はリンク対象セレクタも初期化します。
    /// </summary>
    public IssueEditWindow(MainViewModel vm, Mode mode, string name, string note, string color, IssueGroupViewModel? target = null)
    {
        _vm     = vm;
        _mode   = mode;
        _target = target;
        // A null or empty color falls back to a fixed default hex, so both the swatch and
        // Confirmed always carry a non-empty value.
        _hex    = string.IsNullOrEmpty(color) ? "#FF6B00" : color;
        // This must run before any named control such as nameBox is used below.
        InitializeComponent();

        Shared.ThemeManager.Initialize();
        // ApplyTheme overwrites brush entries in this window's own Resources, chosen by the
        // dark/light flag returned for this window.
        ApplyTheme(Shared.ThemeManager.ForWindow(this));

        nameBox.Text = name ?? string.Empty;
        noteBox.Text = note ?? string.Empty;
        // This has to come after _hex is set; a hex that cannot be parsed shows as gray.
        UpdateColorPreview();
        
        // UI文言をセット
        nameLabel.Text = Shared.Lang.T("名称", "Name");
        noteLabel.Text = Shared.Lang.T("備考", "Note");
        cancelButton.Content = Shared.Lang.T("閉じる", "Close");

        if (_mode == Mode.Save)
        {
            Title           = Shared.Lang.T("登録", "Register");
            titleText.Text  = Shared.Lang.T("登録", "Register");
            subtitleText.Text = Shared.Lang.T("グループを新規作成", "Create New Group");
            confirmButton.Content = Shared.Lang.T("登録", "Save");
            compositeModeLabel.Text = Shared.Lang.T("ボタンの機能", "Button Function");
            // The selector starts at the view model's stored index, and OnConfirm writes it back.
            compositeModeBox.SelectedIndex = vm.CompositeModeIndex;
        }
        else
        {
            // Because this panel is hidden in Edit mode, and OnConfirm checks the mode, the
            // composite-mode index is never written back here.
            compositeModePanel.Visibility = Visibility.Collapsed;
            Title           = Shared.Lang.T("編集", "Edit");
            titleText.Text  = Shared.Lang.T("編集", "Edit");
            // Shows the edited group's name, or nothing when no target was passed.
            subtitleText.Text = target != null ? target.Name : string.Empty;
            confirmButton.Content = Shared.Lang.T("登録", "Save");
            addTargetPanel.Visibility = Visibility.Visible;

            addTargetLabel.Text = Shared.Lang.T("保存先グループ", "Target Group");

            addByPickButton.Content = Shared.Lang.T("追加(ピック)", "Add (Pick)");
            addByIdButton.Content = Shared.Lang.T("追加(ID)", "Add (ID)");
            
            addByIdBox.ToolTip = Shared.Lang.T("要素IDを入力して追加", "Enter Element ID to add");
            addByIdLabel.Text = Shared.Lang.T("追加対象", "Target");

            // Assignment of sources
            linkTargetBox.ItemsSource = vm.LinkTargets;
            // ItemsSource is set first so that the view model's current link target can be matched
            // inside the list.
            linkTargetBox.SelectedItem = vm.SelectedLinkTarget;
        }

        // Focus is deferred to Loaded because the text box cannot take keyboard focus before the
        // window is shown.
        Loaded += OnNameFieldLoaded;
    }

    /// <summary>
    /// プレビューの背景色を現在の HEX 値に合わせて更新します。
    /// </summary>
    private void UpdateColorPreview()
    {
        // ConvertFromString throws on a string it cannot parse; any exception falls back to a gray
        // swatch instead of failing.
        try
        {
            colorSwatch.Background =
                new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_hex));
        }
        catch { colorSwatch.Background = System.Windows.Media.Brushes.Gray; }
    }

    /// <summary>
    /// カラー選択ダイアログを開き、選択結果をこのダイアログに反映します。
    /// </summary>
    private void OnPickColor(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The picker opens seeded with the current hex and is owned by this dialog.
        var dlg = new ColorPickerWindow(_hex) { Owner = this };
        // ShowDialog returns a nullable bool; only true applies the new color, and false or null
        // keeps the previous one.
        if (dlg.ShowDialog() == true)
        {
            _hex = dlg.SelectedHex;
            UpdateColorPreview();
        }
    }

    /// <summary>
    /// 選択ピック連携ボタンの動作を行い、選択モードで登録を実行します。
    /// </summary>
    private void OnAddPick(object sender, RoutedEventArgs e)
    {
        // The command then acts on the group being edited; with no target, the view model's
        // current selection is left as is.
        if (_target != null) _vm.SelectedGroup = _target;
        // The "as" cast yields null when nothing is selected.
        _vm.SelectedLinkTarget = linkTargetBox.SelectedItem as AddTargetOption;
        // The command is skipped silently when it is null or CanExecute returns false.
        if (_vm.AddByPickCommand != null && _vm.AddByPickCommand.CanExecute(null))
            _vm.AddByPickCommand.Execute(null);
    }

    /// <summary>
    /// Works like OnAddPick, but it also copies the typed ID into AddByIdInput before the command
    /// runs.
    /// </summary>
    private void OnAddById(object sender, RoutedEventArgs e)
    {
        if (_target != null) _vm.SelectedGroup = _target;
        _vm.SelectedLinkTarget = linkTargetBox.SelectedItem as AddTargetOption;
        _vm.AddByIdInput = addByIdBox.Text;
        
        if (_vm.AddByIdCommand != null && _vm.AddByIdCommand.CanExecute(null))
            _vm.AddByIdCommand.Execute(null);
            
        // The box is cleared whether or not the command ran.
        addByIdBox.Clear();
    }

    /// <summary>
    /// OK 押下時の処理。入力値と色を親へ通知してウィンドウを閉じます。
    /// Save モード時は、現在の CompositeModeIndex を保存します。
    /// </summary>
    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // The null check guards against a null Text before trimming; for example "  A  " becomes
        // "A".
        var name = (nameBox.Text ?? string.Empty).Trim();
        var note = (noteBox.Text ?? string.Empty).Trim();
        
        // Save mode: persist the display-function preference back
        if (_mode == Mode.Save && compositeModeBox.SelectedIndex >= 0)
        {
            _vm.CompositeModeIndex = compositeModeBox.SelectedIndex;
        }
        
        // Handlers run while the dialog is still open, because Close comes after; with no
        // subscriber nothing is reported.
        Confirmed?.Invoke(name, note, _hex);
        Close();
    }

    /// <summary>
    /// Cancel 押下時の処理。変更を破棄してウィンドウを閉じます。
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Both branches write the same eight resource keys, so either theme replaces every key the
    /// other one sets.
    /// </summary>
    private void ApplyTheme(bool isDark)
    {
        if (isDark)
        {
            SetBrush("BrushWindowBackground",       "#2D2D30");
            SetBrush("BrushWindowBorder",           "#3F3F46");
            SetBrush("BrushContainerBackground",    "#202025");
            SetBrush("BrushContainerBorder",        "#35353A");
            SetBrush("BrushDivider",                "#35353A");
            SetBrush("BrushPanelBackground",        "#202025");
            SetBrush("BrushButtonBorder",           "#35353A");
            SetBrush("TitleText",                   "#F1F1F1");
        }
        else
        {
            SetBrush("BrushWindowBackground",       "#FFFFFF");
            SetBrush("BrushWindowBorder",           "#CFCFCF");
            SetBrush("BrushContainerBackground",    "#FFFFFF");
            SetBrush("BrushContainerBorder",        "#D5D5D5");
            SetBrush("BrushDivider",                "#DBDBDB");
            SetBrush("BrushPanelBackground",        "#F5F6F8");
            SetBrush("BrushButtonBorder",           "#D5D5D5");
            SetBrush("TitleText",                   "#1F2430");
        }
    }

    private void SetBrush(string key, string hex)
    {
        // Replaces the window-level resource under the key. A parse failure is not caught here,
        // unlike in UpdateColorPreview.
        Resources[key] = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
    }

    /// <summary>
    /// ウィンドウ表示時にNameを選択して入力しやすくします。
    /// </summary>
    private void OnNameFieldLoaded(object sender, RoutedEventArgs e)
    {
        nameBox.Focus();
        // Selecting all the prefilled text lets typing replace the existing name at once.
        nameBox.SelectAll();
    }
}

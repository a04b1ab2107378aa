/*
 * Code-behind for a window that lists Revit files from an AutoDetachViewModel, grouped by
 * SubFolder, with check-box selection, a theme toggle and a "copy server files" check box. Row
 * check boxes change each item's IsSelected. The Remove button passes the checked items back to
 * the view model. _rowClickAnchorItem carries the last clicked row between the two check-box
 * handlers so that Shift can mark a range. _chkReady is shared by SyncModeOptions and
 * ChkCopyServer_Click so that values set by code are never written back to
 * NetPath.CopyServerFiles.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Failures;
using QUANOVIO.AutoDetach.Models;
using QUANOVIO.AutoDetach.ViewModels;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoDetach.Views;

public partial class AutoDetachWindow : Window
{
    // Shift+クリック範囲選択の起点行を覚えておく
    private RevitFileItem _rowClickAnchorItem;
    // チェック変更を保存値へ書き戻してよいか (同期中は false)
    private bool _chkReady;
    /// <summary>
    /// Read by SyncModeOptions; while it is still null, no mode counts as forcing the copy option.
    /// </summary>
    private AutoDetachViewModel _vm;

    public AutoDetachWindow(AutoDetachViewModel vm)
    {
        InitializeComponent();
        copyServerFilesCheckBox.IsChecked = NetPath.CopyServerFiles;
        copyServerFilesCheckBox.IsVisibleChanged += ChkCopyServer_IsVisibleChanged;
        _chkReady = true;
        DataContext = vm;
        // Must be assigned before SyncModeOptions runs below, or the mode lock would not apply to
        // the first display.
        _vm = vm;
        vm.PropertyChanged += Vm_PropertyChanged;
        SyncModeOptions();
        ThemeManager.Initialize();
        ApplyToggleTheme(ThemeManager.ForWindow(this));
        FontScaler.Attach(this);
        TypeAhead.Attach(this);
        // If wrapping the grid with a filter box fails, the window still opens, just without the
        // filter box.
        try { ItemsFilterHelper.WrapWithFilterBox(filesGrid, ItemsFilterHelper.FindEnclosingBorder(filesGrid), null); } catch { }
        Loaded += OnWindowLoaded;
    }

    #region File list: Remove / Theme

    private void BtnRemove_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while the view model reports busy, so the list cannot shrink during a running
        // job.
        if (DataContext is not AutoDetachViewModel vm || vm.IsBusy)
        {
            return;
        }

        // Uses the row check-box state (IsSelected), not the grid's highlighted selection.
        var detached = vm.FileList.Where((RevitFileItem i) => i.IsSelected).ToList();
        if (detached.Count == 0)
        {
            Msg.Notify(this, Lang.T("確認", "Confirm"), Lang.T("削除対象がありません。\n対象のファイル名のチェックボックスをクリックして選択してください。", "Nothing to remove.\nClick the check box of a file name to select it."), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Asks only when every row is checked and there is more than one: 3 of 3 prompts, 2 of 3
        // or 1 of 1 removes at once; anything but Yes cancels.
        if (detached.Count == vm.FileList.Count && vm.FileList.Count > 1 && Msg.Show(this, Lang.T($"一覧の {detached.Count} 件をすべて削除しますか?", $"Remove all {detached.Count} files from the list?"), Lang.T("確認", "Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        vm.RemoveItems(detached);
    }

    private void BtnTheme_Click(object s, RoutedEventArgs e)
    {
        ThemeManager.ToggleWindow(this);
        // Reads the window's new theme state after toggling and rewrites the palette to match.
        ApplyToggleTheme(ThemeManager.ForWindow(this));
    }

    // 画面固有のリソース色を差し替え、OnOff 色を共通スタイルに適用
    private void ApplyToggleTheme(bool dark)
    {
        // Both branches write the same twelve keys, so switching fully replaces the previous
        // palette.
        if (dark)
        {
            SetBrush(ThemeManager.KeyAccent, "#89B4FA");
            SetBrush(ThemeManager.KeyAccentHover, "#74C7EC");
            SetBrush(ThemeManager.KeyAccentPressed, "#89DCEB");
            SetBrush(ThemeManager.KeyAccentFg, "#1E1E2E");
            SetBrush(ThemeManager.KeyAccentSoft, "#45417D");
            SetBrush(ThemeManager.KeyGridHover, "#33345A");
            SetBrush(ThemeManager.KeyGridSelected, "#45475A");
            SetBrush(ThemeManager.KeyGridSelectedHover, "#585B70");
            SetBrush(ThemeManager.KeyTextPrimary, "#F5F5FA");
            SetBrush(ThemeManager.KeyTextMuted, "#A6ADC8");
            SetBrush(ThemeManager.KeyTextSubtle, "#7F849C");
            SetBrush(ThemeManager.KeyBorder, "#313244");
        }
        else
        {
            SetBrush(ThemeManager.KeyAccent, "#1E66F5");
            SetBrush(ThemeManager.KeyAccentHover, "#209FB5");
            SetBrush(ThemeManager.KeyAccentPressed, "#04A5E5");
            SetBrush(ThemeManager.KeyAccentFg, "#EFF1F5");
            SetBrush(ThemeManager.KeyAccentSoft, "#CFDBF0");
            SetBrush(ThemeManager.KeyGridHover, "#E0E8F8");
            SetBrush(ThemeManager.KeyGridSelected, "#CCD8F0");
            SetBrush(ThemeManager.KeyGridSelectedHover, "#B8C8E8");
            SetBrush(ThemeManager.KeyTextPrimary, "#50556A");
            SetBrush(ThemeManager.KeyTextMuted, "#70768C");
            SetBrush(ThemeManager.KeyTextSubtle, "#9CA0B0");
            SetBrush(ThemeManager.KeyBorder, "#CCD0DA");
        }

        ThemeManager.SetToggle(themeButton, dark);
    }

    private void SetBrush(string key, string hex)
    {
        // Stored in this window's own Resources, so other windows keep their colors; an unparsable
        // hex string would throw here.
        Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        var items = filesGrid.Items;
        // The count check keeps a repeated Loaded event from adding a second SubFolder grouping.
        if (items != null && items.CanGroup && items.GroupDescriptions.Count == 0)
        {
            items.GroupDescriptions.Add(new PropertyGroupDescription("SubFolder"));
        }
    }

    #endregion

    #region Filter text box scroll

    private void Filter_TextChanged(object s, TextChangedEventArgs e)
    {
        if (s is not TextBox box)
        {
            return;
        }
        // Deferred to Loaded priority so the new text is laid out first; scrolling to
        // double.MaxValue then shows the end of the text, and any failure is ignored.
        _ = box.Dispatcher.BeginInvoke(new Action(delegate
        {
            try
            {
                box.ScrollToHorizontalOffset(double.MaxValue);
            }
            catch
            {
            }
        }), DispatcherPriority.Loaded);
    }

    #endregion

    #region Multi-select: PreviewMouseLeftButtonDown + Shift range

    private void CheckBox_RowClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not CheckBox cb)
        {
            return;
        }

        if (cb.DataContext is not RevitFileItem item)
        {
            return;
        }

        // Every row touched by this click gets the clicked row's flipped state, not its own
        // flipped state.
        var newValue = !item.IsSelected;
        var shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
        // Taken from the grid's view, so range indexes follow the displayed (filtered, grouped)
        // order.
        var items = filesGrid.Items.OfType<RevitFileItem>().ToList();
        var selected = filesGrid.SelectedItems.OfType<RevitFileItem>().ToList();

        // A Shift-click on the anchor row itself falls through to the other cases.
        if (shift && _rowClickAnchorItem != null && !ReferenceEquals(_rowClickAnchorItem, item))
        {
            // 範囲選択: アンカー行からクリック行までの全行を item の値で上書き
            var anchorIdx = items.IndexOf(_rowClickAnchorItem);
            var currentIdx = items.IndexOf(item);
            // If the anchor is no longer in the view, nothing changes. Example: anchor at 5, click
            // at 2, row 2 unchecked, so rows 2 to 5 become checked.
            if (anchorIdx >= 0 && currentIdx >= 0)
            {
                var (lo, hi) = anchorIdx <= currentIdx ? (anchorIdx, currentIdx) : (currentIdx, anchorIdx);
                for (var i = lo; i <= hi; i++)
                {
                    items[i].IsSelected = newValue;
                }
            }
        }
        else if (selected.Count > 1 && selected.Contains(item) && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            // 多重選択中の行クリックは選択行全体をトグル (Excel / Explorer 方式)
            foreach (var sel in selected)
            {
                sel.IsSelected = newValue;
            }
        }
        else
        {
            item.IsSelected = newValue;
        }

        // The anchor moves to the clicked row even after a range, so the next Shift-click measures
        // from here.
        _rowClickAnchorItem = item;
        // Marking the event handled keeps the check box from toggling again on its own after
        // IsSelected was already set.
        e.Handled = true;
    }

    private void CheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not RevitFileItem item)
        {
            return;
        }

        // Clicks that reach the check box's own Click event also move the range anchor.
        _rowClickAnchorItem = item;
    }

    #endregion

    #region Copy server files option (mode-linked)

    // 表示時・モード変化時に保存値とモードへ追従する
    private void ChkCopyServer_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only becoming visible triggers a re-sync; hiding does nothing.
        if (copyServerFilesCheckBox.IsVisible)
        {
            SyncModeOptions();
        }
    }

    private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these three mode flags affect whether the copy option is locked.
        if (e.PropertyName == nameof(AutoDetachViewModel.RemoveLinks)
            || e.PropertyName == nameof(AutoDetachViewModel.RemoveCadLinks)
            || e.PropertyName == nameof(AutoDetachViewModel.ForceDetach))
        {
            SyncModeOptions();
        }
    }

    // リンク削除・強制デタッチ時はコピーを固定でオンにし、操作不可にする
    private void SyncModeOptions()
    {
        try
        {
            var forced = _vm != null && (_vm.RemoveLinks || _vm.RemoveCadLinks || _vm.ForceDetach);
            // Closes the write-back path so the value assigned below is not saved as the user's
            // choice.
            _chkReady = false;
            // The stored setting is left untouched: with it false, turning ForceDetach on shows
            // checked and disabled, and turning it off again shows unchecked and enabled.
            copyServerFilesCheckBox.IsChecked = forced || NetPath.CopyServerFiles;
            copyServerFilesCheckBox.IsEnabled = !forced;
        }
        catch
        {
        }
        finally
        {
            // Restored in finally so a failed assignment cannot leave saving turned off for good.
            _chkReady = true;
        }
    }

    private void ChkCopyServer_Click(object sender, RoutedEventArgs e)
    {
        // 同期中・操作不可のときは保存しない
        if (!_chkReady)
        {
            return;
        }

        // A disabled box shows the forced value, which must not overwrite the saved preference.
        if (!copyServerFilesCheckBox.IsEnabled)
        {
            return;
        }

        // An indeterminate (null) state is saved as false.
        NetPath.CopyServerFiles = copyServerFilesCheckBox.IsChecked == true;
    }

    #endregion
}

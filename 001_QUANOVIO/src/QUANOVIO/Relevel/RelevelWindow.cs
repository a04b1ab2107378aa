/*
 * A WPF window for the relevel tool that never calls the Revit API itself. It sets the handler's
 * Action (Collect or Apply) and raises the external event. It then waits for the handler's
 * Collected, Applied or ErrorOccurred event and runs the UI update through the Dispatcher. The
 * handler's Rows and Levels lists are shared state: the window binds them, edits each row's Apply
 * and Target, and hands the rows back in RowsToApply. Theme colours are written as brushes into
 * the window's Resources under fixed keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.Relevel
{
    // ──────────────────────────── WINDOW ────────────────────────────
    public partial class RelevelWindow : Window
    {
        /// <summary>
        /// Both are supplied by the caller. The window only raises the event; the work happens in
        /// the handler.
        /// </summary>
        private readonly ExternalEvent relevelEvent;
        private readonly RelevelEventHandler relevelHandler;

        public RelevelWindow(ExternalEvent apiEvent, RelevelEventHandler handler)
        {
            InitializeComponent();
            relevelEvent   = apiEvent;
            relevelHandler = handler;

            relevelHandler.Collected    += OnDataCollected;
            relevelHandler.Applied      += OnApplied;
            relevelHandler.ErrorOccurred+= OnError;
            // Unsubscribing on Closing stops the handler, which can outlive this window, from
            // calling into it after it closes.
            Closing += (_, __) =>
            {
                relevelHandler.Collected    -= OnDataCollected;
                relevelHandler.Applied      -= OnApplied;
                relevelHandler.ErrorOccurred-= OnError;
            };

            // The theme manager is initialised before this window's dark flag is read. The flag
            // then drives both the brushes and the toggle button's state.
            QUANOVIO.Shared.ThemeManager.Initialize();
            OnThemeT(QUANOVIO.Shared.ThemeManager.ForWindow(this));
            QUANOVIO.Shared.ThemeManager.SetToggle(themeButton, QUANOVIO.Shared.ThemeManager.ForWindow(this));
        }

        private void OnToggleT(object sender, RoutedEventArgs e)
        {
            // The window's theme is flipped first, so both calls below read the new state.
            QUANOVIO.Shared.ThemeManager.ToggleWindow(this);
            OnThemeT(QUANOVIO.Shared.ThemeManager.ForWindow(this));
            QUANOVIO.Shared.ThemeManager.SetToggle(themeButton, QUANOVIO.Shared.ThemeManager.ForWindow(this));
        }

        private void OnThemeT(bool isDark)
        {
            // Both branches set the same thirteen keys, so switching theme replaces the whole
            // palette and leaves no brush from the old one.
            if (isDark)
            {
                SetBrush("Bg0", "#1E1E1E");
                SetBrush("Bg1", "#252526");
                SetBrush("Bg2", "#2D2D30");
                SetBrush("Border", "#3F3F46");
                SetBrush("Text0", "#CCCCCC");
                SetBrush("Text1", "#969696");
                SetBrush("Text2", "#6F6F6F");
                SetBrush("CmbBg", "#2D2D30");
                SetBrush("BtnPrimary", "#0098FF");
                SetBrush("BtnPrimaryText", "#FFFFFF");
                SetBrush("NeutralBg", "#3C3C3C");
                SetBrush("WarnBg", "#3A3000");
                SetBrush("ErrBg", "#3A1414");
            }
            else
            {
                SetBrush("Bg0", "#F3F3F3");
                SetBrush("Bg1", "#FFFFFF");
                SetBrush("Bg2", "#E4E4E4");
                SetBrush("Border", "#D4D4D4");
                SetBrush("Text0", "#333333");
                SetBrush("Text1", "#616161");
                SetBrush("Text2", "#767676");
                SetBrush("CmbBg", "#FFFFFF");
                SetBrush("BtnPrimary", "#007ACC");
                SetBrush("BtnPrimaryText", "#FFFFFF");
                SetBrush("NeutralBg", "#EEEEEE");
                SetBrush("WarnBg", "#FFF4CE");
                SetBrush("ErrBg", "#FDE7E9");
            }
        }

        private void SetBrush(string key, string hex)
        {
            // Replaces whatever brush was stored under the key. A six-digit "#RRGGBB" string
            // parses to a fully opaque colour.
            Resources[key] = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        private void OnClearDelta(object sender, RoutedEventArgs e)
        {
            // Reloads by queuing a Collect. The grid and both level lists are rebuilt when the
            // handler raises Collected.
            ShowStatus(QUANOVIO.Shared.Lang.T("Reloading grid and level list…","Đang tải lại bảng grid và level…"));
            relevelHandler.Action = RelevelAction.Collect;
            QUANOVIO.Shared.SafeEvent.RaiseQueued(relevelEvent);
        }

        private void Dispatch(Action a)
        {
            // Invoke is synchronous: the caller waits until the action has run on the window's UI
            // thread.
            Dispatcher.Invoke(a);
        }

        private void OnSelectAll(object sender, RoutedEventArgs e)   => SetAllApply(true);
        private void OnDeselectAll(object sender, RoutedEventArgs e) => SetAllApply(false);

        private void SetAllApply(bool value)
        {
            // Does nothing before the first collect. Only the Apply tick changes; rows whose delta
            // is zero still get ticked.
            if (relevelHandler.Rows == null) return;
            foreach (var r in relevelHandler.Rows) r.Apply = value;
        }

        private void OnMapAll(object sender, RoutedEventArgs e)
        {
            var fromItem = fromLevelComboBox.SelectedItem as LevelOption;
            var toItem   = toLevelComboBox.SelectedItem as LevelOption;
            if (fromItem == null || toItem == null)
            {
                ShowStatus(QUANOVIO.Shared.Lang.T("Please choose From and To levels.","Vui lòng chọn Level From và To."));
                return;
            }
            // Level ids are compared as long values through IdVal, not by ElementId reference.
            if (RelevelRow.IdVal(fromItem.Id) == RelevelRow.IdVal(toItem.Id))
            {
                ShowStatus(QUANOVIO.Shared.Lang.T("From and To are the same; nothing to do.","Level From và To giống nhau, không có gì để thay."));
                return;
            }

            if (relevelHandler.Rows == null) return;
            long fromIdVal = RelevelRow.IdVal(fromItem.Id);
            long toIdVal   = RelevelRow.IdVal(toItem.Id);
            int count = 0;
            // Only rows whose FromLevelId matches the chosen From get a new Target, and their
            // Apply tick is left alone. For example, if three rows come from the chosen From
            // level, all three are retargeted and the status reports 3 rows.
            foreach (var r in relevelHandler.Rows)
            {
                if (RelevelRow.IdVal(r.FromLevelId) != fromIdVal) continue;
                var match = r.Levels.FirstOrDefault(l => RelevelRow.IdVal(l.Id) == toIdVal);
                // The LevelOption from the row's own Levels list is preferred, so Target stays one
                // of the items that row offers. The combo's item is used only when the row's list
                // has no level with that id.
                r.Target = match ?? toItem;
                count++;
            }
            ShowStatus(count > 0
                ? QUANOVIO.Shared.Lang.T($"Applied target = '{fromItem.Name}' → '{toItem.Name}' to {count} row(s).", $"Đã áp map '{fromItem.Name}' → '{toItem.Name}' cho {count} dòng.")
                : QUANOVIO.Shared.Lang.T($"No rows have host '{fromItem.Name}' as their From.", $"Không có dòng nào có Level From = '{fromItem.Name}'."));
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            // Commit any in-row edit still in the datagrid so the edited value lands on the source.
            try
            {
                rowsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, exitEditingMode: true);
                rowsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row,  exitEditingMode: true);
            }
            catch { }

            if (relevelHandler.Rows == null || relevelHandler.Rows.Count == 0)
            {
                ShowStatus(QUANOVIO.Shared.Lang.T("No rows. Pick a level and click Preview first.","Không có dòng nào. Nhấn 'Chọn mục' để chọn level trước."));
                return;
            }
            // A row counts only if it is both ticked and Changed. The count serves the guard and
            // the status text.
            int selected = relevelHandler.Rows.Count(r => r.Apply && r.Changed);
            if (selected == 0)
            {
                QUANOVIO.Shared.Msg.Notify(QUANOVIO.Shared.Lang.T("No row is ticked, or delta is 0 on every row. Nothing to move.","Không có dòng nào được chọn hoặc Δ = 0 trên tất cả dòng."), "Relevel");
                return;
            }

            // The whole Rows list is handed over, including rows that are unticked or unchanged.
            // RowsToApply and Action are set before the raise, so the queued event sees both.
            relevelHandler.RowsToApply = relevelHandler.Rows;
            relevelHandler.Action      = RelevelAction.Apply;
            ShowStatus(QUANOVIO.Shared.Lang.T($"Moving {selected} row(s)… please wait.", $"Đang di chuyển {selected} dòng… vui lòng đợi trong giây lát."));
            QUANOVIO.Shared.SafeEvent.RaiseQueued(relevelEvent);
        }

        private void OnDataCollected()
        {
            Dispatch(() =>
            {
                // The grid is rebound before the empty check, so a collect that finds nothing
                // clears any old rows from view.
                rowsGrid.ItemsSource = relevelHandler.Rows;

                var seenFromIds = new HashSet<long>();
                var fromLevels  = new List<LevelOption>();
                // Builds the From list from each row's FromLevelId, skipping ids already seen. For
                // example, rows from A, B, A give A and B. Ids with no entry in Levels are
                // dropped, and the rest are sorted by elevation.
                foreach (var r in relevelHandler.Rows)
                {
                    long fromIdVal = RelevelRow.IdVal(r.FromLevelId);
                    if (!seenFromIds.Add(fromIdVal)) continue;
                    var level = relevelHandler.Levels.FirstOrDefault(l => RelevelRow.IdVal(l.Id) == fromIdVal);
                    if (level != null) fromLevels.Add(level);
                }

                fromLevelComboBox.ItemsSource = fromLevels.OrderBy(l => l.Elevation).ToList();
                // The To list offers every level, not only levels that rows are currently on.
                toLevelComboBox.ItemsSource   = relevelHandler.Levels;
                // The first item of each list is preselected, so Map All works without a manual
                // pick.
                if (fromLevelComboBox.Items.Count > 0) fromLevelComboBox.SelectedIndex = 0;
                if (toLevelComboBox.Items.Count > 0)   toLevelComboBox.SelectedIndex   = 0;

                if (relevelHandler.Rows.Count == 0)
                {
                    ShowStatus(QUANOVIO.Shared.Lang.T("No elements were found to relevel.", "Không tìm thấy đối tượng nào để đổi level."));
                    return;
                }
                ShowStatus(QUANOVIO.Shared.Lang.T(
                    $"{relevelHandler.Rows.Count} row(s) loaded. Choose target levels, tick the rows and click Apply.",
                    $"{relevelHandler.Rows.Count} dòng đã được tải. Chọn level đích, tick các dòng cần đổi rồi nhấn Áp dụng để thực hiện."));
            });
        }

        private void OnApplied(string msg)
        {
            Dispatch(() =>
            {
                ShowStatus(msg);
                QUANOVIO.Shared.Msg.Notify(msg, "Relevel", MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }

        private void OnError(string msg)
        {
            Dispatch(() =>
            {
                // Show and Activate bring the window to the front, so the warning is seen even if
                // the window was behind Revit.
                Show();
                Activate();
                ShowStatus(msg);
                QUANOVIO.Shared.Msg.Notify(msg, "Relevel", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        private void ShowStatus(string msg)
        {
            messageText.Text = msg;
            // A null or empty message collapses the status border instead of leaving an empty bar.
            messageBorder.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}

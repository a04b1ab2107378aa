/*
 * Pastes tab-separated clipboard text into the schedule or take-off grid, toggles link editing,
 * builds the close-mode confirmation dialog, opens the linked sync window and queues the
 * apply-to-linked external event. PasteIntoGrid maps the selected cells to positions among visible
 * columns and grid items, then either tiles the clipboard over the selection or pastes it as a
 * block from the top-left cell, and writes straight into the backing DataRows. OnApplyClicked
 * validates the active table, asks ShowSwapDialog for a mode, loads every setting onto
 * applyToLinkedHandler and only then raises applyEvent. LinkEditEnabled is shared: it shows
 * ContentGrid and lets pastes reach rows whose flag column is true.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using App.Failures;
using QUANOVIO.CopyParameter.Models;
using QUANOVIO.Shared;
using RevitBridge;
using Strings = global::Resources.Strings;

namespace QUANOVIO.SchedulePlus {

    public partial class SchedulePlusWindow : Window {

        /// <summary>
        /// Tile example: four rows by two columns selected and a clipboard of two rows by one
        /// column; the cell at row offset 3, column offset 1 takes clipRows[3 % 2 = 1][1 % 1 = 0].
        /// Block example: one cell at row 5, column 2 and a clipboard of two rows by three columns
        /// gives writes to rows 5-6, columns 2-4.
        /// </summary>
        void PasteIntoGrid(DataGrid grid, bool isSchedule) {
            // A read-only grid returns without any message.
            if (grid.IsReadOnly) return;
            try {
                var mapper = new CellIndexMapper();
                string text = ReadClipboardText();
                if (string.IsNullOrEmpty(text)) {
                    SetMessage(Lang.T(Strings.BKF(), Strings.BKf()));
                    return;
                }
                DataTable table = isSchedule ? scheduleTable : mtoTable;
                if (table == null) return;
                var selectedCells = grid.SelectedCells
                    .Where(c => c.Item is DataRowView && c.Column != null)
                    .ToList();
                if (selectedCells.Count == 0) {
                    SetMessage(Lang.T(Strings.BKG(), Strings.BKg()));
                    return;
                }
                // This set uses the default case-sensitive comparer, unlike the case-insensitive
                // set in GetWritableColumnNames that holds the same five names.
                var protectedColumns = new HashSet<string> { Strings.Biy(), Strings.axp(), Strings.axQ(), Strings.axq(), Strings.axR() };
                string[][] clipRows = ParseClipboardRows(text);
                // If ParseClipboardRows returns no rows, nothing is written and no message is
                // shown.
                if (clipRows.Length == 0) return;
                int pasted = 0;
                int skippedLinked = 0;
                // Pending cell edits are committed before the rows are read, so an open editor's
                // value is part of the row state that the writes below compare against and
                // overwrite.
                CommitGridEdits();
                // Column indexes are positions among visible columns in display order, so hidden
                // columns take no clipboard column and the paste follows the on-screen layout.
                var columns = grid.Columns
                    .Where(c => c.Visibility == Visibility.Visible)
                    .OrderBy(c => c.DisplayIndex)
                    .ToList();
                mapper.ColumnIndexes = new Dictionary<DataGridColumn, int>();
                for (int i = 0; i < columns.Count; i++) {
                    mapper.ColumnIndexes[columns[i]] = i;
                }
                // Row indexes are positions in grid.Items, which is the grid's current view order.
                // A repeated row view keeps its first index.
                var rowViews = grid.Items.OfType<DataRowView>().ToList();
                mapper.RowIndexes = new Dictionary<DataRowView, int>();
                for (int i = 0; i < rowViews.Count; i++) {
                    if (!mapper.RowIndexes.ContainsKey(rowViews[i])) {
                        mapper.RowIndexes[rowViews[i]] = i;
                    }
                }
                // Cells missing from either map are dropped. Distinct merges cells that map to the
                // same row and column.
                List<RowColumn<int, int>> targets = selectedCells
                    .Where(mapper.IsCellMapped)
                    .Select(mapper.GetCellIndex)
                    .Distinct()
                    .ToList();
                if (targets.Count == 0) {
                    SetMessage(Lang.T(Strings.BKH(), Strings.BKh()));
                    return;
                }
                // The selection may be non-rectangular, so these values describe its bounding box.
                // Selecting only rows 2 and 5 gives firstRow 2 and selectedRowCount 4.
                int firstRow = targets.Min(p => p.Row);
                int firstColumn = targets.Min(p => p.Column);
                int selectedRowCount = targets.Max(p => p.Row) - firstRow + 1;
                int selectedColumnCount = targets.Max(p => p.Column) - firstColumn + 1;
                int clipRowCount = clipRows.Length;
                // Clipboard rows may differ in length, and the widest row sets the column count.
                int clipColumnCount = clipRows.Max(r => r.Length);
                var writes = new List<Tuple<int, int, string>>();
                // Tiling needs more than one target and a bounding box at least as large as the
                // clipboard in both directions. In that case only the selected cells are written,
                // with the clipboard repeated by modulo.
                if (targets.Count > 1 && selectedRowCount >= clipRowCount && selectedColumnCount >= clipColumnCount) {
                    foreach (RowColumn<int, int> cell in targets) {
                        string[] clipRow = clipRows[(cell.Row - firstRow) % clipRowCount];
                        int clipColumn = (cell.Column - firstColumn) % clipColumnCount;
                        // A target that falls past the end of a shorter clipboard row is left
                        // unchanged.
                        if (clipColumn < clipRow.Length) {
                            writes.Add(Tuple.Create(cell.Row, cell.Column, clipRow[clipColumn]));
                        }
                    }
                } else {
                    // Block mode may reach past the selection or past the grid. Writes that fall
                    // off the grid are discarded by the bounds check in the loop.
                    for (int r = 0; r < clipRowCount; r++) {
                        for (int c = 0; c < clipRows[r].Length; c++) {
                            writes.Add(Tuple.Create(firstRow + r, firstColumn + c, clipRows[r][c]));
                        }
                    }
                }
                var itemsSource = grid.ItemsSource;
                // With more than 300 writes the grid is detached from its source for the loop, so
                // it is not refreshed after each write. The finally block reattaches it and clears
                // the wait cursor even if the loop throws.
                bool detach = writes.Count > 300;
                Mouse.OverrideCursor = Cursors.Wait;
                try {
                    if (detach) grid.ItemsSource = null;
                    foreach (var write in writes) {
                        if (write.Item1 >= rowViews.Count || write.Item2 >= columns.Count) continue;
                        DataGridColumn column = columns[write.Item2];
                        if (column.IsReadOnly) continue;
                        string columnName = GetColumnBindingName(column);
                        // A write is skipped if the column has no binding name, if the name starts
                        // with the prefix from Strings.BT(), if it is a protected column, or if
                        // the target table has no such column.
                        if (string.IsNullOrEmpty(columnName) || columnName.StartsWith(Strings.BT())
                            || protectedColumns.Contains(columnName) || !table.Columns.Contains(columnName)) continue;
                        DataRowView rowView = rowViews[write.Item1];
                        // A row whose flag column is true is counted as skipped, not written,
                        // unless link editing is on.
                        if ((rowView[Strings.aww()] as bool?).GetValueOrDefault() && !LinkEditEnabled) {
                            skippedLinked++;
                        } else if (rowView[columnName]?.ToString() != Strings.SH()) {
                            // If the DataRow rejects a value, such as text in a numeric column,
                            // that cell is skipped and not counted in pasted.
                            try {
                                rowView.Row[columnName] = write.Item3;
                                pasted++;
                            } catch {
                            }
                        }
                    }
                } finally {
                    if (detach) grid.ItemsSource = itemsSource;
                    Mouse.OverrideCursor = null;
                }
                // The skipped-rows note is built only when at least one flagged row was skipped.
                string skippedNote;
                if (skippedLinked <= 0) {
                    skippedNote = Strings.p();
                } else {
                    skippedNote = Lang.T(
                        Strings.BKI() + skippedLinked.ToString(Strings.zJ()) + Strings.BKi(),
                        Strings.HG() + skippedLinked.ToString(Strings.zJ()) + Strings.BKJ());
                }
                // Only a paste that changed at least one cell marks the schedule dirty, or marks
                // take-off data as present, and refreshes the unsaved marker.
                if (pasted > 0) {
                    if (isSchedule) {
                        IsDirty = true;
                    } else {
                        hasExistingMtoData = true;
                    }
                    UpdateUnsavedMarker();
                    SetMessage(Lang.T(
                        Strings.afU() + pasted.ToString(Strings.zJ()) + Strings.BKj(),
                        Strings.afU() + pasted.ToString(Strings.zJ()) + Strings.BKK()) + skippedNote);
                } else {
                    SetMessage(Lang.T(Strings.BKk(), Strings.BKL()) + skippedNote);
                }
            } catch (Exception ex) {
                SetMessage(Lang.T(Strings.BKl(), Strings.BKM()) + ex.Message);
            }
        }

        /// <summary>
        /// Shows ContentGrid and sets the message to match LinkEditEnabled. The same flag decides
        /// whether PasteIntoGrid writes to flagged rows.
        /// </summary>
        void OnLinkEditChanged(object sender, RoutedEventArgs e) {
            if (ContentGrid == null) return;
            bool enabled = LinkEditEnabled;
            ContentGrid.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            if (enabled) {
                SetMessage(Lang.T(Strings.BKm(), Strings.BKN()));
                return;
            }
            SetMessage(Lang.T(Strings.BKn(), Strings.BKO()));
        }

        /// <summary>
        /// Returns whatever state.DialogResultValue holds when the modal dialog closes. It starts
        /// as null, and OnApplyClicked treats null as a cancel. When the close option cannot be
        /// offered, no dialog is shown, closeMode is set to Off and true is returned.
        /// </summary>
        bool? ShowSwapDialog(int count, Window owner = null, string title = null, bool offerHostSwap = true, bool compact = false) {
            var state = new DialogState();
            state.Parent = this;
            state.DialogResultValue = null;
            if (title == null) {
                title = Lang.T(Strings.BKo(), Strings.BKP());
            }
            bool dark = ThemeManager.IsDark;
            // Each colour string is parsed through ColorConverter. Most brushes have a dark-theme
            // value and a light-theme value, while the active-background brush uses one value for
            // both.
            Func<string, Brush> brush = hex => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            Brush background = brush(dark ? Strings.aRB() : Strings.BH());
            state.DefaultForeground = brush(dark ? Strings.dd() : Strings.Bp());
            Brush border = brush(dark ? Strings.aRc() : Strings.aRC());
            state.InactiveBackground = brush(dark ? Strings.aRd() : Strings.aRD());
            state.BorderColor = brush(dark ? Strings.aRe() : Strings.aRE());
            state.ActiveBackground = brush(Strings.BKq());
            // The window is borderless and transparent so that the rounded card and shadow set as
            // its content form the visible frame. Its width is fixed at 360 and its height follows
            // the content.
            var dialog = new Window {
                Title = title,
                SizeToContent = SizeToContent.Height,
                Width = 360,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner ?? this,
                FontFamily = new FontFamily(Strings.BJ())
            };
            state.Owner = dialog;
            var card = new Border {
                Background = background,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10)
            };
            var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
            card.Child = panel;
            // The whole panel acts as the drag handle, because the window has no title bar.
            panel.MouseLeftButtonDown += state.DragWindow;
            panel.Children.Add(new TextBlock {
                Text = title,
                FontSize = 14.5,
                FontWeight = FontWeights.Bold,
                Foreground = state.DefaultForeground,
                Margin = new Thickness(0, 0, 0, 12)
            });
            // One control template, parsed from a XAML string, is shared by the option buttons and
            // the cancel button.
            state.ButtonTemplate = (ControlTemplate)XamlReader.Parse(Strings.BKR());
            Func<string, string, bool, Button> createButton = state.CreateOptionButton;
            state.CloseModeCheck = null;
            StackPanel closeOptions = null;
            // The close-option check box exists only when the caller offers it and
            // HostSwap.Available is true. It starts checked when isRevitWaiting is true.
            if (offerHostSwap && HostSwap.Available) {
                closeOptions = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
                state.CloseModeCheck = new CheckBox {
                    Content = new TextBlock {
                        Text = Lang.T(Strings.BKr(), Strings.BKS()),
                        Foreground = state.DefaultForeground,
                        FontSize = 13,
                        FontWeight = FontWeights.SemiBold
                    },
                    IsChecked = isRevitWaiting,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    ToolTip = Lang.T(Strings.BKs(), Strings.BKT())
                };
                closeOptions.Children.Add(state.CloseModeCheck);
            }
            // closeOptions is null whenever offerHostSwap is false, so this branch is taken
            // exactly when the check box was not built.
            if (!offerHostSwap || closeOptions == null) {
                closeMode = HostCloseMode.Off;
                return true;
            }
            state.OnConfirm = state.UpdateCloseMode;
            Button confirmButton = createButton(Lang.T(Strings.BKt(), Strings.BKU()), Strings.p(), true);
            confirmButton.Click += state.ConfirmAndClose;
            state.WorksetButton = createButton(WorksetSkip.ButtonText(), Strings.p(), false);
            state.WorksetButton.Click += state.RefreshWorksetButton;
            // The panel shows the title, then the close option, then the workset button, then
            // confirm, then cancel.
            panel.Children.Add(closeOptions);
            panel.Children.Add(state.WorksetButton);
            panel.Children.Add(confirmButton);
            var cancelButton = new Button {
                Content = Lang.T(Strings.BR(), Strings.Br()),
                MinWidth = 94,
                Height = 34,
                HorizontalAlignment = HorizontalAlignment.Right,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(14, 0, 14, 0),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Background = state.InactiveBackground,
                Foreground = state.DefaultForeground,
                BorderBrush = state.BorderColor,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Template = state.ButtonTemplate
            };
            cancelButton.Click += state.CloseWindow;
            panel.Children.Add(cancelButton);
            // Key presses reach CloseOnEnterKey on the dialog window before its controls handle
            // them.
            state.Owner.PreviewKeyDown += state.CloseOnEnterKey;
            state.Owner.Content = Msg.WithShadow(card, 14, dark);
            // ShowDialog blocks until the dialog closes, so the value read on the next line
            // reflects whatever ran while it was open.
            state.Owner.ShowDialog();
            return state.DialogResultValue;
        }

        /// <summary>
        /// Needs the delivery handler and event, the schedule tab (index 0), a non-empty schedule
        /// table that has the flag column, at least one selected parameter and at least one link
        /// row. Each failed check shows a notice and returns.
        /// </summary>
        void OnOpenClicked(object sender, RoutedEventArgs e) {
            CommitGridEdits();
            if (deliveryHandler == null || deliveryEvent == null) {
                Msg.Notify(this, Lang.T(Strings.Bhc(), Strings.BhD()), Strings.aXk());
                return;
            }
            if (tabControl.SelectedIndex != 0) {
                Msg.Notify(this, Lang.T(Strings.BKu(), Strings.BKV()), Strings.aXk());
                return;
            }
            DataTable table = scheduleTable;
            if (table == null || table.Rows.Count == 0 || !table.Columns.Contains(Strings.aww())) {
                Msg.Notify(this, Lang.T(Strings.BKv(), Strings.BKW()), Strings.aXk());
                return;
            }
            // Group values are propagated before the existing-window check, so this also runs when
            // an open sync window is only restored.
            PropagateGroupValues(true);
            List<string> parameterNames = parameterItems
                .Where(p => p.IsSelected)
                .Select(p => p.Name)
                .ToList();
            if (parameterNames.Count == 0) {
                Msg.Notify(this, Lang.T(Strings.BKw(), Strings.BKX()), Strings.aXk());
                return;
            }
            // A failure while reading the document path leaves it null, and the path is passed on
            // as null.
            string documentPath = null;
            try {
                documentPath = uiApplication?.ActiveUIDocument?.Document?.PathName;
            } catch {
            }
            List<SyncWindow.LinkRow> linkRows = SyncWindow.BuildLinkRows(table, GetDocumentTitle(), documentPath);
            if (linkRows.Count == 0) {
                Msg.Notify(this, Lang.T(Strings.BKx(), Strings.BKY()), Strings.aXk());
                return;
            }
            // The copy-parameter callback is passed only when both its handler and its event
            // exist, and is null otherwise.
            Action<Action<CopyParamLinkResult>> openCopyParameter = null;
            if (copyParamHandler != null && copyParamEvent != null) {
                openCopyParameter = OpenCopyParameterWindow;
            }
            // When a sync window is already held in deliveryService, it is restored rather than a
            // second one being created.
            if (deliveryService != null) {
                WindowHelper.Restore(deliveryService);
                return;
            }
            // BuildExportData is passed as a delegate, so the sync window can fetch export data
            // whenever it calls it.
            Func<Tuple<DataTable, List<string>, List<SyncWindow.LinkRow>>> exportData = BuildExportData;
            var window = new SyncWindow(table, parameterNames, linkRows, deliveryHandler, deliveryEvent, copyLinkResult,
                openCopyParameter, new Func<Window, int?>(ShowLinkDialog), exportData) { Owner = this };
            window.Closed += OnLinkedWindowClosed;
            deliveryService = window;
            window.Show();
        }

        /// <summary>
        /// Works on the table of the active tab. It aborts if the table is empty or has no flag
        /// column, or if no row is flagged and there is no copyLinkResult. A cancelled dialog also
        /// aborts.
        /// </summary>
        void OnApplyClicked(object sender, RoutedEventArgs e) {
            CommitGridEdits();
            bool isSchedule = tabControl.SelectedIndex == 0;
            DataTable table = isSchedule ? scheduleTable : mtoTable;
            if (table == null || table.Rows.Count == 0) {
                Msg.Notify(Lang.T(Strings.BKy(), Strings.BKZ()), Lang.T(Strings.Cd(), Strings.CE()), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!table.Columns.Contains(Strings.aww())) {
                Msg.Notify(Lang.T(Strings.BKz(), Strings.BkA()), Lang.T(Strings.Cd(), Strings.CE()), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Group values are propagated before the flags are counted, so the count covers rows
            // that propagation may have changed.
            PropagateGroupValues(isSchedule);
            int checkedCount = 0;
            foreach (DataRow row in table.Rows) {
                if ((row[Strings.aww()] as bool?).GetValueOrDefault()) {
                    checkedCount++;
                }
            }
            if (checkedCount == 0 && copyLinkResult == null) {
                Msg.Notify(Lang.T(Strings.Bka(), Strings.BkB()), Lang.T(Strings.Cd(), Strings.CE()), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            bool? choice = ShowSwapDialog(checkedCount, null, null, true, false);
            if (!choice.HasValue) return;
            bool syncMode = choice.Value;
            List<string> parameterNames;
            // The schedule tab sends the parameters the user selected. The take-off tab sends
            // every writable column and first asks for confirmation when IDs repeat.
            if (isSchedule) {
                parameterNames = parameterItems
                    .Where(p => p.IsSelected)
                    .Select(p => p.Name)
                    .ToList();
            } else {
                parameterNames = GetWritableColumnNames(table);
                if (!ConfirmDuplicateIds(table)) return;
                applyToLinkedHandler.IsMtoMode = true;
                applyToLinkedHandler.MtoMatIdColumn = Strings.axP();
            }
            if (parameterNames.Count == 0) {
                Msg.Notify(this, Lang.T(Strings.Bkb(), Strings.BkC()), Lang.T(Strings.Cd(), Strings.CE()));
                return;
            }
            applyToLinkedHandler.ScheduleData = table;
            // Set on both paths, so a take-off run cannot leave the flag on for a later schedule-tab apply.
            applyToLinkedHandler.IsMtoMode = !isSchedule;
            applyToLinkedHandler.ParameterNames = parameterNames;
            applyToLinkedHandler.SyncMode = syncMode;
            applyToLinkedHandler.CloseHost = closeMode;
            applyToLinkedHandler.CopyLink = copyLinkResult;
            // The baseline is snapshotTable on the schedule tab and linkedOriginalData otherwise.
            // With SkipUnchanged set to true, the handler is given both the baseline and the
            // instruction to skip unchanged values.
            applyToLinkedHandler.OriginalData = tabControl.SelectedIndex == 0 ? snapshotTable : linkedOriginalData;
            applyToLinkedHandler.SkipUnchanged = true;
            AddCellValues((List<KeyValuePair<DataRow, string>>)null);
            // The wait cursor is set here and is not cleared anywhere in this method.
            Mouse.OverrideCursor = Cursors.Wait;
            // Every handler property is assigned above before the event is raised, and the raise
            // is queued rather than run inline.
            SafeEvent.RaiseQueued(applyEvent);
            SetMessage(Lang.T(Strings.Bkc(), Strings.BkD()));
        }

        /// <summary>
        /// Returns true without asking when there is no ID column or no non-null ID. Otherwise it
        /// always asks Yes/No. The duplicate note is added when non-null rows outnumber distinct
        /// IDs, for example 10 rows with 8 distinct IDs. Any exception, such as an ID that cannot
        /// be converted to Int64, returns true.
        /// </summary>
        bool ConfirmDuplicateIds(DataTable table) {
            try {
                if (table == null || !table.Columns.Contains(Strings.axP())) return true;
                var ids = new HashSet<long>();
                int rowCount = 0;
                foreach (DataRow row in table.Rows) {
                    if (row[Strings.axP()] != DBNull.Value) {
                        ids.Add(Convert.ToInt64(row[Strings.axP()]));
                        rowCount++;
                    }
                }
                if (ids.Count == 0) return true;
                string duplicateNote;
                if (rowCount <= ids.Count) {
                    duplicateNote = string.Empty;
                } else {
                    string first = Strings.Bkd() + rowCount.ToString(Strings.zJ()) + Strings.BkE()
                        + ids.Count.ToString(Strings.zJ()) + Strings.Bke() + Strings.BkF();
                    string second = Strings.Bkf() + rowCount.ToString(Strings.zJ()) + Strings.BkG()
                        + ids.Count.ToString(Strings.zJ()) + Strings.Bkg() + Strings.BkH();
                    duplicateNote = Lang.T(first, second);
                }
                return Msg.Notify(this,
                    Lang.T(Strings.Bkh() + duplicateNote + Strings.BkI(), Strings.Bki() + duplicateNote + Strings.BkJ()),
                    Lang.T(Strings.Bkj(), Strings.BkK()),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            } catch {
                return true;
            }
        }

        /// <summary>
        /// A null table gives an empty list. Otherwise the result lists the table's column names,
        /// in column order, that filter.IsIncludedName accepts, with ExcludedNames compared
        /// case-insensitively and covering the paste-protected names plus four more.
        /// </summary>
        List<string> GetWritableColumnNames(DataTable table) {
            var filter = new ColumnFilter();
            filter.ExcludedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                Strings.Biy(), Strings.axp(), Strings.axQ(), Strings.axq(), Strings.axR(),
                Strings.aNr(), Strings.BhQ(), Strings.Bhq(), Strings.acq()
            };
            if (table == null) return new List<string>();
            return table.Columns.Cast<DataColumn>()
                .Select(c => c.ColumnName)
                .Where(filter.IsIncludedName)
                .ToList();
        }
    }

}

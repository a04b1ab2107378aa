/*
 * Handles cell-level work for the window's two data grids: deciding whether an edit really changed
 * a value, reporting selection counts, copying, clearing and selecting cells, and reading
 * clipboard text with retries. Two toolbar actions gather the DataRows behind the selected cells,
 * expanding grouped rows into their child rows, and turn each row into an element id, paired with
 * a link document id for linked rows. One action hands these ids to a select handler and raises a
 * queued event; the other posts a write job to revitQueue. The tab index picks between
 * scheduleTable and mtoTable, and GetColumnBindingName maps a grid column to the table column it
 * reads. Most steps catch and drop exceptions per row or per cell, so one bad value skips only
 * that item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// Uses the column header text, not the binding path, as the table column name. Returns
        /// true only when that cell holds the new-row marker string; a non-DataRowView item, an
        /// empty header, a missing column or any exception gives false.
        /// </summary>
        private static bool IsColumnValueBlank(DataGridRow row, DataGridColumn column)
        {
            if (row?.Item is not DataRowView drv) return false;
            string? warning = column?.Header?.ToString();
            if (string.IsNullOrEmpty(warning)) return false;
            try
            {
                return drv.Row.Table.Columns.Contains(warning)
                    && drv[warning]?.ToString() == global::Resources.Strings.NewRowMarker;
            }
            catch { return false; }
        }

        // Linked-model rows cannot be edited unless link editing is enabled. An edit marks
        // the tables changed only if the value really changed.
        private void OnSecondaryCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // For a linked row while LinkEditEnabled is false, setting Cancel blocks the edit
            // before any change flag is touched.
            if (IsRowLinked(e.Row) && !LinkEditEnabled) { e.Cancel = true; return; }
            if (e.EditAction == DataGridEditAction.Cancel) return;       // Esc - nothing to commit
            try
            {
                // Only TextBox editors are compared, so other editors such as check boxes fall
                // through and always count as a change. The comparison is ordinal and treats null
                // as empty, so an empty text over DBNull counts as unchanged. Any exception during
                // the check also falls through and marks the table changed.
                if (e.EditingElement is TextBox tb
                    && e.Row?.Item is DataRowView drv)
                {
                    string column = GetColumnBindingName(e.Column);
                    if (!string.IsNullOrEmpty(column)
                        && drv.Row.Table.Columns.Contains(column)
                        && string.Equals(tb.Text ?? string.Empty, drv[column]?.ToString() ?? string.Empty, StringComparison.Ordinal))
                    {
                        // A double-click opens the editor and then commits the same value.
                        // Do not dirty the table.
                        return;
                    }
                }
            }
            catch { }

            // hasExistingMtoData is set for every committed change, but IsDirty is set only for
            // linked rows; UpdateUnsavedMarker runs after both flags are updated.
            hasExistingMtoData = true;
            if (IsRowLinked(e.Row)) IsDirty = true;
            UpdateUnsavedMarker();
            if (IsRowLinked(e.Row))
            {
                SetMessage(Lang.T("Bổ sung: đã sửa một ô Excel trong lượt chỉnh này.", "Edited one spreadsheet cell in this pass."));
                return;
            }
            SetMessage(Lang.T("Đã đánh dấu bảng thay đổi - OK mới áp dụng.", "Table marked changed - press OK to apply."));
        }

        /// <summary>
        /// Shows the selection count. For MainGrid only, it drops the cached selectedCells as soon
        /// as any selected cell fails HasSelectedCell, so the cache is discarded once the selection
        /// moves outside it.
        /// </summary>
        private void OnSelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (sender is not DataGrid g) return;
            int count = g.SelectedCells.Count;
            NoticeTextTwo.Text = count > 0 ? Lang.T($"{count} ô đã chọn", $"{count} cells selected") : string.Empty;
            if (g == MainGrid && selectedCells != null && count >= 1
                && !MainGrid.SelectedCells.All(HasSelectedCell))
                selectedCells = null;
        }

        /// <summary>
        /// The as bool? cast yields null for DBNull or a non-boolean value, so only an explicit
        /// true counts as linked.
        /// </summary>
        private static bool IsRowLinked(DataGridRow? row)
        {
            if (row?.Item is DataRowView drv) return (drv[SpWarning.ScName] as bool?) == true;
            return false;
        }

        // Selects the elements behind the selected rows in Revit.
        private void OnSelectElementsClicked(object sender, RoutedEventArgs e)
        {
            // Commits any open edit first, so the rows read below hold the latest typed values.
            CommitGridEdits();
            var grid = ActiveGrid;
            var table = tabControl.SelectedIndex == 0 ? scheduleTable : mtoTable;
            if (table == null) { SetMessage(Lang.T("Chưa có bảng tính nào", "Open a spreadsheet first")); return; }
            // Distinct collapses several selected cells of one row into a single DataRowView.
            var cells = grid.SelectedCells.Select(c => c.Item as DataRowView)
                                   .Where(r => r != null).Distinct().ToList();
            if (!cells.Any()) { SetMessage(Lang.T("Hãy chọn các ô cần áp dụng trong bảng tính", "Select spreadsheet cells to apply")); return; }

            var hostIds = new List<long>();   // host element ids
            var linkGroups = new List<KeyValuePair<long, long>>();   // (link instance id, element id)
            int unauthorizedLinkRows = 0;
            var dataRows = new List<DataRow>();
            foreach (var drv in cells)
            {
                // A row that stands for a duplicate group is replaced by its child rows, so one
                // visible row can yield many elements; a group with no children falls back to the
                // row itself.
                var binding = duplicateGroups.Count > 0
                    ? duplicateGroups.FirstOrDefault(b => b.Row == drv.Row)
                    : null;
                if (binding != null && binding.ChildRows.Count > 0)
                    dataRows.AddRange(binding.ChildRows);
                else
                    dataRows.Add(drv.Row);
            }

            foreach (var dr in dataRows)
            {
                // Detached rows and rows without an element id are skipped.
                if (dr.RowState == DataRowState.Detached || dr[SpWarning.ScElemId] == DBNull.Value) continue;
                long id = Convert.ToInt64(dr[SpWarning.ScElemId]);
                bool linked = (dr[SpWarning.ScName] as bool?) == true;
                if (linked)
                {
                    // A linked row needs a positive link document id. A missing, unparsable or
                    // zero id leaves linkId at 0, and the row is counted in unauthorizedLinkRows
                    // instead of being selected.
                    long linkId = 0;
                    try
                    {
                        if (dr.Table.Columns.Contains(SpWarning.ScLinkDocId) && dr[SpWarning.ScLinkDocId] != DBNull.Value)
                            linkId = Convert.ToInt64(dr[SpWarning.ScLinkDocId]);
                    }
                    catch { }
                    if (linkId > 0) linkGroups.Add(new KeyValuePair<long, long>(linkId, id));
                    else unauthorizedLinkRows++;
                }
                else
                    hostIds.Add(id);
            }
            // Removes repeats that arise when one element appears in several selected rows or
            // groups; KeyValuePair entries compare by both key and value.
            hostIds = hostIds.Distinct().ToList();
            linkGroups = linkGroups.Distinct().ToList();
            // The message tells apart two cases: nothing selectable because every candidate was a
            // locked linked row, and nothing selectable at all.
            if (!hostIds.Any() && !linkGroups.Any())
            {
                SetMessage(unauthorizedLinkRows > 0
                        ? Lang.T($"Có {unauthorizedLinkRows} hàng của mô hình liên kết nhưng không được phép sửa.",
                                 $"{unauthorizedLinkRows} linked row(s) are present but not authorised for writing.")
                        : Lang.T("Không tìm thấy hàng phù hợp để áp dụng", "No valid rows found to apply"));
                return;
            }

            selectHandler.HostElementIds = hostIds;
            selectHandler.LinkElementIds = linkGroups;
            SafeEvent.RaiseQueued(pendingEvent);   // must run on the API thread
            // The count is host ids plus link pairs after duplicates are removed. For example, 3
            // host rows and 2 linked rows give "5 row(s) queued", and any skipped locked rows are
            // appended as a note.
            string summary = Lang.T($"Đã đưa {hostIds.Count + linkGroups.Count} hàng vào hàng đợi Revit",
                                     $"{hostIds.Count + linkGroups.Count} row(s) queued for Revit");
            string note = unauthorizedLinkRows > 0
                ? Lang.T($" (đã bỏ qua {unauthorizedLinkRows} hàng bị khóa)", $" ({unauthorizedLinkRows} locked row(s) skipped)")
                : string.Empty;
            SetMessage(summary + note);
        }

        // Posts the selected rows to Revit through the queue.
        private void OnPostToRevitClicked(object sender, RoutedEventArgs e)
        {
            CommitGridEdits();
            var grid = ActiveGrid;
            var table = tabControl.SelectedIndex == 0 ? scheduleTable : mtoTable;
            if (table == null) { SetMessage(Lang.T("Chưa có bảng tính nào", "Open a spreadsheet first")); return; }
            var cells = grid.SelectedCells.Select(c => c.Item as DataRowView)
                                   .Where(r => r != null).Distinct()
                                   .ToList();
            if (!cells.Any()) { SetMessage(Lang.T("Hãy chọn các ô cần áp dụng trong bảng tính", "Select spreadsheet cells to apply")); return; }
            var rows = new List<DataRow>();
            foreach (var drv in cells)
            {
                var binding = duplicateGroups.Count > 0
                    ? duplicateGroups.FirstOrDefault(b => b.Row == drv.Row)
                    : null;
                if (binding != null && binding.ChildRows.Count > 0)
                    rows.AddRange(binding.ChildRows);
                else
                    rows.Add(drv.Row);
            }

            // Each entry pairs a link document id with an element id, and host rows use -1 as the
            // link id. For example, host element 1234 becomes (-1, 1234), and element 55 in link
            // 900 becomes (900, 55). Linked rows without a link id are skipped without being
            // counted, and an exception drops only that row.
            var elemIds = new List<KeyValuePair<long, long>>();
            foreach (var row in rows)
            {
                try
                {
                    if (row.RowState == DataRowState.Detached || row[SpWarning.ScElemId] == DBNull.Value) continue;
                    long host = Convert.ToInt64(row[SpWarning.ScElemId]);
                    long linkId = -1;
                    bool linked = (row[SpWarning.ScName] as bool?) ?? false;
                    if (linked)
                    {
                        if (!row.Table.Columns.Contains(SpWarning.ScLinkDocId) || row[SpWarning.ScLinkDocId] == DBNull.Value) continue;
                        linkId = Convert.ToInt64(row[SpWarning.ScLinkDocId]);
                    }
                    elemIds.Add(new KeyValuePair<long, long>(linkId, host));
                }
                catch { }
            }
            elemIds = elemIds.Distinct().ToList();   // selecting several cells of one row must not post it twice
            // A null revitQueue gets the same message as an empty selection.
            if (elemIds.Count == 0 || revitQueue == null)
            {
                SetMessage(Lang.T("Không tìm thấy hàng hợp lệ để áp dụng", "No valid rows found to apply"));
                return;
            }

            SetMessage(Lang.T($"Đã đưa {elemIds.Count} hàng vào hàng đợi…", $"{elemIds.Count} row(s) queued…"));
            // The writer is built from the active table on the UI thread before posting. The
            // posted lambda captures only the writer and elemIds, and runs later with the uiapp
            // that the queue supplies.
            ApplyToRevitHandler writer = PrepareRowWriter(table);
            revitQueue.Post(uiapp => SpRowScheduleRows.AppendFromRows(uiapp, elemIds, null, writer));
        }

        private void OnCopyClicked(object sender, RoutedEventArgs e) => CopyCellsToClipboard(ActiveGrid);
        /// <summary>
        /// OnClearLinkClicked clears the selected values and OnClearHostClicked pastes into the
        /// grid. Both pass true when the first tab, backed by scheduleTable, is active.
        /// </summary>
        private void OnClearLinkClicked(object sender, RoutedEventArgs e) => ClearCellValues(ActiveGrid, tabControl.SelectedIndex == 0);
        private void OnClearHostClicked(object sender, RoutedEventArgs e) => PasteIntoGrid(ActiveGrid, tabControl.SelectedIndex == 0);
        private void OnSelectAllClicked(object sender, RoutedEventArgs e) => SelectAllCells(ActiveGrid);

        /// <summary>Copies the selected cells as tab separated text.</summary>
        private void CopyCellsToClipboard(DataGrid grid)
        {
            // Preserve the actual discontiguous cell selection.
            var cellInfos = grid.SelectedCells.ToList();
            // MainGrid reads from scheduleTable, and any other grid reads from mtoTable.
            var dataTable = grid == MainGrid ? scheduleTable : mtoTable;
            // Cells are sorted by row position, then by column display order, so the text follows
            // the on-screen layout whatever order the cells were selected in.
            var value = cellInfos.Where(info => info.Item is DataRowView && info.Column != null)
                .OrderBy(info => grid.Items.IndexOf(info.Item))
                .ThenBy(info => info.Column.DisplayIndex).ToList();
            if (!value.Any()) { SetMessage(Lang.T("Không có ô dữ liệu nào để sao chép", "No data cells selected to copy")); return; }

            var sb = new System.Text.StringBuilder();
            int previousRow = -1;
            foreach (var cell in value)
            {
                int rowIndex = grid.Items.IndexOf(cell.Item);
                // The first cell gets no separator, a cell in the same row gets a tab, and a row
                // change gets a newline. Example: A1 and B1 in row 0 plus A2 in row 1 produce
                // "A1\tB1", a newline, then "A2". In a discontiguous selection each row lists only
                // its own selected cells, so columns need not line up.
                if (previousRow >= 0 && rowIndex != previousRow)
                    sb.Append(Environment.NewLine);
                else if (previousRow == rowIndex)
                    sb.Append('\t');
                string cn = GetColumnBindingName(cell.Column);
                // A cell whose column is not in the table still keeps its separator but adds no
                // text, and the new-row marker is written as empty.
                if (cell.Item is DataRowView drv && !string.IsNullOrEmpty(cn) && dataTable != null && dataTable.Columns.Contains(cn))
                {
                    string text = drv[cn]?.ToString() ?? string.Empty;
                    sb.Append(text == global::Resources.Strings.NewRowMarker ? string.Empty : text);
                }
                previousRow = rowIndex;
            }
            // A single cell with empty text leaves the builder empty; then nothing is copied and
            // no message is shown.
            if (sb.Length == 0) return;
            CopyTextToClipboard(sb.ToString());
            SetMessage(Lang.T($"Đã sao chép {value.Count} ô — dán vào Excel hoặc vùng chọn khít khác", $"Copied {value.Count} cell(s)"));
        }

        /// <summary>Selects the cells of the current column in every row.</summary>
        private static void SelectAllCells(DataGrid grid)
        {
            // The column is taken from the current cell, then from the first selected cell, then
            // from the first grid column; a grid with no columns is left untouched. Every item
            // then gets one cell in that column, which replaces the previous selection.
            grid.Focus();
            var preferred = grid.CurrentCell.Column
                ?? (grid.SelectedCells.Count > 0 ? grid.SelectedCells[0].Column : null)
                ?? (grid.Columns.Count > 0 ? grid.Columns[0] : null);
            if (preferred == null) return;
            grid.SelectedCells.Clear();
            foreach (var item in grid.Items)
                grid.SelectedCells.Add(new DataGridCellInfo(item, preferred));
        }

        private void CopyTextToClipboard(string text)
        {
            // Makes up to 8 attempts. Only a COMException with that error code is retried, after
            // an empty Invoke at Background priority lets the dispatcher run its pending
            // higher-priority work. Any other exception ends silently with no message. The busy
            // message appears only after all 8 attempts fail. The true argument keeps the data on
            // the clipboard after the application exits.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try { Clipboard.SetDataObject(text, true); return; }
                catch (COMException ex) when (ex.ErrorCode == unchecked((int)0x800401D0))
                {
                    Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                }
                catch { return; }
            }
            SetMessage(Lang.T("Windows Clipboard is busy; wait a moment and copy again", "Windows Clipboard is busy; wait a moment and copy again"));
        }

        /// <summary>Blanks the selected cells and marks the table changed.</summary>
        private void ClearCellValues(DataGrid grid, bool host)
        {
            // Returns silently when the table for the chosen tab is not loaded.
            if ((host ? scheduleTable : mtoTable) == null) return;
            // These identity and bookkeeping columns are never cleared, even when the grid column
            // is editable; column names starting with "__" are skipped as well.
            var readOnly = new HashSet<string> { SpSchedulePlusConfig.MaterialRowWarningColumnHeader, SpWarning.ScElemId, SpWarning.ScLinkDocId, SpWarning.ScRowFingerprint, SpWarning.ScHostOriginalRowNumber, SpWarning.ScLinkOriginalRowNumber };
            CommitGridEdits();
            var writable = new List<KeyValuePair<DataRow, string>>();
            int locked = 0;
            foreach (var info in grid.SelectedCells.ToList())
            {
                // Read-only grid columns and items that are not DataRowView are skipped.
                if (!(info.Item is DataRowView drv) || info.Column?.IsReadOnly == true) continue;
                string cn = GetColumnBindingName(info.Column);
                if (string.IsNullOrEmpty(cn) || cn.StartsWith("__") || readOnly.Contains(cn)
                    || !drv.Row.Table.Columns.Contains(cn)) continue;
                object currentValue;
                // Locked cells are counted per selected cell, so three cells of one locked row add
                // 3. Cells that are already empty, DBNull or hold the new-row marker are not
                // queued, so they do not count as cleared.
                if (((drv[SpWarning.ScName] as bool?) ?? false) && !LinkEditEnabled) locked++;
                else
                {
                    currentValue = drv[cn];
                    if (currentValue != null && currentValue != DBNull.Value && currentValue.ToString().Length > 0
                        && currentValue.ToString() != global::Resources.Strings.NewRowMarker)
                        writable.Add(new KeyValuePair<DataRow, string>(drv.Row, cn));
                }
            }
            int cleared = 0;
            if (writable.Count > 0)
            {
                var sourceItems = grid.ItemsSource;
                // Above 300 cells, the grid is detached from its source during the writes and
                // reattached in finally, so visible bindings are not updated on each assignment.
                // The wait cursor is reset on every path.
                bool suspendVisibleBindings = writable.Count > 300;
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    if (suspendVisibleBindings) grid.ItemsSource = null;
                    foreach (var change in writable)
                    {
                        // Values are set to empty strings, not DBNull; a failed write is skipped
                        // and not counted.
                        try { change.Key[change.Value] = string.Empty; cleared++; }
                        catch { }
                    }
                }
                finally
                {
                    if (suspendVisibleBindings) grid.ItemsSource = sourceItems;
                    Mouse.OverrideCursor = null;
                }
            }
            if (cleared > 0)
            {
                // Clearing on the first tab sets IsDirty, and clearing on the second tab sets
                // hasExistingMtoData.
                if (host) IsDirty = true; else hasExistingMtoData = true;
                UpdateUnsavedMarker();
                string message = Lang.T($"Đã xoá {cleared} ô — OK mới áp dụng", $"{cleared} cell(s) cleared");
                string note = locked > 0 ? Lang.T($" (bỏ qua {locked} ô bị khóa)", $" ({locked} locked cell(s) skipped)") : string.Empty;
                SetMessage(message + note);
                return;
            }
            // When nothing was cleared and nothing was locked, no message is shown.
            if (locked > 0) SetMessage(Lang.T($"Đã xoá 0 (bỏ qua {locked} ô bị khóa)", $"Delete skipped - {locked} locked cell(s)"));
        }

        /// <summary>
        /// Prefers the binding path, then SortMemberPath, then the header text. Example: a column
        /// bound to "Mark" with the header "Tag" returns "Mark", and a column with no binding and
        /// no SortMemberPath falls back to its header.
        /// </summary>
        private static string GetColumnBindingName(DataGridColumn column)
        {
            if (column == null) return string.Empty;
            var binding = (column as DataGridBoundColumn)?.Binding as Binding;
            if (binding?.Path != null && !string.IsNullOrEmpty(binding.Path.Path)) return binding.Path.Path;
            if (!string.IsNullOrEmpty(column.SortMemberPath)) return column.SortMemberPath;
            if (column.Header != null) return column.Header.ToString();
            return string.Empty;
        }

        /// <summary>Splits clipboard text into rows of tab separated values.</summary>
        internal static string[][] ParseClipboardRows(string text)
        {
            // Line endings are normalised so that CRLF, CR and LF all split rows, and trailing
            // blank or whitespace-only lines are dropped. Example: "a\tb\r\nc\r\n" gives
            // [["a","b"],["c"]]. Blank lines in the middle stay as rows with one empty cell, and
            // cells are not trimmed.
            if (string.IsNullOrEmpty(text)) return new string[0][];
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
            while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
            return lines.Select(line => line.Split('\t')).ToArray();
        }

        /// <summary>
        /// Returns an empty string when the clipboard holds no text and null when it could not be
        /// read, so callers can tell an empty clipboard from a failure. Any COMException is retried
        /// up to 8 times, each after a Background-priority dispatcher pass and a 30 ms sleep; any
        /// other exception returns null at once.
        /// </summary>
        private string? ReadClipboardText()
        {
            // Other applications can briefly hold the clipboard. Retry before giving up.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    return Clipboard.ContainsText()
                        ? Clipboard.GetText()
                        : string.Empty;
                }
                catch (COMException)
                {
                    try { Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { })); } catch { }
                    System.Threading.Thread.Sleep(30);
                }
                catch { return null; }
            }
            return null;
        }
    }
}

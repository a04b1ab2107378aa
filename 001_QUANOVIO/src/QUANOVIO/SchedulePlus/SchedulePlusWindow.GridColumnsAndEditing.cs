using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QUANOVIO.Shared;
using Strings = global::Resources.Strings;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// AutoGeneratingColumn handler for the secondary grid. The switch cases are checked in
        /// order. Only the named system columns are made read-only. Default columns stay editable,
        /// and only their marker cells are locked by CreateReadOnlyCellStyle.
        /// </summary>
        private void OnSecondaryAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Any property whose name starts with the Strings.BT() prefix is cancelled, so no
            // column is created for it.
            if (e.PropertyName.StartsWith(Strings.BT()))
            {
                // Technical helper columns stay out of the grid.
                e.Cancel = true;
                return;
            }
            // Header = friendly name from the field format, or the column key.
            e.Column.Header = GetHeading(e.PropertyName) ?? e.PropertyName;
            switch (e.PropertyName)
            {
                case var name when name == Strings.acq():
                    e.Column.Width = new DataGridLength(120);
                    e.Column.IsReadOnly = true;
                    e.Column.CellStyle = CreateCellStyle(e.PropertyName, Strings.BjB());
                    e.Column.HeaderStyle = (Style)Resources[Strings.BJw()];
                    break;
                case var name when name == Strings.axp():
                    e.Column.Width = new DataGridLength(135);
                    e.Column.IsReadOnly = true;
                    e.Column.CellStyle = CreateCellStyle(e.PropertyName, Strings.BjB());
                    e.Column.HeaderStyle = (Style)Resources[Strings.Bjb()];
                    break;
                // These three names share the same narrow read-only layout and use the same header
                // style as the Strings.axp() column.
                case var name when name == Strings.axQ() || name == Strings.axq() || name == Strings.axR():
                    e.Column.Width = new DataGridLength(75);
                    e.Column.IsReadOnly = true;
                    e.Column.CellStyle = CreateCellStyle(e.PropertyName, Strings.BjB());
                    e.Column.HeaderStyle = (Style)Resources[Strings.Bjb()];
                    break;
                default:
                    e.Column.Width = new DataGridLength(110);
                    e.Column.CellStyle = CreateReadOnlyCellStyle(e.PropertyName);
                    break;
            }
            // Alignment and hidden flag apply to every column type.
            ApplyColumnAlignment(e.Column, e.PropertyName);
            AssignHeaderTemplate(e.Column);
            // Runs last so a stored user width replaces the fixed width set in the switch above.
            ApplySavedWidth(SecondaryGrid, e.Column, e.PropertyName);
        }

        /// <summary>
        /// A grid whose Name equals Strings.BjC() gets the Strings.Bhd() prefix; any other grid,
        /// and a null grid, gets Strings.Bjc(). The same column name in the two grids therefore
        /// gives two separate ColumnWidths keys.
        /// </summary>
        private static string BuildWidthKey(DataGrid grid, string columnName)
        {
            return (grid != null && grid.Name == Strings.BjC() ? Strings.Bhd() : Strings.Bjc()) + columnName;
        }

        private void ApplySavedWidth(DataGrid grid, DataGridColumn column, string columnName)
        {
            try
            {
                string key = BuildWidthKey(grid, columnName);
                double width;
                if (ColumnWidths.TryGetValue(key, out width))
                {
                    // IsApplyingWidth is set around the programmatic assignment because width
                    // handlers on this column skip any change made while the flag is set.
                    IsApplyingWidth = true;
                    column.Width = new DataGridLength(width);
                    IsApplyingWidth = false;
                }

                // Remember manual column width changes.
                DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn))?
                    .AddValueChanged(column, delegate (object changed, EventArgs args)
                    {
                        // Auto widths and the flagged programmatic changes are not saved, so only
                        // a real pixel width that the user produced ends up in ColumnWidths.
                        if (IsApplyingWidth || column.Width.IsAuto) return;
                        double newWidth = column.ActualWidth;
                        if (newWidth <= 0) return;
                        // Changes under a quarter pixel are ignored. With 120 saved, a new
                        // ActualWidth of 120.1 is skipped, while 121 overwrites the entry.
                        if (ColumnWidths.TryGetValue(key, out double previous) && Math.Abs(previous - newWidth) < 0.25) return;
                        ColumnWidths[key] = newWidth;
                    });

                // Restore the saved header sort indicator.
                Tuple<string, bool> sortState = grid == SecondaryGrid ? SecondarySortState : MainSortState;
                // The saved state holds a column name and a flag where true means ascending. Only
                // the column whose name matches gets its header arrow back.
                if (sortState != null && sortState.Item1 == columnName)
                    column.SortDirection = sortState.Item2 ? ListSortDirection.Ascending : ListSortDirection.Descending;
            }
            catch { }
        }

        /// <summary>Column and direction of the grid's current header sort, or null if none.</summary>
        private static Tuple<string, bool> GetSortState(DataGrid grid)
        {
            // Returns the first column that has a sort direction. If that column has neither a
            // SortMemberPath nor header text, the result is null and later columns are not
            // checked.
            if (grid == null) return null;
            foreach (var column in grid.Columns)
            {
                if (column.SortDirection == null) continue;
                string columnName = column.SortMemberPath;
                if (string.IsNullOrEmpty(columnName)) columnName = column.Header?.ToString();
                if (string.IsNullOrEmpty(columnName)) return null;
                return Tuple.Create(columnName, column.SortDirection == ListSortDirection.Ascending);
            }
            return null;
        }

        /// <summary>Re-sorts the grid by its saved sort and restores the header sort indicator
        /// once the grid is idle (replacing the ItemsSource strips the header direction).</summary>
        private void ReapplySortIndicator(DataGrid grid)
        {
            // Works in two steps. ApplyCustomSort runs right away and rewrites the row order. The
            // queued ApplicationIdle callback then sets the header arrow again once the grid has
            // finished its layout. In both steps the column is found by SortMemberPath or header
            // text, and only among visible columns.
            var sortState = grid == SecondaryGrid ? SecondarySortState : MainSortState;
            if (sortState == null) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    DataGridColumn sorted = grid.Columns.FirstOrDefault(c =>
                        (c.SortMemberPath == sortState.Item1 || c.Header?.ToString() == sortState.Item1) && c.Visibility == Visibility.Visible);
                    if (sorted == null) return;
                    sorted.SortDirection = sortState.Item2 ? ListSortDirection.Ascending : ListSortDirection.Descending;
                }
                catch { }
            }), DispatcherPriority.ApplicationIdle);
            try
            {
                DataGridColumn column = grid.Columns.FirstOrDefault(c =>
                    (c.SortMemberPath == sortState.Item1 || c.Header?.ToString() == sortState.Item1) && c.Visibility == Visibility.Visible);
                if (column == null) return;
                // If no visible column matches the saved name, nothing is sorted and the queued
                // callback also finds nothing.
                ApplyCustomSort(grid, column, sortState.Item2);
            }
            catch { }
        }

        /// <summary>Friendly name for a column key, or null if unknown.</summary>
        private string GetHeading(string columnName)
        {
            // The field format is looked up with the flag true. An empty Heading counts as
            // unknown, so the caller falls back to the raw column key.
            var format = GetFieldFormat(columnName, true);
            return (format != null && !string.IsNullOrEmpty(format.Heading)) ? format.Heading : null;
        }

        /// <summary>Applies the field format's text alignment and hidden flag to a column.</summary>
        private void ApplyColumnAlignment(DataGridColumn column, string columnName)
        {
            var format = GetFieldFormat(columnName, true);
            if (format == null) return;
            // Alignment 1 means center and 2 means right; any other non-negative value means left.
            // A negative value leaves the column's styles untouched. Only text columns are
            // restyled, both for display and while editing.
            if (format.Alignment >= 0 && column is DataGridTextColumn textColumn)
            {
                TextAlignment alignment = format.Alignment == 1 ? TextAlignment.Center : format.Alignment == 2 ? TextAlignment.Right : TextAlignment.Left;
                Style textStyle = new Style(typeof(TextBlock));
                textStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, alignment));
                textStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
                textColumn.ElementStyle = textStyle;
                Style editStyle = new Style(typeof(TextBox));
                editStyle.Setters.Add(new Setter(TextBox.TextAlignmentProperty, alignment));
                textColumn.EditingElementStyle = editStyle;
            }
            // Hidden is checked against true, so both null and false leave the column visible.
            if (format.Hidden == true) column.Visibility = Visibility.Collapsed;
        }

        /// <summary>Adds a red highlight with a tooltip to cells that the duplicate-value converter flags.</summary>
        private static void ApplyErrorHighlights(DataGrid grid)
        {
            // StyledColumns records the columns already wrapped, so repeated calls do not stack
            // duplicate triggers. Columns without a SortMemberPath are skipped.
            if (grid == null) return;
            foreach (var column in grid.Columns)
            {
                string columnName = column.SortMemberPath;
                if (string.IsNullOrEmpty(columnName) || StyledColumns.Contains(column)) continue;
                // The new style is based on the column's current cell style, or the grid's style
                // if the column has none, so the grey marker triggers and read-only colours stay
                // in effect under the highlight.
                Style style = new Style(typeof(DataGridCell), column.CellStyle ?? grid.CellStyle);
                // The trigger binds the Strings.aiV() path through DuplicateCellConverter, with
                // this column's name as the parameter. The red background, dark red text and
                // tooltip apply while the converter returns true.
                var trigger = new DataTrigger
                {
                    Binding = new Binding(Strings.aiV()) { Converter = DuplicateCellConverter.Instance, ConverterParameter = columnName },
                    Value = true
                };
                trigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xFF, 0xCD, 0xD2))));
                trigger.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0xB7, 0x1C, 0x1C))));
                trigger.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, Lang.T(Strings.BjD(), Strings.Bjd())));
                style.Triggers.Add(trigger);
                column.CellStyle = style;
                StyledColumns.Add(column);
            }
        }

        /// <summary>
        /// Rebuilds RowValueSets from scratch, so values from an earlier call are dropped. Each
        /// DataRow gets a set of distinct strings compared ordinally. Null rows and empty values
        /// are skipped. The return value counts only pairs that were actually new: (r1,"A"),
        /// (r1,"A"), (r1,"B") returns 2.
        /// </summary>
        private int AddCellValues(List<KeyValuePair<DataRow, string>> cells)
        {
            RowValueSets.Clear();
            int added = 0;
            if (cells != null)
            {
                foreach (var cell in cells)
                {
                    if (cell.Key == null || string.IsNullOrEmpty(cell.Value)) continue;
                    if (!RowValueSets.TryGetValue(cell.Key, out var values))
                        RowValueSets[cell.Key] = values = new HashSet<string>(StringComparer.Ordinal);
                    if (values.Add(cell.Value)) added++;
                }
            }
            // Both grids get the highlight styles, and Items.Refresh makes the bound converters
            // read the new sets. Each grid has its own try, so a failure on one grid does not stop
            // the other.
            var grids = new DataGrid[] { MainGrid, SecondaryGrid };
            foreach (var grid in grids)
            {
                try { ApplyErrorHighlights(grid); grid?.Items.Refresh(); } catch { }
            }
            return added;
        }

        /// <summary>Greys out a cell and makes it non-interactive whenever the bound column holds the marker value.</summary>
        private static void AddReadOnlyTrigger(Style style, string columnName)
        {
            // The trigger fires when the bound column's value equals the Strings.SH() marker.
            // Background and foreground use the same grey, so the text matches the cell
            // background. Turning off hit testing stops clicks from selecting or editing the cell.
            var trigger = new DataTrigger
            {
                Binding = new Binding(columnName),
                Value = Strings.SH()
            };
            var grey = new SolidColorBrush(Color.FromRgb(0xEC, 0xEF, 0xF1));
            trigger.Setters.Add(new Setter(Control.BackgroundProperty, grey));
            trigger.Setters.Add(new Setter(Control.ForegroundProperty, grey));
            trigger.Setters.Add(new Setter(UIElement.IsHitTestVisibleProperty, false));
            style.Triggers.Add(trigger);
        }

        /// <summary>Cell style that greys out marker cells of the given column.</summary>
        private static Style CreateReadOnlyCellStyle(string columnName)
        {
            Style style = new Style(typeof(DataGridCell));
            AddReadOnlyTrigger(style, columnName);
            return style;
        }

        /// <summary>Grid-resource cell style in read-only colors plus the marker-cell lock.</summary>
        private Style CreateCellStyle(string columnName, string resourceKey)
        {
            // The `as` cast gives null when the resource is missing or is not a Style; the new
            // style then has no base and only the setters below.
            var baseStyle = Resources[resourceKey] as Style;
            Style style = new Style(typeof(DataGridCell), baseStyle);
            style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xF2, 0xF4, 0xF7))));
            style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x26, 0x32, 0x38))));
            // The marker trigger comes after the plain setters, so for marker cells its grey
            // overrides the read-only colours.
            AddReadOnlyTrigger(style, columnName);
            return style;
        }

        private void AssignHeaderTemplate(DataGridColumn column)
        {
            column.HeaderTemplate = CreateHeaderTemplate(column);
        }

        /// <summary>Header template: trimmed, vertically centered text with a sort context menu.</summary>
        private DataTemplate CreateHeaderTemplate(DataGridColumn column)
        {
            // A Binding with no path binds to the header content itself, so the template shows
            // whatever was assigned to Header.
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding());
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            ContextMenu menu = new ContextMenu();
            MenuItem ascendingItem = new MenuItem { Header = Lang.T(Strings.BjE(), Strings.Bje()) };
            // The owning grid is decided when the item is clicked: any column that is not in
            // MainGrid is treated as belonging to SecondaryGrid.
            ascendingItem.Click += (object menuSender, RoutedEventArgs args) =>
            {
                DataGrid owner = MainGrid.Columns.Contains(column) ? MainGrid : SecondaryGrid;
                ApplyCustomSort(owner, column, true);
            };
            menu.Items.Add(ascendingItem);
            MenuItem descendingItem = new MenuItem { Header = Lang.T(Strings.BjF(), Strings.Bjf()) };
            descendingItem.Click += (object menuSender, RoutedEventArgs args) =>
            {
                DataGrid owner = MainGrid.Columns.Contains(column) ? MainGrid : SecondaryGrid;
                ApplyCustomSort(owner, column, false);
            };
            menu.Items.Add(descendingItem);
            text.SetValue(FrameworkElement.ContextMenuProperty, menu);
            DataTemplate template = new DataTemplate();
            template.VisualTree = text;
            return template;
        }

        /// <summary>
        /// Blocks edits on linked rows and on blank collection cells. When the edited cell belongs
        /// to the remembered multi-cell selection, that selection is restored after the edit starts.
        /// </summary>
        private void OnGridBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // The linked-row check runs before the blank check, so a linked blank cell shows the
            // linked-row message.
            if (IsRowLinked(e.Row) && !LinkEditEnabled)
            {
                e.Cancel = true;
                SetMessage(Lang.T(Strings.BjG(), Strings.Bjg()));
                return;
            }
            if (IsColumnValueBlank(e.Row, e.Column))
            {
                e.Cancel = true;
                SetMessage(Lang.T(Strings.BjH(), Strings.Bjh()));
                return;
            }
            // If the edited cell belongs to the remembered selection, a copy is taken, because
            // FillSelectedCells later sets selectedCells to null. The cells are added back to
            // MainGrid at Background priority, after beginning the edit has collapsed the
            // selection to one cell.
            if (selectedCells != null && selectedCells.Any(cell => cell.Column == e.Column && ReferenceEquals(cell.Item, e.Row.Item)))
            {
                var cells = selectedCells.ToList();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        foreach (var cell in cells)
                        {
                            if (!MainGrid.SelectedCells.Contains(cell))
                                MainGrid.SelectedCells.Add(cell);
                        }
                    }
                    catch { }
                }), DispatcherPriority.Background);
            }
        }

        private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Linked rows cannot be committed unless link editing is on, which matches the check
            // in OnGridBeginningEdit.
            if (IsRowLinked(e.Row) && !LinkEditEnabled) { e.Cancel = true; return; }
            if (e.EditAction == DataGridEditAction.Cancel) return; // editing was aborted (Esc) -> nothing to save
            // If the edit did not actually change the value, do not mark the panel dirty;
            // merely entering edit mode on a cell must not lead to overwriting the saved value later.
            try
            {
                // Only TextBox editors are compared with the stored value; any other editor always
                // marks the panel dirty. Null on either side becomes Strings.p() before the
                // ordinal comparison, so an editor showing "5" over a stored 5 counts as no
                // change.
                if (e.EditingElement is TextBox editor)
                {
                    var rowView = e.Row?.Item as DataRowView;
                    if (rowView != null)
                    {
                        var columnName = GetColumnBindingName(e.Column);
                        if (!string.IsNullOrEmpty(columnName) && rowView.Row.Table.Columns.Contains(columnName))
                        {
                            string current = editor.Text ?? Strings.p();
                            var previous = rowView[columnName]?.ToString() ?? Strings.p();
                            if (string.Equals(current, previous, StringComparison.Ordinal)) return; // no real change
                        }
                    }
                }
            }
            catch { }

            // Changes are only flagged here and not saved. The message text depends on whether the
            // row is linked.
            IsDirty = true;
            UpdateUnsavedMarker();
            if (IsRowLinked(e.Row))
                SetMessage(Lang.T(Strings.BjI(), Strings.Bji()));
            else
                SetMessage(Lang.T(Strings.BjJ(), Strings.Bjj()));
            // Cancel has already returned above, so this only skips edit actions other than
            // Commit.
            if (e.EditAction == DataGridEditAction.Commit)
            {
                // Pass the value on to the other selected cells of the column.
                FillSelectedCells(MainGrid, scheduleTable, e.Row, e.Column);
            }
        }

        // Remember the selected cells before the mouse-down click can collapse them,
        // so the edit handlers can still use them.
        private void OnGridMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The list is only replaced when at least two cells are selected. A click on a single
            // cell keeps an earlier multi-cell selection for the edit handlers.
            if (MainGrid.SelectedCells.Count >= 2)
                selectedCells = MainGrid.SelectedCells.ToList();
            BeginEditOnClick(MainGrid, e);
        }

        private void HandleKeyDown(DataGrid grid, bool isSecondary, KeyEventArgs e)
        {
            // Grid-level shortcuts.
            try
            {
                ModifierKeys modifiers = Keyboard.Modifiers;
                // While a cell editor has focus, only Ctrl+V is handled here, and only if the grid
                // has rows. Every other key returns without setting Handled, so the TextBox
                // receives it.
                if (Keyboard.FocusedElement is TextBox focusedBox)
                {
                    // Ctrl+V in a cell editor: a multi-cell clipboard range is pasted over the grid,
                    // a single value goes into the editor.
                    if (modifiers == ModifierKeys.Control && e.Key == Key.V
                        && grid.Items.Count > 0)
                    {
                        string text = ReadClipboardText();
                        if (text == null) return;
                        string[][] rows = ParseClipboardRows(text);
                        // More than one row, or one row with several cells, counts as a range. For
                        // example "a\tb" becomes one row of two cells and is pasted across the
                        // grid.
                        if (rows.Length > 1 || (rows.Length == 1 && rows[0].Length > 1))
                        {   // End the edit first so the range paste can take over.
                            try { grid.CancelEdit(DataGridEditingUnit.Row); } catch { }
                            PasteIntoGrid(grid, isSecondary);
                        }
                        else
                        {
                            // A single value replaces the editor's selected text, and the caret is
                            // placed right after the inserted text.
                            var value = rows.Length == 0 ? Strings.p() : rows[0][0];
                            focusedBox.SelectedText = value;
                            focusedBox.CaretIndex = focusedBox.SelectionStart + focusedBox.SelectionLength;
                            focusedBox.SelectionLength = 0;
                        }
                        e.Handled = true;
                    }
                    return;
                }
                // A focused ComboBox keeps its own keys, so the grid shortcuts below do not run.
                if (Keyboard.FocusedElement is ComboBox) return;
                // Modifiers are compared exactly, so Ctrl+Shift+C or Ctrl+Shift+V do not trigger
                // copy or paste.
                if (modifiers == ModifierKeys.Control && e.Key == Key.C)
                {
                    CopyCellsToClipboard(grid);
                    e.Handled = true;
                }
                else if (modifiers == ModifierKeys.Control && e.Key == Key.V)
                {
                    PasteIntoGrid(grid, isSecondary);
                    e.Handled = true;
                }
                else if (modifiers == ModifierKeys.None && e.Key == Key.Delete)
                {
                    ClearCellValues(grid, isSecondary);
                    e.Handled = true;
                }
            }
            catch { }
        }

        /// <summary>A single click on the only selected cell starts editing it.</summary>
        private static void BeginEditOnClick(DataGrid grid, MouseButtonEventArgs e)
        {
            try
            {
                // Only a plain single click on a grid that is not read-only qualifies. Double
                // clicks and clicks with modifier keys fall through to the grid's normal handling.
                if (grid == null || grid.IsReadOnly || e.ClickCount != 1) return;
                if (Keyboard.Modifiers != ModifierKeys.None) return;
                var element = e.OriginalSource as DependencyObject;
                // Walks up from the clicked element to its cell. The logical parent is the
                // fallback for elements that have no visual parent.
                while (element != null && !(element is DataGridCell))
                    element = VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element);
                var cell = element as DataGridCell;
                if (cell == null || cell.IsEditing || cell.IsReadOnly || !cell.IsSelected) return;
                // Requiring exactly one selected cell keeps a multi-cell selection from collapsing
                // into edit mode.
                if (grid.SelectedCells.Count != 1) return;
                if (!cell.IsFocused) cell.Focus();
                grid.BeginEdit(e);
            }
            catch { }
        }

        private void FillSelectedCells(DataGrid grid, DataTable table, DataGridRow row, DataGridColumn column)
        {
            // The header text is used as the table column name. Prefixed helper columns and
            // headers that do not match a table column are ignored.
            if (table == null || column == null) return;
            string columnName = column.Header?.ToString();
            if (string.IsNullOrEmpty(columnName) || columnName.StartsWith(Strings.BT()) || !table.Columns.Contains(columnName)) return;

            // Other selected cells in the same column (multi-row edit) receive the value.
            var sourceRow = row?.Item as DataRowView;
            if (sourceRow == null) return;
            // The targets are the currently selected cells in the edited column. Remembered cells
            // are added only when they include the edited row, so an unrelated old selection is
            // not filled.
            var rows = grid.SelectedCells.Where(cell => ReferenceEquals(cell.Column, column))
                    .Select(cell => cell.Item as DataRowView).ToList();
            if (selectedCells != null)
            {
                var remembered = selectedCells.Where(cell => ReferenceEquals(cell.Column, column))
                           .Select(cell => cell.Item as DataRowView).ToList();
                if (remembered.Contains(sourceRow)) rows.AddRange(remembered);
            }
            // The remembered selection is used once and then cleared, so a later edit does not
            // reuse it.
            selectedCells = null;
            rows = rows.Distinct().ToList();
            // Fewer than two distinct rows means only the edited row is left. For example,
            // selecting three rows of a column and editing the first copies the value into the
            // other two.
            if (rows.Count < 2) return;
            // Deferred until the edit has been committed to the source row.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Read at Background priority so the committed value has already reached the
                // source row. A target that rejects the value is skipped, and the remaining rows
                // are still filled.
                object value = sourceRow[columnName];
                foreach (var target in rows)
                {
                    if (target == null || ReferenceEquals(target, sourceRow)) continue;
                    try { target[columnName] = value; } catch { }
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>Sorts through the order column; when the table has one, the grid's own sort is suppressed.</summary>
        private void OnSorting(object sender, DataGridSortingEventArgs e)
        {
            var grid = sender as DataGrid;
            if (grid == null) return;
            // The direction flips from the column's current arrow: no arrow or descending gives
            // ascending, and ascending gives descending.
            var ascending = !(e.Column.SortDirection == ListSortDirection.Ascending);
            if (!ApplyCustomSort(grid, e.Column, ascending))
            {
                DataTable table = (grid.ItemsSource as DataView)?.Table
                    ?? (grid == MainGrid ? scheduleTable : mtoTable);
                // When the custom sort declines but the table has an order column, for example
                // when the order column itself is clicked, the built-in sort is still blocked.
                if (table != null && table.Columns.Contains(Strings.BiZ()))
                    e.Handled = true;
                return;
            }
            e.Handled = true;
        }

        /// <summary>Sorts rows by the column's values by rewriting the order column, so the order survives a rebuild.</summary>
        private bool ApplyCustomSort(DataGrid grid, DataGridColumn column, bool ascending)
        {
            // The table comes from the grid's DataView. If there is none, MainGrid uses
            // scheduleTable and any other grid uses mtoTable.
            DataTable table = (grid.ItemsSource as DataView)?.Table
                ?? (grid == MainGrid ? scheduleTable : mtoTable);
            if (table == null || !table.Columns.Contains(Strings.BiZ())) return false;
            string columnName = column.SortMemberPath;
            if (string.IsNullOrEmpty(columnName)) columnName = column.Header?.ToString();
            // The order column and the Strings.Biz() column cannot be sort keys, and the column
            // must exist in the table. Returning false leaves the decision to OnSorting.
            if (string.IsNullOrEmpty(columnName) || columnName == Strings.BiZ() || columnName == Strings.Biz() || !table.Columns.Contains(columnName)) return false;

            foreach (var other in grid.Columns) other.SortDirection = null;
            column.SortDirection = ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
            // Rows are ordered by ToSortKey's CellValue. For descending the ordered list is
            // reversed rather than sorted again.
            var rows = table.Rows.Cast<DataRow>()
                .OrderBy(dataRow => ToSortKey(dataRow[columnName])).ToList();
            if (!ascending) rows.Reverse();
            string previousSort = table.DefaultView.Sort;
            // The view's sort is cleared while the order column is rewritten, so the view does not
            // reorder rows between assignments. Rows get positions 0 to n-1 as long values. The
            // old sort expression is then restored, or Strings.BJc() is used if there was none.
            table.DefaultView.Sort = Strings.p();
            for (int index = 0; index < rows.Count; index++)
                rows[index][Strings.BiZ()] = (long)index;
            table.DefaultView.Sort = string.IsNullOrEmpty(previousSort) ? Strings.BJc() : previousSort;
            return true;
        }

        private static CellValue ToSortKey(object value)
        {
            // Kinds used: 2 for the marker, 1 for text or blank, 0 for numbers. "12.5" gives Kind
            // 0 with Weight 12.5, "3 pcs" gives Kind 0 with Weight 3 through the leading-number
            // parse, and "abc" gives Kind 1 with the label "abc".
            string text = (value?.ToString() ?? string.Empty).Trim();
            if (text == Strings.SH()) return new CellValue { Kind = 2 };
            if (text.Length == 0) return new CellValue { Kind = 1, Label = string.Empty };
            if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double number))
                return new CellValue { Kind = 0, Weight = number };
            if (TryParseLeadingSortNumber(text, out double leading)) return new CellValue { Kind = 0, Weight = leading };
            return new CellValue { Kind = 1, Label = text };
        }

        /// <summary>
        /// Reads the number at the start of the text. The text must start with a digit, sign or
        /// dot. Digits, dots, commas and signs are collected, and commas are dropped, so "1,250 kg"
        /// gives 1250. "1-2" gives a string that does not parse, so the result is false.
        /// </summary>
        private static bool TryParseLeadingSortNumber(string text, out double number)
        {
            number = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            if (!char.IsDigit(text[0]) && text[0] != '-' && text[0] != '+' && text[0] != '.') return false;
            return double.TryParse(
                new string(text.TakeWhile(c => char.IsDigit(c) || c == '.' || c == ',' || c == '-' || c == '+')
                    .Where(c => c != ',').ToArray()),
                NumberStyles.Any, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>Blocks editing of system columns, of linked rows outside link editing,
        /// and of blank collection cells.</summary>
        private void OnBeginningEditValidate(object sender, DataGridBeginningEditEventArgs e)
        {
            // Headers are compared against the system column names and Strings.Biy(). Edits on
            // system columns are cancelled without a message. Only the linked-row lock shows a
            // message.
            string header = e.Column.Header?.ToString() ?? Strings.p();
            bool isSystemColumn = header == Strings.axp() || header == Strings.axQ() || header == Strings.axq() || header == Strings.axR()
                || header == Strings.Biy();
            bool isLocked = IsRowLinked(e.Row) && !LinkEditEnabled;
            if (isSystemColumn || isLocked)
            {
                e.Cancel = true;
                if (isLocked) SetMessage(Lang.T(Strings.BjK(), Strings.Bjk()));
                return;
            }
            // Checked only after the system and lock checks, so a blank cell in a system column is
            // cancelled without a message.
            if (IsColumnValueBlank(e.Row, e.Column))
            {
                e.Cancel = true;
                SetMessage(Lang.T(Strings.BjL(), Strings.Bjl()));
            }
        }
    }
}

/*
 * Turns the filter toolbar's rows into a filter on the active DataTable's DefaultView, where each
 * row names a column, an operator and a value. The button handlers show or hide the panel, reset
 * one row or all rows, or apply the rows. Applying and clearing both write the rows into the
 * matching saved schedule config and report row counts. When the table has the column named by
 * Biz(), rules are checked row by row in code and each result is written into that column.
 * Otherwise a DataView RowFilter expression string is built. The handlers share filterRows,
 * filterSuspended and the active table and grid, and after rows change they rebind FilterItems and
 * refresh the count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Failures;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        // ---------- Filters ----------

        private void OnToggleFiltersClick(object sender, RoutedEventArgs e)
        {
            // The flag drives both the panel's visibility and the button caption, so they always
            // switch together.
            filtersVisible = !filtersVisible;
            FilterPanel.Visibility = filtersVisible ? Visibility.Visible : Visibility.Collapsed;
            SixthButton.Content = filtersVisible ? Lang.T(global::Resources.Strings.BqT(), global::Resources.Strings.Bqt()) : Lang.T(global::Resources.Strings.BqS(), global::Resources.Strings.Bqs());
            // The field lists and phase options are rebuilt only when the panel opens, so a hidden
            // panel does not re-read the schedule; it picks up a table that changed while it was
            // closed the next time it is shown.
            if (filtersVisible)
            {
                RefreshSchedule(ActiveTable);
                // The null-conditional chain passes null when there is no active UI document, and
                // ReloadPhaseOptions receives that null as is.
                ReloadPhaseOptions(uiApplication?.ActiveUIDocument?.Document);
            }
        }

        /// <summary>
        /// Each row's clear button carries its row index in Tag. A Tag that is not an int, or an
        /// index past the end of filterRows, is ignored. Only the upper bound is checked.
        /// </summary>
        private void OnClearRowClick(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                object tag = btn.Tag;
                if (tag is int)
                {
                    int idx = (int)tag;
                    if (idx < filterRows.Count)
                    {
                        // The row is reset to the same state that RefreshSchedule uses for an
                        // unknown field: the adZ() entry, the default operator and an empty value.
                        // BuildFilterRules and BuildRowFilterExpression skip a row in this state.
                        filterRows[idx].SelectedField = global::Resources.Strings.adZ();
                        filterRows[idx].SelectedCondition = FilterOperators.GetDefaultOperatorLabel();
                        filterRows[idx].Value = string.Empty;
                        // filterRows is the same list instance, so assigning it again would not
                        // rebuild the items; clearing ItemsSource first forces the ItemsControl to
                        // regenerate every row. The grid itself is not re-filtered here; that
                        // waits for apply.
                        FilterItems.ItemsSource = null;
                        FilterItems.ItemsSource = filterRows;
                        UpdateFilterCount();
                    }
                }
            }
        }

        private void OnApplyFiltersClick(object sender, RoutedEventArgs e)
        {
            DataTable table = ActiveTable;
            DataGrid grid = ActiveGrid;
            if (table == null)
            {
                SetMessage(Lang.T(global::Resources.Strings.BqU(), global::Resources.Strings.Bqu()));
                return;
            }

            // An explicit apply lifts any suspension, so later calls to ApplyFilter from
            // RefreshSchedule use the rows again instead of clearing the filter.
            filterSuspended = false;
            try
            {
                // The expression is built even on the marker-column path, where ApplyRowFilter
                // does not use it; its emptiness still decides which captions are shown below.
                string filter = BuildRowFilterExpression(table);
                ApplyRowFilter(table, filter);

                // The grid is rebound to DefaultView so it picks up the new RowFilter.
                grid.ItemsSource = null;
                grid.ItemsSource = table.DefaultView;

                // Rows.Count ignores the view filter while DefaultView.Count respects it. For
                // example, 120 rows with 45 visible gives hidden = 75.
                int totalBefore = table.Rows.Count;
                int showing = table.DefaultView.Count;
                int hidden  = totalBefore - showing;
                string numberFormat = global::Resources.Strings.zJ();
                if (string.IsNullOrEmpty(filter))
                {
                    ParameterTitleText.Text = Lang.T(global::Resources.Strings.BqV(), global::Resources.Strings.Bqv());
                    FilterResultCountText.Text = Lang.T(totalBefore.ToString(numberFormat) + global::Resources.Strings.zj(), totalBefore.ToString(numberFormat) + global::Resources.Strings.zK());
                }
                else
                {
                    ParameterTitleText.Text = Lang.T(global::Resources.Strings.BqW() + hidden.ToString(numberFormat) + global::Resources.Strings.Bqw(), hidden.ToString(numberFormat) + global::Resources.Strings.BqX());
                    FilterResultCountText.Text = Lang.T(
                        showing.ToString(numberFormat) + global::Resources.Strings.eP() + totalBefore.ToString(numberFormat) + global::Resources.Strings.Bqx(),
                        showing.ToString(numberFormat) + global::Resources.Strings.eP() + totalBefore.ToString(numberFormat) + global::Resources.Strings.BqY());
                }
                // Counts and summaries are refreshed only after the view is filtered, so they
                // reflect the visible rows.
                UpdateFilterCount();
                UpdateSummaries();

                // SaveScheduleFilters returns an empty string when there is no matching profile or
                // saving fails, so appending it to the message is harmless in those cases.
                string currentCfg = SaveScheduleFilters();
                string msg = !string.IsNullOrEmpty(filter)
                    ? Lang.T(
                        global::Resources.Strings.Bqy() + showing.ToString(numberFormat) + global::Resources.Strings.aGN() + totalBefore.ToString(numberFormat) + global::Resources.Strings.BqZ(),
                        global::Resources.Strings.Bqz() + showing.ToString(numberFormat) + global::Resources.Strings.aGN() + totalBefore.ToString(numberFormat) + global::Resources.Strings.zK())
                    : Lang.T(global::Resources.Strings.BRA(), global::Resources.Strings.BRa());
                SetMessage(msg + currentCfg);
            }
            catch (Exception ex)
            {
                // Any failure while building or applying the filter is reported both in the status
                // message and in the title text. Whatever filter state existed before stays as it
                // is.
                SetMessage(Lang.T(global::Resources.Strings.BRB() + ex.Message, global::Resources.Strings.BRb() + ex.Message));
                ParameterTitleText.Text = Lang.T(global::Resources.Strings.BRB() + ex.Message, global::Resources.Strings.BRb() + ex.Message);
            }
        }

        private void OnClearAllClick(object sender, RoutedEventArgs e)
        {
            // Clearing also lifts the suspension so the next refresh applies the (now empty) rows.
            filterSuspended = false;
            foreach (FilterRowModel row in filterRows)
            {
                row.SelectedField = global::Resources.Strings.adZ();
                row.SelectedCondition = FilterOperators.GetDefaultOperatorLabel();
                row.Value = string.Empty;
            }
            FilterItems.ItemsSource = null;
            FilterItems.ItemsSource = filterRows;

            DataTable table = ActiveTable;
            if (table != null)
            {
                // Every row now holds the adZ() field, so BuildFilterRules returns no rules. On
                // the marker-column path that marks every row true; on the legacy path the empty
                // string clears RowFilter.
                ApplyRowFilter(table, string.Empty);
                ActiveGrid.ItemsSource = null;
                ActiveGrid.ItemsSource = table.DefaultView;
            }
            ParameterTitleText.Text = Lang.T(global::Resources.Strings.BRC(), global::Resources.Strings.BRc());
            // With no active table the count text is blanked rather than showing zero.
            FilterResultCountText.Text = table != null
                ? Lang.T(
                    table.Rows.Count.ToString(global::Resources.Strings.zJ()) + global::Resources.Strings.zj(),
                    table.Rows.Count.ToString(global::Resources.Strings.zJ()) + global::Resources.Strings.zK())
                : string.Empty;
            UpdateFilterCount();
            UpdateSummaries();
            // The cleared rows are also saved into the current profile, so reopening it restores
            // an empty filter set.
            SetMessage(Lang.T(global::Resources.Strings.BRC(), global::Resources.Strings.BRc()) + SaveScheduleFilters());
        }

        /// <summary>
        /// Copies the current filter rows into the ScheduleConfig whose key matches
        /// defaultFileName, saves all configs and refreshes the profile list. It returns a message
        /// suffix naming the profile, or an empty string when there is no name, no match, or any
        /// exception.
        /// </summary>
        private string SaveScheduleFilters()
        {
            try
            {
                // The ProfileKeyFilter instance carries the profile name into the NameMatchesKey
                // predicate used by FirstOrDefault.
                ProfileKeyFilter pass = new ProfileKeyFilter();
                pass.ProfileName = defaultFileName;
                if (string.IsNullOrWhiteSpace(pass.ProfileName)) return string.Empty;
                ScheduleConfig cfg = scheduleConfigs.FirstOrDefault(new Func<ScheduleConfig, bool>(pass.NameMatchesKey));
                if (cfg == null) return string.Empty;
                // применить текущие фильтры
                cfg.Filters = (filterRows ?? new List<FilterRowModel>()).Select(DelegateCache2.FilterConfigSelector ?? (DelegateCache2.FilterConfigSelector = new Func<FilterRowModel, FilterConfig>(DelegateCache2.Instance.ToFilterConfigC))).ToList();
                SaveConfigs();
                RefreshProfileList();
                return Lang.T(global::Resources.Strings.BRD() + pass.ProfileName + global::Resources.Strings.BRd(), global::Resources.Strings.BRE() + pass.ProfileName + global::Resources.Strings.Bv());
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Shows how many rows count as active according to HasUsableValues. A null filterRows
        /// leaves the text untouched.
        /// </summary>
        private void UpdateFilterCount()
        {
            if (filterRows == null) return;
            int cnt = filterRows.Count(DelegateCache2.UsableFilterRowFilter ?? (DelegateCache2.UsableFilterRowFilter = new Func<FilterRowModel, bool>(DelegateCache2.Instance.HasUsableValues)));
            ActiveFilterCountText.Text = Lang.T($"{cnt}{(global::Resources.Strings.BRe())}", $"{cnt}{(global::Resources.Strings.BRF())}");
        }

        // ---------- Внутренняя механика фильтра ----------

        private void RefreshSchedule(DataTable table)
        {
            // The updater and its Owner are set up before the null check. When the table or
            // filterRows is null, the method returns without queuing anything.
            DeferredListUpdater updater = new DeferredListUpdater();
            updater.Owner = this;
            if (table == null || filterRows == null) return;
            // adZ() is always the first choice in every field list, ahead of the columns that pass
            // ColumnNotReservedB.
            List<string> availableFields = new List<string>
            {
                global::Resources.Strings.adZ()
            };
            availableFields.AddRange(
                table.Columns.Cast<DataColumn>()
                    .Where(DelegateCache2.UnreservedColumnFilter ?? (DelegateCache2.UnreservedColumnFilter = new Func<DataColumn, bool>(DelegateCache2.Instance.ColumnNotReservedB)))
                    .Select(DelegateCache2.ColumnNameSelector ?? (DelegateCache2.ColumnNameSelector = new Func<DataColumn, string>(DelegateCache2.Instance.ColumnNameL)))
            );
            // Each row's value is captured before the field lists are replaced and LoadFieldValues
            // runs, and the same list is passed back through ApplyFilterValues after rebinding.
            updater.Names = filterRows.Select(DelegateCache2.FilterRowValueSelector ?? (DelegateCache2.FilterRowValueSelector = new Func<FilterRowModel, string>(DelegateCache2.Instance.FilterRowValue))).ToList();

            foreach (FilterRowModel row in filterRows)
            {
                string selectedField = row.SelectedField;
                row.AvailableFields = new List<string>(availableFields);
                // A previously chosen field that no longer exists in the table falls back to
                // adZ(), so the rule builders skip that row instead of naming a missing column.
                row.SelectedField = availableFields.Contains(selectedField) ? selectedField : global::Resources.Strings.adZ();
                LoadFieldValues(row);
            }

            FilterItems.ItemsSource = null;
            FilterItems.ItemsSource = filterRows;
            ApplyFilterValues(updater.Names);
            // Refresh is queued at Loaded priority, so it runs after the dispatcher has processed
            // the pending layout and binding work from the ItemsSource reset above.
            Dispatcher.BeginInvoke(new Action(updater.Refresh), DispatcherPriority.Loaded);
            UpdateFilterCount();
            ApplyFilter(table);
        }

        /// <summary>
        /// Reapplies the rows to the table without touching the grid binding. When filterSuspended
        /// is set, ApplyRowFilter is called with an empty string. If building or applying the
        /// filter throws, RowFilter is cleared directly and the error is swallowed.
        /// </summary>
        private void ApplyFilter(DataTable table)
        {
            if (table == null)
            {
                return;
            }
            if (filterSuspended)
            {
                try
                {
                    ApplyRowFilter(table, string.Empty);
                }
                catch { }
                return;
            }

            try
            {
                ApplyRowFilter(table, BuildRowFilterExpression(table));
            }
            catch
            {
                try
                {
                    table.DefaultView.RowFilter = string.Empty;
                }
                catch { }
            }
        }

        /// <summary>
        /// Two paths exist. Without the Biz() column, the given expression becomes the RowFilter,
        /// and an invalid expression falls back to showing every row. With that column, the filter
        /// argument is not consulted: each row's match against the rules is stored in the column,
        /// and RowFilter is set to the fixed Bqr() expression.
        /// </summary>
        private void ApplyRowFilter(DataTable table, string filter)
        {
            if (table == null)
            {
                return;
            }

            // The rules are built before the column check, although only the marker-column path
            // uses them.
            List<FilterRule2> conditions = BuildFilterRules(table);

            if (!table.Columns.Contains(global::Resources.Strings.Biz()))
            {
                // legacy: обычный фильтр без проверки по колонке — содержит условие, заданное пользователем
                try
                {
                    table.DefaultView.RowFilter = string.IsNullOrEmpty(filter) ? string.Empty : filter;
                }
                catch
                {
                    table.DefaultView.RowFilter = string.Empty;
                }
                return;
            }

            // With no rules, every row is marked true so the fixed RowFilter shows the whole
            // table.
            if (conditions.Count == 0)
            {
                // нет условий — все строки участвуют в показе
                foreach (object objRow in table.Rows)
                {
                    ((DataRow)objRow)[global::Resources.Strings.Biz()] = true;
                }
            }
            else
            {
                foreach (DataRow row in table.Rows)
                {
                    // The per-row result is recomputed on every call, so rows stay in step with
                    // the current filter rows.
                    row[global::Resources.Strings.Biz()] = MatchesAllRules(row, conditions);
                }
            }

            table.DefaultView.RowFilter = global::Resources.Strings.Bqr();
        }

        /// <summary>
        /// Turns the UI rows into FilterRule2 objects. Rows are skipped when they are null, set to
        /// adZ(), blank, or name a column the table lacks. A row is also skipped when its value is
        /// empty, unless its operator is Bbz() or Bby(), which need no value.
        /// </summary>
        private List<FilterRule2> BuildFilterRules(DataTable table)
        {
            List<FilterRule2> list = new List<FilterRule2>();
            foreach (FilterRowModel filterRow in filterRows ?? new List<FilterRowModel>())
            {
                if (filterRow == null || filterRow.SelectedField == global::Resources.Strings.adZ()) continue;
                if (string.IsNullOrWhiteSpace(filterRow.SelectedField) || table == null || !table.Columns.Contains(filterRow.SelectedField)) continue;
                string condition = FilterOperators.NormalizeOperator(filterRow.SelectedCondition);
                string value = filterRow.Value ?? string.Empty;
                if (condition != global::Resources.Strings.Bbz() && condition != global::Resources.Strings.Bby() && string.IsNullOrEmpty(value)) continue;

                double number;
                list.Add(new FilterRule2
                {
                    Name2 = filterRow.SelectedField,
                    Unit = condition,
                    Key = value,
                    Value = TryParseNumber(value, out number) ? number : (double?)null
                });

            }
            return list;
        }

        /// <summary>
        /// Rules are combined with AND: the first rule that fails rejects the row, and an empty
        /// rule list accepts every row.
        /// </summary>
        private static bool MatchesAllRules(DataRow row, List<FilterRule2> conditions)
        {
            foreach (FilterRule2 condition in conditions)
            {
                if (!MatchesRule(row, condition)) return false;
            }
            return true;
        }

        /// <summary>
        /// Evaluates one rule against one cell. A cell that cannot be read counts as a match, and a
        /// cell equal to SH() is treated as empty. Numeric comparison is used only when both the
        /// rule value and the cell parse as numbers; otherwise, or for an operator the numeric
        /// block lacks, ordinal string comparison follows. An unknown operator matches.
        /// </summary>
        private static bool MatchesRule(DataRow row, FilterRule2 filter)
        {
            string cellValue;
            try
            {
                // A non-string cell is compared through its ToString() text, and a null cell as an
                // empty string.
                cellValue = row[filter.Name2] as string ?? row[filter.Name2]?.ToString() ?? string.Empty;
            }
            catch
            {
                return true;
            }
            // This check runs before the Bbz()/Bby() tests, so an SH() cell satisfies Bbz() and
            // fails Bby().
            if (cellValue == global::Resources.Strings.SH()) cellValue = string.Empty;
            if (filter.Unit == global::Resources.Strings.Bbz()) return string.IsNullOrEmpty(cellValue);
            if (filter.Unit == global::Resources.Strings.Bby()) return !string.IsNullOrEmpty(cellValue);

            string text = filter.Unit;
            double rowNum;
            if (filter.Value.HasValue && TryParseNumber(cellValue, out rowNum))
            {
                double tableNumValue = rowNum;
                double filterValue = filter.Value.Value;
                // The comparisons use a tolerance of 1e-6. For example, a filter of 2.5 equals a
                // cell of 2.5000004 because the difference, 4e-7, is within tolerance. For BbX()
                // the cell must exceed the filter by more than 1e-6, so 10.0000005 is not greater
                // than 10. For BbZ() the cell may fall short by up to 1e-6, so 9.9999995 counts as
                // at least 10.
                if (text == global::Resources.Strings.BbU()) return Math.Abs(tableNumValue - filterValue) <= 1E-06;
                if (text == global::Resources.Strings.Bbu()) return Math.Abs(tableNumValue - filterValue) > 1E-06;
                if (text == global::Resources.Strings.BbX()) return tableNumValue > filterValue + 1E-06;
                if (text == global::Resources.Strings.BbZ()) return tableNumValue >= filterValue - 1E-06;
                if (text == global::Resources.Strings.BbW()) return tableNumValue < filterValue - 1E-06;
                if (text == global::Resources.Strings.Bbx()) return tableNumValue <= filterValue + 1E-06;
            }

            // The text comparisons are ordinal, so they are case-sensitive and use no culture
            // rules. The ordering operators compare character codes, not numbers, when either side
            // is not numeric.
            string rawValue = filter.Key ?? string.Empty;
            if (text == global::Resources.Strings.BbU()) return string.Equals(cellValue, rawValue, StringComparison.Ordinal);
            if (text == global::Resources.Strings.Bbu()) return !string.Equals(cellValue, rawValue, StringComparison.Ordinal);
            if (text == global::Resources.Strings.BbV()) return cellValue.IndexOf(rawValue, StringComparison.Ordinal) >= 0;
            if (text == global::Resources.Strings.Bbw()) return cellValue.IndexOf(rawValue, StringComparison.Ordinal) < 0;
            if (text == global::Resources.Strings.BbY()) return cellValue.StartsWith(rawValue, StringComparison.Ordinal);
            if (text == global::Resources.Strings.Bbv()) return cellValue.EndsWith(rawValue, StringComparison.Ordinal);
            if (text == global::Resources.Strings.BbX()) return string.Compare(cellValue, rawValue, StringComparison.Ordinal) > 0;
            if (text == global::Resources.Strings.BbZ()) return string.Compare(cellValue, rawValue, StringComparison.Ordinal) >= 0;
            if (text == global::Resources.Strings.BbW()) return string.Compare(cellValue, rawValue, StringComparison.Ordinal) < 0;
            if (text == global::Resources.Strings.Bbx()) return string.Compare(cellValue, rawValue, StringComparison.Ordinal) <= 0;
            return true;
        }

        /// <summary>
        /// Builds a DataView RowFilter expression from the rows, used on the path without the
        /// marker column. Each column name is wrapped in r()…S() after escaping. Conditions are
        /// joined with BRO(), and an empty string is returned when no condition applies. Rows with
        /// an empty value are skipped unless their operator is Bbz() or Bby().
        /// </summary>
        private string BuildRowFilterExpression(DataTable table)
        {
            List<string> conditions = new List<string>();
            foreach (FilterRowModel filterRow in filterRows)
            {
                if (filterRow.SelectedField == global::Resources.Strings.adZ()) continue;
                if (!table.Columns.Contains(filterRow.SelectedField)) continue;

                string column = global::Resources.Strings.r() + EscapeColumnName(filterRow.SelectedField) + global::Resources.Strings.S();
                string value = filterRow.Value ?? string.Empty;
                string condition = FilterOperators.NormalizeOperator(filterRow.SelectedCondition);

                if (condition == global::Resources.Strings.Bbz())
                {
                    conditions.Add(global::Resources.Strings.Cb() + column + global::Resources.Strings.BRf() + column + global::Resources.Strings.BRG());
                }
                else if (condition == global::Resources.Strings.Bby())
                {
                    conditions.Add(global::Resources.Strings.Cb() + column + global::Resources.Strings.BRg() + column + global::Resources.Strings.BRH());
                }
                else if (!string.IsNullOrEmpty(value))
                {
                    // Occurrences of Bv() in the user's value are replaced by BRh() before the
                    // value is spliced between Bv() delimiters in the expression.
                    string val = value.Replace(global::Resources.Strings.Bv(), global::Resources.Strings.BRh());
                    double ignoreNum;

                    if (condition == global::Resources.Strings.BbU())
                    {
                        conditions.Add(column + global::Resources.Strings.BRI() + val + global::Resources.Strings.Bv());
                    }
                    else if (condition == global::Resources.Strings.Bbu())
                    {
                        conditions.Add(column + global::Resources.Strings.BRi() + val + global::Resources.Strings.Bv());
                    }
                    else if (condition == global::Resources.Strings.BbV())
                    {
                        conditions.Add(column + global::Resources.Strings.BRJ() + val + global::Resources.Strings.BRj());
                    }
                    else if (condition == global::Resources.Strings.Bbw())
                    {
                        conditions.Add(global::Resources.Strings.BRK() + column + global::Resources.Strings.BRJ() + val + global::Resources.Strings.BRk());
                    }
                    else if (condition == global::Resources.Strings.BbY())
                    {
                        conditions.Add(column + global::Resources.Strings.BRL() + val + global::Resources.Strings.BRj());
                    }
                    else if (condition == global::Resources.Strings.Bbv())
                    {
                        conditions.Add(column + global::Resources.Strings.BRJ() + val + global::Resources.Strings.Bv());
                    }
                    else if (condition == global::Resources.Strings.BbX())
                    {
                        // The four ordering operators add a condition only when the value parses
                        // with double.TryParse; otherwise the row contributes nothing, instead of
                        // producing a text comparison.
                        if (double.TryParse(value, out ignoreNum))
                        {
                            // The BRl() prefix wraps the column in an expression, and the value is
                            // appended unquoted.
                            conditions.Add(global::Resources.Strings.BRl() + column + global::Resources.Strings.BRM() + val);
                        }
                    }
                    else if (condition == global::Resources.Strings.BbW())
                    {
                        if (double.TryParse(value, out ignoreNum))
                        {
                            conditions.Add(global::Resources.Strings.BRl() + column + global::Resources.Strings.BRm() + val);
                        }
                    }
                    else if (condition == global::Resources.Strings.BbZ())
                    {
                        if (double.TryParse(value, out ignoreNum))
                        {
                            conditions.Add(global::Resources.Strings.BRl() + column + global::Resources.Strings.BRN() + val);
                        }
                    }
                    else if (condition == global::Resources.Strings.Bbx())
                    {
                        if (double.TryParse(value, out ignoreNum))
                        {
                            conditions.Add(global::Resources.Strings.BRl() + column + global::Resources.Strings.BRn() + val);
                        }
                    }
                }
            }
            return conditions.Count > 0 ? string.Join(global::Resources.Strings.BRO(), conditions) : string.Empty;
        }

        /// <summary>
        /// Replaces every S() inside a column name with BRo(). S() is also the closing token placed
        /// after the name in BuildRowFilterExpression.
        /// </summary>
        private static string EscapeColumnName(string name)
        {
            return name.Replace(global::Resources.Strings.S(), global::Resources.Strings.BRo());
        }
    }
}

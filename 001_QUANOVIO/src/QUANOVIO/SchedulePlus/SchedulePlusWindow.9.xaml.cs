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
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // ---------- Filters ----------

        private void OnToggleFiltersClick(object sender, RoutedEventArgs e)
        {
            filtersVisible = !filtersVisible;
            FilterPanel.Visibility = filtersVisible ? Visibility.Visible : Visibility.Collapsed;
            SixthButton.Content = filtersVisible ? Lang.T(Resources.Strings.BqT(), Resources.Strings.Bqt()) : Lang.T(Resources.Strings.BqS(), Resources.Strings.Bqs());
            // Fields, values and phase options are reloaded only when the panel is opened, not
            // when it is hidden.
            if (filtersVisible)
            {
                RefreshSchedule(ActiveTable);
                ReloadPhaseOptions(uiApplication?.ActiveUIDocument?.Document);
            }
        }

        private void OnClearRowClick(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                object tag = btn.Tag;
                // The button's Tag holds the index of its filter row; other tags are ignored.
                if (tag is int)
                {
                    int idx = (int)tag;
                    if (idx < filterRows.Count)
                    {
                        filterRows[idx].SelectedField = Resources.Strings.adZ();
                        filterRows[idx].SelectedCondition = FilterOperators.GetDefaultOperatorLabel();
                        filterRows[idx].Value = string.Empty;
                        // Resetting ItemsSource rebuilds the row controls so the cleared values
                        // appear.
                        FilterItems.ItemsSource = null;
                        FilterItems.ItemsSource = filterRows;
                        UpdateFilterCount();
                    }
                }
            }
        }

        private void OnApplyClick2(object sender, RoutedEventArgs e)
        {
            DataTable table = ActiveTable;
            DataGrid grid = ActiveGrid;
            if (table == null)
            {
                SetMessage(Lang.T(Resources.Strings.BqU(), Resources.Strings.Bqu()));
                return;
            }

            // Applying clears the suspended state so later refreshes through ApplyFilter keep this
            // filter instead of showing all rows.
            filterSuspended = false;
            try
            {
                string filter = BuildRowFilterExpression(table);
                ApplyRowFilter(table, filter);

                // Setting ItemsSource to null first makes the grid rebind to the filtered view.
                grid.ItemsSource = null;
                grid.ItemsSource = table.DefaultView;

                int totalBefore = table.Rows.Count;
                int showing = table.DefaultView.Count;
                // Hidden rows are derived from the count, e.g. 120 rows with 45 shown gives 75
                // hidden.
                int hidden  = totalBefore - showing;
                string numberFormat = Resources.Strings.zJ();
                if (string.IsNullOrEmpty(filter))
                {
                    ParameterTitleText.Text = Lang.T(Resources.Strings.BqV(), Resources.Strings.Bqv());
                    DetailText2.Text = Lang.T(totalBefore.ToString(numberFormat) + Resources.Strings.zj(), totalBefore.ToString(numberFormat) + Resources.Strings.zK());
                }
                else
                {
                    ParameterTitleText.Text = Lang.T(Resources.Strings.BqW() + hidden.ToString(numberFormat) + Resources.Strings.Bqw(), hidden.ToString(numberFormat) + Resources.Strings.BqX());
                    DetailText2.Text = Lang.T(
                        showing.ToString(numberFormat) + Resources.Strings.eP() + totalBefore.ToString(numberFormat) + Resources.Strings.Bqx(),
                        showing.ToString(numberFormat) + Resources.Strings.eP() + totalBefore.ToString(numberFormat) + Resources.Strings.BqY());
                }
                UpdateFilterCount();
                UpdateSummaries();

                // Saving is done after the view is updated; the returned text is a suffix for the
                // status message and is empty when nothing was saved.
                string currentCfg = SaveScheduleFilters();
                string msg = !string.IsNullOrEmpty(filter)
                    ? Lang.T(
                        Resources.Strings.Bqy() + showing.ToString(numberFormat) + Resources.Strings.aGN() + totalBefore.ToString(numberFormat) + Resources.Strings.BqZ(),
                        Resources.Strings.Bqz() + showing.ToString(numberFormat) + Resources.Strings.aGN() + totalBefore.ToString(numberFormat) + Resources.Strings.zK())
                    : Lang.T(Resources.Strings.BRA(), Resources.Strings.BRa());
                SetMessage(msg + currentCfg);
            }
            catch (Exception ex)
            {
                // Errors are shown both in the status line and in the title so the failure stays
                // visible after later messages.
                SetMessage(Lang.T(Resources.Strings.BRB() + ex.Message, Resources.Strings.BRb() + ex.Message));
                ParameterTitleText.Text = Lang.T(Resources.Strings.BRB() + ex.Message, Resources.Strings.BRb() + ex.Message);
            }
        }

        private void OnClearAllClick(object sender, RoutedEventArgs e)
        {
            // Clearing also clears the suspended state, then shows every row and saves the emptied
            // conditions.
            filterSuspended = false;
            foreach (FilterRowModel row in filterRows)
            {
                row.SelectedField = Resources.Strings.adZ();
                row.SelectedCondition = FilterOperators.GetDefaultOperatorLabel();
                row.Value = string.Empty;
            }
            FilterItems.ItemsSource = null;
            FilterItems.ItemsSource = filterRows;

            DataTable table = ActiveTable;
            if (table != null)
            {
                // An empty expression with no conditions left sets every flag to true, or clears
                // the RowFilter on tables without the flag column.
                ApplyRowFilter(table, string.Empty);
                ActiveGrid.ItemsSource = null;
                ActiveGrid.ItemsSource = table.DefaultView;
            }
            ParameterTitleText.Text = Lang.T(Resources.Strings.BRC(), Resources.Strings.BRc());
            DetailText2.Text = table != null
                ? Lang.T(
                    table.Rows.Count.ToString(Resources.Strings.zJ()) + Resources.Strings.zj(),
                    table.Rows.Count.ToString(Resources.Strings.zJ()) + Resources.Strings.zK())
                : string.Empty;
            UpdateFilterCount();
            UpdateSummaries();
            SetMessage(Lang.T(Resources.Strings.BRC(), Resources.Strings.BRc()) + SaveScheduleFilters());
        }

        private string SaveScheduleFilters()
        {
            try
            {
                ProfileKeyFilter pass = new ProfileKeyFilter();
                pass.ProfileName = defaultFileName;
                // Without an active profile name nothing is saved and no suffix is added.
                if (string.IsNullOrWhiteSpace(pass.ProfileName)) return string.Empty;
                ScheduleConfig cfg = scheduleConfigs.FirstOrDefault(new Func<ScheduleConfig, bool>(pass.NameMatchesKey));
                // Returns an empty suffix when no profile matches the name.
                if (cfg == null) return string.Empty;
                // применить текущие фильтры
                cfg.Filters = (filterRows ?? new List<FilterRowModel>()).Select(DelegateCache2.FilterConfigSelector03 ?? (DelegateCache2.FilterConfigSelector03 = new Func<FilterRowModel, FilterConfig>(DelegateCache2.Instance.ToFilterConfigC))).ToList();
                // Any failure while saving also yields an empty suffix, so the caller's message
                // does not show it.
                SaveConfigs();
                RefreshProfileList();
                return Lang.T(Resources.Strings.BRD() + pass.ProfileName + Resources.Strings.BRd(), Resources.Strings.BRE() + pass.ProfileName + Resources.Strings.Bv());
            }
            catch { return string.Empty; }
        }

        private void UpdateFilterCount()
        {
            if (filterRows == null) return;
            int cnt = filterRows.Count(DelegateCache2.FilterRowFilter04 ?? (DelegateCache2.FilterRowFilter04 = new Func<FilterRowModel, bool>(DelegateCache2.Instance.HasFilterField2)));
            FilterCountText2.Text = Lang.T($"{cnt}{Resources.Strings.BRe()}", $"{cnt}{Resources.Strings.BRF()}");
        }

        // ---------- Внутренняя механика фильтра ----------

        private void RefreshSchedule(DataTable table)
        {
            DeferredListUpdater updater = new DeferredListUpdater();
            updater.Owner = this;
            if (table == null || filterRows == null) return;
            // The placeholder comes first so "no field" is always an option in every row.
            List<string> availableFields = new List<string>
            {
                Resources.Strings.adZ()
            };
            availableFields.AddRange(
                table.Columns.Cast<DataColumn>()
                    .Where(DelegateCache2.ColumnFilter03 ?? (DelegateCache2.ColumnFilter03 = new Func<DataColumn, bool>(DelegateCache2.Instance.ColumnNotReservedB)))
                    .Select(DelegateCache2.ColumnNameSelector11 ?? (DelegateCache2.ColumnNameSelector11 = new Func<DataColumn, string>(DelegateCache2.Instance.ColumnNameL)))
            );
            // The list is taken before the loop, which reassigns each row's fields and reloads its
            // values, and it is applied again after rebinding.
            updater.Names = filterRows.Select(DelegateCache2.FilterRowNameSelector01 ?? (DelegateCache2.FilterRowNameSelector01 = new Func<FilterRowModel, string>(DelegateCache2.Instance.FilterRowValue))).ToList();

            foreach (FilterRowModel row in filterRows)
            {
                string selectedField = row.SelectedField;
                row.AvailableFields = new List<string>(availableFields);
                // A field that is no longer a column of this table falls back to the placeholder.
                row.SelectedField = availableFields.Contains(selectedField) ? selectedField : Resources.Strings.adZ();
                LoadFieldValues(row);
            }

            FilterItems.ItemsSource = null;
            FilterItems.ItemsSource = filterRows;
            ApplyFilterValues(updater.Names);
            // Queued at Loaded priority so it runs after the rebound items have been generated.
            Dispatcher.BeginInvoke(new Action(updater.Refresh), DispatcherPriority.Loaded);
            UpdateFilterCount();
            ApplyFilter(table);
        }

        private void ApplyFilter(DataTable table)
        {
            if (table == null)
            {
                return;
            }
            if (filterSuspended)
            {
                // While filtering is suspended every row is shown; a failure here leaves the view
                // unchanged.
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
                // If building or applying the filter throws, the view falls back to showing all
                // rows.
                try
                {
                    table.DefaultView.RowFilter = string.Empty;
                }
                catch { }
            }
        }

        private void ApplyRowFilter(DataTable table, string filter)
        {
            if (table == null)
            {
                return;
            }

            List<FilterRule2> conditions = BuildFilterRules(table);

            // When the table has this flag column, matching is done in code per row and the
            // expression passed in is not used; only tables without the column get the expression
            // as their RowFilter.
            if (!table.Columns.Contains(Resources.Strings.Biz()))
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

            // With no usable conditions every flag is set to true so no row stays hidden from an
            // earlier filter.
            if (conditions.Count == 0)
            {
                // нет условий — все строки участвуют в показе
                foreach (object objRow in table.Rows)
                {
                    ((DataRow)objRow)[Resources.Strings.Biz()] = true;
                }
            }
            else
            {
                foreach (DataRow row in table.Rows)
                {
                    row[Resources.Strings.Biz()] = MatchesAllRules(row, conditions);
                }
            }

            // The view filter is a fixed expression over the flag column, so it only hides the
            // right rows while every row's flag is kept current by the loops above.
            table.DefaultView.RowFilter = Resources.Strings.Bqr();
        }

        private List<FilterRule2> BuildFilterRules(DataTable table)
        {
            List<FilterRule2> list = new List<FilterRule2>();
            foreach (FilterRowModel filterRow in filterRows ?? new List<FilterRowModel>())
            {
                // The placeholder field means the row has no field chosen and adds no condition.
                if (filterRow == null || filterRow.SelectedField == Resources.Strings.adZ()) continue;
                if (string.IsNullOrWhiteSpace(filterRow.SelectedField) || table == null || !table.Columns.Contains(filterRow.SelectedField)) continue;
                string condition = FilterOperators.NormalizeOperator(filterRow.SelectedCondition);
                string value = filterRow.Value ?? string.Empty;
                // A condition with an empty value is dropped, except for the empty and not-empty
                // operators, which need no value.
                if (condition != Resources.Strings.Bbz() && condition != Resources.Strings.Bby() && string.IsNullOrEmpty(value)) continue;

                double number;
                // The number is parsed once here so MatchesRule does not parse the filter value
                // for every row.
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

        private static bool MatchesAllRules(DataRow row, List<FilterRule2> conditions)
        {
            foreach (FilterRule2 condition in conditions)
            {
                // Conditions combine so that all must hold; an empty list matches every row.
                if (!MatchesRule(row, condition)) return false;
            }
            return true;
        }

        private static bool MatchesRule(DataRow row, FilterRule2 filter)
        {
            string cellValue;
            try
            {
                cellValue = row[filter.Name2] as string ?? row[filter.Name2]?.ToString() ?? string.Empty;
            }
            catch
            {
                // If the cell cannot be read, the row passes this rule rather than being hidden.
                return true;
            }
            // This sentinel cell text counts as empty, for the empty and not-empty checks and for
            // every comparison below.
            if (cellValue == Resources.Strings.SH()) cellValue = string.Empty;
            if (filter.Unit == Resources.Strings.Bbz()) return string.IsNullOrEmpty(cellValue);
            if (filter.Unit == Resources.Strings.Bby()) return !string.IsNullOrEmpty(cellValue);

            string text = filter.Unit;
            double rowNum;
            // A numeric comparison is used only when both the filter value and the cell parse as
            // numbers; otherwise the ordinal string comparisons below decide.
            if (filter.Value.HasValue && TryParseNumber(cellValue, out rowNum))
            {
                double tableNumValue = rowNum;
                double filterValue = filter.Value.Value;
                // A tolerance of 1E-06 absorbs rounding: with filter 5, a cell of 5.0000005 counts
                // as equal, and "greater" needs more than 5.000001.
                if (text == Resources.Strings.BbU()) return Math.Abs(tableNumValue - filterValue) <= 1E-06;
                if (text == Resources.Strings.Bbu()) return Math.Abs(tableNumValue - filterValue) > 1E-06;
                if (text == Resources.Strings.BbX()) return tableNumValue > filterValue + 1E-06;
                if (text == Resources.Strings.BbZ()) return tableNumValue >= filterValue - 1E-06;
                if (text == Resources.Strings.BbW()) return tableNumValue < filterValue - 1E-06;
                if (text == Resources.Strings.Bbx()) return tableNumValue <= filterValue + 1E-06;
            }

            // String comparisons are ordinal, so they are case-sensitive and culture-independent,
            // and "10" sorts before "9".
            string rawValue = filter.Key ?? string.Empty;
            if (text == Resources.Strings.BbU()) return string.Equals(cellValue, rawValue, StringComparison.Ordinal);
            if (text == Resources.Strings.Bbu()) return !string.Equals(cellValue, rawValue, StringComparison.Ordinal);
            if (text == Resources.Strings.BbV()) return cellValue.IndexOf(rawValue, StringComparison.Ordinal) >= 0;
            if (text == Resources.Strings.Bbw()) return cellValue.IndexOf(rawValue, StringComparison.Ordinal) < 0;
            if (text == Resources.Strings.BbY()) return cellValue.StartsWith(rawValue, StringComparison.Ordinal);
            if (text == Resources.Strings.Bbv()) return cellValue.EndsWith(rawValue, StringComparison.Ordinal);
            if (text == Resources.Strings.BbX()) return string.Compare(cellValue, rawValue, StringComparison.Ordinal) > 0;
            if (text == Resources.Strings.BbZ()) return string.Compare(cellValue, rawValue, StringComparison.Ordinal) >= 0;
            if (text == Resources.Strings.BbW()) return string.Compare(cellValue, rawValue, StringComparison.Ordinal) < 0;
            if (text == Resources.Strings.Bbx()) return string.Compare(cellValue, rawValue, StringComparison.Ordinal) <= 0;
            // An operator that matches none of the above lets the row through.
            return true;
        }

        private string BuildRowFilterExpression(DataTable table)
        {
            List<string> conditions = new List<string>();
            // Callers pass a non-null table; rows whose field is not a column of this table are
            // skipped.
            foreach (FilterRowModel filterRow in filterRows)
            {
                if (filterRow.SelectedField == Resources.Strings.adZ()) continue;
                if (!table.Columns.Contains(filterRow.SelectedField)) continue;

                // The column name is wrapped in delimiters and its closing delimiter escaped so
                // names with spaces or symbols stay valid in the expression.
                string column = Resources.Strings.r() + EscapeColumnName(filterRow.SelectedField) + Resources.Strings.S();
                string value = filterRow.Value ?? string.Empty;
                string condition = FilterOperators.NormalizeOperator(filterRow.SelectedCondition);

                if (condition == Resources.Strings.Bbz())
                {
                    conditions.Add(Resources.Strings.Cb() + column + Resources.Strings.BRf() + column + Resources.Strings.BRG());
                }
                else if (condition == Resources.Strings.Bby())
                {
                    conditions.Add(Resources.Strings.Cb() + column + Resources.Strings.BRg() + column + Resources.Strings.BRH());
                }
                else if (!string.IsNullOrEmpty(value))
                {
                    // Quote characters in the value are replaced before it is placed inside the
                    // expression's string literal.
                    string val = value.Replace(Resources.Strings.Bv(), Resources.Strings.BRh());
                    double ignoreNum;

                    if (condition == Resources.Strings.BbU())
                    {
                        conditions.Add(column + Resources.Strings.BRI() + val + Resources.Strings.Bv());
                    }
                    else if (condition == Resources.Strings.Bbu())
                    {
                        conditions.Add(column + Resources.Strings.BRi() + val + Resources.Strings.Bv());
                    }
                    else if (condition == Resources.Strings.BbV())
                    {
                        conditions.Add(column + Resources.Strings.BRJ() + val + Resources.Strings.BRj());
                    }
                    else if (condition == Resources.Strings.Bbw())
                    {
                        conditions.Add(Resources.Strings.BRK() + column + Resources.Strings.BRJ() + val + Resources.Strings.BRk());
                    }
                    else if (condition == Resources.Strings.BbY())
                    {
                        conditions.Add(column + Resources.Strings.BRL() + val + Resources.Strings.BRj());
                    }
                    else if (condition == Resources.Strings.Bbv())
                    {
                        conditions.Add(column + Resources.Strings.BRJ() + val + Resources.Strings.Bv());
                    }
                    else if (condition == Resources.Strings.BbX())
                    {
                        // The ordering operators add a condition only when the value parses as a
                        // number; otherwise the condition is dropped from the expression, while
                        // MatchesRule would still compare it as text.
                        if (double.TryParse(value, out ignoreNum))
                        {
                            conditions.Add(Resources.Strings.BRl() + column + Resources.Strings.BRM() + val);
                        }
                    }
                    else if (condition == Resources.Strings.BbW())
                    {
                        if (double.TryParse(value, out ignoreNum))
                        {
                            conditions.Add(Resources.Strings.BRl() + column + Resources.Strings.BRm() + val);
                        }
                    }
                    else if (condition == Resources.Strings.BbZ())
                    {
                        if (double.TryParse(value, out ignoreNum))
                        {
                            conditions.Add(Resources.Strings.BRl() + column + Resources.Strings.BRN() + val);
                        }
                    }
                    else if (condition == Resources.Strings.Bbx())
                    {
                        if (double.TryParse(value, out ignoreNum))
                        {
                            conditions.Add(Resources.Strings.BRl() + column + Resources.Strings.BRn() + val);
                        }
                    }
                }
            }
            return conditions.Count > 0 ? string.Join(Resources.Strings.BRO(), conditions) : string.Empty;
        }

        private static string EscapeColumnName(string name)
        {
            return name.Replace(Resources.Strings.S(), Resources.Strings.BRo());
        }
    }
}

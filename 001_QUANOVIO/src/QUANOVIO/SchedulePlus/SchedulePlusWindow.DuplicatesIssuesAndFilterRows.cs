/*
 * Holds the schedule window's handlers for removing saved profiles, merging duplicate grid rows,
 * loading issue records, collecting parameter names from issue elements, reporting errors and
 * preparing the filter rows. Merging and restoring share the duplicateGroups list.
 * BuildDeduplicatedTable fills it with one entry per distinct row, and PropagateGroupValues later
 * reads it to copy edits made on merged rows back to every original row. MergeDuplicates chooses
 * between the two according to the checkbox state, and it commits pending grid edits first. The
 * eight filter rows call LoadFieldValues to get their value choices from the active table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Failures;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using QUANOVIO.SchedulePlus.Models;
using QUANOVIO.IssueRecord.Services;
using QUANOVIO.IssueRecord.Models;

namespace QUANOVIO.SchedulePlus
{
    /// <summary>
    /// 明细表+ 主窗口 - 参数表格编辑工具
    /// </summary>
    public partial class SchedulePlusWindow : Window
    {
        #region DataTable 编辑辅助

        /// <summary>
        /// 从配置列表中移除所选配置
        /// </summary>
        void RemoveSelectedProfiles(object sender, RoutedEventArgs e)
        {
            // Cast requires every selected item to be a ScheduleProfileItem; null entries are then
            // dropped.
            List<ScheduleProfileItem> selectedItems = profileList.SelectedItems.Cast<ScheduleProfileItem>().Where(item => item != null).ToList();

            if (selectedItems.Count == 0)
            {
                SetMessage(Lang.T("请先选择要移除的配置", "Please select the profile(s) to remove first."));
                return;
            }

            // 二次确认
            string message = selectedItems.Count == 1
                ? Lang.T("确定移除配置【" + selectedItems[0].Name + "】吗？", "Remove profile \"" + selectedItems[0].Name + "\"?")
                : (Lang.T("确定移除所选的 " + selectedItems.Count + " 个配置吗？", "Remove the selected " + selectedItems.Count + " profiles?")
                    + "\n" + (Lang.T("配置：", "Profiles:")) + string.Join(", ", selectedItems.Take(8).Select(item => item.Name))
                    + (selectedItems.Count > 8 ? Lang.T("\n... 及其他 " + (selectedItems.Count - 8) + " 个", "\n... and " + (selectedItems.Count - 8) + " more") : string.Empty));

            // The prompt built above names at most eight profiles, so with 11 selected it shows
            // eight names and "... and 3 more"; any result other than Yes cancels with nothing
            // removed.
            if (Msg.Show(message, Lang.T("移除配置", "Remove Profile"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The underlying Profile objects are removed from scheduleConfigs, not the list items;
            // the change is saved before the list is rebuilt from it.
            foreach (var item in selectedItems)
            {
                scheduleConfigs.Remove(item.Profile);
            }
            SaveConfigs();
            RefreshProfileList();

            SearchTextBox.Clear();

            string successMessage = selectedItems.Count == 1
                ? Lang.T("配置【" + selectedItems[0].Name + "】已移除", "Removed profile \"" + selectedItems[0].Name + "\"")
                : Lang.T("已移除 " + selectedItems.Count + " 个配置", "Removed " + selectedItems.Count + " profiles");
            SetMessage(successMessage);
        }

        #endregion

        private void UpdateSearchHint(object sender, TextChangedEventArgs e)
        {
            // The null check lets the handler run harmlessly while HintText is unassigned; the
            // hint shows only when the search box is empty.
            if (HintText != null)
                HintText.Visibility = string.IsNullOrEmpty(SearchTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 结束悬挂编辑，把编辑框里未提交的修改写回底层 DataTable。
        /// </summary>
        private void CommitGridEdits()
        {
            // Both grids are handled, and a null grid is skipped.
            foreach (DataGrid grid in new DataGrid[] { MainGrid, SecondaryGrid })
            {
                if (grid == null) continue;
                try
                {
                    // The cell is committed before the row so the editor's value reaches the row
                    // before the row edit ends; exceptions are swallowed so a failure on one grid
                    // does not stop the other.
                    grid.CommitEdit(DataGridEditingUnit.Cell, true);
                    grid.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// 合并相同项或还原原始表
        /// </summary>
        private void MergeDuplicates(object sender, RoutedEventArgs e)
        {
            if (tabControl == null)
                return;
            // Without this commit, a value still in an open editor would be missing from the
            // merged copy or from the propagation comparison.
            CommitGridEdits();
            // Tab 0 pairs scheduleTable with MainGrid; any other tab pairs mtoTable with
            // SecondaryGrid.
            bool isLeftTab = tabControl.SelectedIndex == 0;
            DataTable sourceTable = isLeftTab ? scheduleTable : mtoTable;
            DataGrid currentDataGrid = isLeftTab ? MainGrid : SecondaryGrid;
            if (sourceTable == null)
                return;

            bool isChecked = SelectAllCheckBox.IsChecked == true;

            // Unchecked builds a separate merged table and binds it; checked copies edits back
            // through PropagateGroupValues and rebinds the original table. Edits in the merged
            // table reach the source rows only through that call.
            if (!isChecked)
            {
                DataTable mergedTable = BuildDeduplicatedTable(sourceTable, isLeftTab);
                ApplyFilter(mergedTable);
                currentDataGrid.ItemsSource = mergedTable.DefaultView;
                // The count is taken from the view after ApplyFilter, not from the merged table's
                // Rows.
                SetMessage(Lang.T($"合并成功！共 {mergedTable.DefaultView.Count} 行", $"Merge succeeded. {mergedTable.DefaultView.Count} rows."));
            }
            else
            {
                // 还原：应用同步缓冲
                int syncedCount = PropagateGroupValues(isLeftTab);
                currentDataGrid.ItemsSource = sourceTable.DefaultView;
                string row = syncedCount > 0
                    ? Lang.T($"已取消合并，共 {sourceTable.Rows.Count} 行（同步了 {syncedCount} 处修改）", $"Merge canceled. {sourceTable.Rows.Count} rows ({syncedCount} edits synced).")
                    : Lang.T($"已取消合并，共 {sourceTable.Rows.Count} 行", $"Merge canceled. {sourceTable.Rows.Count} rows.");
                SetMessage(row);
            }
        }

        /// <summary>
        /// 合并相同的构件项目，保留表头所有字段（来自明细表+）
        /// </summary>
        private DataTable BuildDeduplicatedTable(DataTable source, bool isLeftTab)
        {
            // Every column is part of the key, so rows merge only when all their cell texts match.
            List<string> columnNames = source.Columns.Cast<DataColumn>().Where(column => column.ColumnName != null).Select(column => column.ColumnName).ToList();
            // Clearing here discards the previous grouping, so a later restore reaches only the
            // rows grouped by the latest merge.
            duplicateGroups.Clear();

            DataTable mergedTable = source.Clone();
            // Ordinal comparison keeps "Wall" and "wall" in separate groups.
            Dictionary<string, DuplicateGroup> groups = new Dictionary<string, DuplicateGroup>(StringComparer.Ordinal);

            foreach (DataRow sourceRow in source.Rows)
            {
                string groupKey = string.Join("\u001F", columnNames.Select(col => sourceRow[col]?.ToString() ?? string.Empty));
                DuplicateGroup group;
                if (!groups.TryGetValue(groupKey, out group))
                {
                    // Only the first row of each key is imported. ImportRow appends it, so index
                    // Count-1 is the new merged row.
                    mergedTable.ImportRow(sourceRow);
                    DataRow mergedRow = mergedTable.Rows[mergedTable.Rows.Count - 1];
                    group = new DuplicateGroup
                    {
                        Row = mergedRow,
                        ChildRows = new List<DataRow>(),
                        Lookup = columnNames.ToDictionary((string name) => name, (string key) => sourceRow[key]?.ToString() ?? string.Empty)
                    };
                    groups[groupKey] = group;
                    duplicateGroups.Add(group);
                }
                // Every source row, including the first one, becomes a child, so propagation also
                // overwrites the row that was copied.
                group.ChildRows.Add(sourceRow);
            }
            return mergedTable;
        }

        /// <summary>
        /// 扫描所有合并项的可见单元格，把编辑同步到所有原始行。
        /// 返回总共改了多少行/列格。
        /// </summary>
        private int PropagateGroupValues(bool isLeftTab)
        {
            // With nothing merged there is nothing to copy back, so zero is returned.
            if (duplicateGroups.Count == 0) return 0;
            int changed = 0;
            foreach (var entry in duplicateGroups)
            {
                // Groups whose merged row was removed from its table are skipped.
                if (entry.Row == null || entry.Row.RowState == DataRowState.Detached)
                    continue;
                // The keys are copied because the loop writes Lookup[key], which would break
                // enumeration over the live key collection.
                foreach (string key in entry.Lookup.Keys.ToList())
                {
                    string nowVal;
                    // DBNull is read as "" to match how Lookup was built; a column that can no
                    // longer be read is skipped.
                    try { nowVal = entry.Row[key] == DBNull.Value ? "" : entry.Row[key].ToString(); }
                    catch { continue; }
                    // Cells whose text is unchanged under ordinal comparison are left alone.
                    if (string.Equals(nowVal, entry.Lookup[key], StringComparison.Ordinal))
                        continue;
                    foreach (DataRow src in entry.ChildRows)
                    {
                        // Each successful child write counts once, so a group of 3 rows with 2
                        // edited columns adds 6. Writes that throw, such as a value the column
                        // type rejects, are skipped and not counted.
                        try { src[key] = nowVal; changed++; } catch { }
                    }
                    // Updating the snapshot keeps a second restore from reapplying the same edit,
                    // even if some child writes failed.
                    entry.Lookup[key] = nowVal;
                }
            }
            if (changed > 0)
            {
                // Only the flag of the tab being restored is set.
                if (isLeftTab) IsDirty = true; else hasExistingMtoData = true;
                UpdateUnsavedMarker();
            }
            return changed;
        }

        /// <summary>
        /// 加载问题列表
        /// </summary>
        private void LoadIssueGroups(object sender, RoutedEventArgs e)
        {
            Document document = uiApplication.ActiveUIDocument?.Document;
            // Issue records are looked up per document, so nothing loads without an active
            // document.
            if (document == null)
            {
                Msg.Notify(Lang.T("请先打开一个 Revit 项目", "Please open a Revit project first."), Lang.T("提示", "Note"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // The stored groups are keyed by the document's key, and the result replaces any
                // previously loaded list.
                string documentKey = QUANOVIO.IssueRecord.Services.DataPersistenceService.GetDocumentKey(document);
                List<QUANOVIO.IssueRecord.Models.IssueGroup> items = QUANOVIO.IssueRecord.Services.DataPersistenceService.Instance.GetGroups(documentKey);
                issueGroups = items.Select(group => new IssueGroupItem(group)).ToList();
                RefreshIssueView();

                string tip = Lang.T("已加载 " + issueGroups.Count + " 个问题", "Loaded " + issueGroups.Count + " issues.");
                SetMessage(tip);
            }
            catch (Exception ex)
            {
                ShowError(Lang.T("加载问题失败", "Failed to load issues"), ex);
            }
        }

        /// <summary>
        /// 刷新问题列表UI显示
        /// </summary>
        private void RefreshIssueView()
        {
            // With no groups, the search area is hidden and a label is shown in its place.
            if (issueGroups.Count == 0)
            {
                SearchLabelText.Text = Lang.T("暂无问题记录", "No issue records");
                SearchLabelText.Visibility = Visibility.Visible;
                SearchBorder.Visibility = Visibility.Collapsed;
            }
            else
            {
                SearchLabelText.Visibility = Visibility.Collapsed;
                SearchBorder.Visibility = Visibility.Visible;
                // Setting ItemsSource to null first makes the list re-read the same list instance.
                SecondListBox.ItemsSource = null;
                SecondListBox.ItemsSource = issueGroups;
            }

            if (SecondLabelText != null)
            {
                // The label counts only groups whose IsSelected flag is set.
                SecondLabelText.Text = issueGroups.Count > 0
                    ? Lang.T($"{issueGroups.Count(group => group.IsSelected)} 个问题已选中", $"{issueGroups.Count(group => group.IsSelected)} issues selected.")
                    : Lang.T("共 0 个问题", "Total 0 issues.");
            }
        }

        /// <summary>
        /// 根据问题选择构件并获取参数
        /// </summary>
        private void AnalyzeIssueElements(object sender, RoutedEventArgs e)
        {
            // Only issues whose checkbox is set are analyzed.
            List<IssueGroupItem> selectedIssues = issueGroups.Where(group => group.IsSelected).ToList();
            if (!selectedIssues.Any())
            {
                Msg.Notify(Lang.T("请先勾选问题记录", "Please select issue records first."), Lang.T("提示", "Note"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Document document = uiApplication.ActiveUIDocument?.Document;
            if (document == null) return;

            // Element references from all selected groups are flattened and passed through
            // DistinctIssues.
            List<IssueElemRef> elemIds = DistinctIssues(selectedIssues.SelectMany(group => group.Elements));
            if (!elemIds.Any())
            {
                Msg.Notify(Lang.T("勾选的问题中没有有效的构件", "No elements found in selected issues."), Lang.T("提示", "Note"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SetMessage(Lang.T("正在获取构件参数...", "Fetching element parameters..."));
            // The wait cursor is reset in finally, which also covers the early return inside the
            // try.
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // The set sorts names case-insensitively and keeps "Length" and "length" only
                // once.
                SortedSet<string> paramNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                int elemCount = 0;
                foreach (IssueElemRef issueElemRef in elemIds)
                {
                    try
                    {
                        // Unresolvable references and per-element exceptions are skipped so that
                        // one bad reference does not abort the scan.
                        Element element = ResolveElement(document, issueElemRef, out long _, out bool _, out string _);
                        if (element == null) continue;
                        elemCount++;
                        // IsCurve is stored on the reference itself and is read below to decide
                        // whether curve-length columns are added.
                        issueElemRef.IsCurve = element.Location is LocationCurve;
                        foreach (Parameter param in element.Parameters)
                        {
                            if (param?.Definition?.Name != null && !string.IsNullOrEmpty(param.Definition.Name))
                            {
                                paramNames.Add(param.Definition.Name);
                            }
                        }
                    }
                    catch { }
                }

                // If no element resolved, issueElements keeps its previous value.
                if (elemCount == 0)
                {
                    Msg.Notify(Lang.T("无法获取有效的构件", "No valid elements obtained."), Lang.T("提示", "Note"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // When any element has a curve location, both language variants of the
                // curve-length name are added.
                if (elemIds.Any(elemRef => elemRef.IsCurve))
                {
                    paramNames.Add("曲线长度");
                    paramNames.Add("Curve length");
                }

                // The resolved list is kept for later use, and each entry now carries its IsCurve
                // flag.
                issueElements = elemIds;

                SetControlsEnabled(false);

                // Names already in parameterItems are passed case-insensitively so
                // BuildParameterList can tell existing entries apart.
                HashSet<string> existingParamNames = new HashSet<string>(parameterItems.Select(item => item.Name), StringComparer.OrdinalIgnoreCase);
                BuildParameterList(paramNames, existingParamNames);
                MainTabControl.SelectedIndex = 0;

                SetMessage(Lang.T($"已获取 {elemCount} 个构件，共 {paramNames.Count} 个参数", $"Fetched {elemCount} elements, {paramNames.Count} parameters."));
            }
            catch (Exception ex)
            {
                ShowError(Lang.T("获取参数失败", "Failed to fetch parameters"), ex);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        #region 辅助方法

        /// <summary>
        /// 显示错误消息
        /// </summary>
        private void ShowError(string title, Exception exception)
        {
            // The dialog shows the stack trace, while the status line gets only the message.
            Msg.Notify(exception.Message + Environment.NewLine + exception.StackTrace, title, MessageBoxButton.OK, MessageBoxImage.Error);
            SetMessage(Lang.T("操作失败: " + exception.Message, "Operation failed: " + exception.Message));
        }

        /// <summary>
        /// 显示 Excel 操作错误（针对具体 xlsx 文件给出精确、有指导性的错误信息）
        /// </summary>
        private void ShowFileError(string title, Exception exception, string filePath)
        {
            // An empty or null path yields an empty file name in the message.
            string fileName = string.IsNullOrEmpty(filePath) ? "" : Path.GetFileName(filePath);
            string detailMsg;

            // The message depends on the exception type; only the final fallback includes
            // exception.Message.
            if (exception is IOException)
            {
                detailMsg = Lang.T("文件 \"" + fileName + "\" 正被其他程序（如 Excel）占用，请关闭该文件后重试。", "File \"" + fileName + "\" is being used by another program (e.g., Excel). Please close it and retry.");
            }
            else if (exception is UnauthorizedAccessException)
            {
                detailMsg = Lang.T("没有权限访问文件 \"" + fileName + "\"，请检查文件是否被锁定或位于只读位置。", "No permission to access file \"" + fileName + "\". Check whether it is locked or in a read-only location.");
            }
            else if (exception is FileNotFoundException || exception is DirectoryNotFoundException)
            {
                detailMsg = Lang.T("文件或目录不存在：" + fileName, "File or directory does not exist: " + fileName);
            }
            else
            {
                detailMsg = Lang.T($"处理 Excel 文件 \"{fileName}\" 时发生错误：{exception.Message}", $"Error processing Excel file \"{fileName}\": {exception.Message}");
            }

            Msg.Notify(this, detailMsg, title);
            // Line breaks are flattened so the detail fits on the one-line status message.
            SetMessage("操作失败：" + detailMsg.Replace(Environment.NewLine, " ").Trim());
        }

        /// <summary>
        /// 初始化筛选行
        /// </summary>
        private void InitializeFilterRows()
        {
            // The filter has a fixed eight rows; the first row gets one label and the rest share
            // another.
            filterRows = new List<FilterRowModel>();
            for (int index = 0; index < 8; index++)
            {
                FilterRowModel filterRow = new FilterRowModel
                {
                    RowIndex = index,
                    Label = index == 0 ? "筛选" : "且",
                    AvailableFields = new List<string> { "（无）" },
                    AvailableConditions = FilterOperators.GetOperatorLabels(),
                    SelectedCondition = FilterOperators.GetDefaultOperatorLabel(),
                    Value = string.Empty
                };
                // Each row calls back into LoadFieldValues for its value choices; the （无）
                // placeholder means no column is chosen.
                filterRow.ValueSourceNeeded = LoadFieldValues;
                filterRow.SelectedField = "（无）";
                filterRows.Add(filterRow);
            }
            FilterItems.ItemsSource = filterRows;
        }

        /// <summary>
        /// 初始化规则行的"值"可选列表（列的所有不重复值，去空白）
        /// </summary>
        private void LoadFieldValues(FilterRowModel filterRow)
        {
            try
            {
                if (filterRow == null) return;
                DataTable tbl = ActiveTable;
                string field = filterRow.SelectedField;

                // A missing table, a blank or placeholder field, or an unknown column gives an
                // empty choice list.
                if (tbl == null || string.IsNullOrWhiteSpace(field) || field == "（无）" || !tbl.Columns.Contains(field))
                {
                    filterRow.AvailableValues = new List<string>();
                    return;
                }

                // 收集列的所有不重复、非空白值（大小写不敏感、上限 500 条）
                HashSet<string> distinctValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object rowObject in tbl.Rows)
                {
                    // DBNull becomes "" and is skipped as blank, and the literal （空白） entry is
                    // also excluded.
                    string cellText = ((DataRow)rowObject)[field]?.ToString();
                    if (!string.IsNullOrWhiteSpace(cellText) && cellText != "（空白）")
                    {
                        // Collection stops once 500 distinct values are gathered; under the
                        // case-insensitive set, the first casing seen is kept.
                        if (distinctValues.Add(cellText) && distinctValues.Count >= 500)
                            break;
                    }
                }

                List<string> itemList = distinctValues.ToList();
                // Values are sorted with the NaturalComparer from App.Failures.
                itemList.Sort(global::App.Failures.NaturalComparer.Default);
                // A current value that is absent from the collected set is put first so it stays
                // selectable.
                if (!string.IsNullOrEmpty(filterRow.Value) && !distinctValues.Contains(filterRow.Value))
                    itemList.Insert(0, filterRow.Value);

                filterRow.AvailableValues = itemList;
            }
            catch
            {
                // Any failure leaves the row with an empty choice list.
                filterRow.AvailableValues = new List<string>();
            }
        }

        /// <summary>
        /// 把给定的值依次填入已选字段但尚未填写值的筛选行
        /// </summary>
        private void ApplyFilterValues(List<string> values)
        {
            if (filterRows == null || values == null) return;

            bool applied = false;
            // Row i takes values[i], so with 8 rows and 3 values only rows 0 to 2 are examined.
            for (int i = 0; i < filterRows.Count && i < values.Count; i++)
            {
                FilterRowModel fm = filterRows[i];
                // A row is filled only if it has a field, has no value yet, and the incoming value
                // is non-empty.
                if (fm.SelectedField != "（无）" && string.IsNullOrEmpty(fm.Value) && !string.IsNullOrEmpty(values[i]))
                {
                    fm.Value = values[i];
                    applied = true;
                }
            }
            
            if (applied)
            {
                // The count is refreshed only if at least one row received a value.
                UpdateFilterCount();
            }
        }

        #endregion
    }
}

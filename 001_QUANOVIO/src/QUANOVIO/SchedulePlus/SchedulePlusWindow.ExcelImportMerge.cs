/*
 * Merges imported row tables with schedule data by matching rows on a count value plus an optional
 * level, and supports the import and export steps around that merge. NormalizeRowKeys derives
 * numeric ItemCode and ItemLevel values and an active flag from the Count and Level text.
 * BuildRowKey turns count and level pairs into the string keys that SyncTableRows and
 * ApplyKeyedUpdates look up in dictionaries built from the other table. SyncTableRows fills the
 * shared excelUnsupportedTypes list with up to five unmatched-row descriptions, which
 * ShowRowErrorsMessage reads afterwards, so the sync has to run first. RemoveStaleRows and
 * PrepareParameterState trim rows and parameter lists to the open Revit document and the table's
 * columns, the message helpers stay silent while isQuietImport is set, and OnExportClick writes
 * chosen schedule configurations to a JSON file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Button = System.Windows.Controls.Button;
using DataGrid = System.Windows.Controls.DataGrid;
using ListBox = System.Windows.Controls.ListBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using MessageBox = System.Windows.MessageBox;
using TabControl = System.Windows.Controls.TabControl;
using Strings = Resources.Strings;
using QUANOVIO.Shared;
using App.Failures;
using Microsoft.Win32;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        // Copies the given columns into the source rows from the target rows that share the same count/level key.
        // Returns the number of source rows without a match, -1 or -2 when a table or key column is missing.
        private static int SyncTableRows(DataTable sourceTable, DataTable targetTable, string[] transferColumns, bool matchLevel, out int stagedKeyMatchedCount)
        {
            // The out count and the shared excelUnsupportedTypes list are reset before the early
            // returns, so a failed call never leaves details from an earlier run for
            // ShowRowErrorsMessage.
            stagedKeyMatchedCount = 0;
            excelUnsupportedTypes.Clear();

            // The source is keyed on its Count and Level text, while the target is keyed on
            // ItemCode and ItemLevel, the columns NormalizeRowKeys adds.
            if (sourceTable == null) return -1;
            if (!sourceTable.Columns.Contains(HeaderLabels.Count)) return -1;

            if (targetTable == null || !targetTable.Columns.Contains(HeaderLabels.ItemCode)) return -2;

            bool sourceHasLevel = sourceTable.Columns.Contains(HeaderLabels.Level);
            bool targetHasLevel = targetTable.Columns.Contains(HeaderLabels.ItemLevel);

            // The first lookup uses code plus level and serves only when both tables have a level
            // column. The second uses code with the level slot set to the placeholder, and it
            // needs the ambiguous set because several target rows can share one code.
            var targetCodeToRow = new Dictionary<string, DataRow>();
            var targetCodeOnlyToRow = new Dictionary<string, DataRow>();
            var targetCodeOnlyAmbiguous = new HashSet<string>();

            foreach (DataRow row in targetTable.Rows)
            {
                string code = row[HeaderLabels.ItemCode]?.ToString();
                string level = targetHasLevel ? row[HeaderLabels.ItemLevel]?.ToString() : null;
                string key = BuildRowKey(code, level, row, matchLevel);
                // When keys are duplicated, the first target row wins and later rows with the same
                // key can never be reached.
                if (key != null && !targetCodeToRow.ContainsKey(key))
                    targetCodeToRow[key] = row;

                // fallback: count-only (when we needed level-aware matching)
                string countOnlyKey = BuildRowKey(code, null, row, matchLevel);
                // Example: target rows with code 12 at levels 1 and 2 build the same count-only
                // key, so the second one marks it ambiguous. Source rows with count 12 are then
                // skipped in the count-only path rather than matched to the first row.
                if (countOnlyKey != null)
                {
                    // Do we have any non-level match for this code? If yes, this count-only key is ambiguous.
                    if (targetCodeOnlyToRow.ContainsKey(countOnlyKey))
                        targetCodeOnlyAmbiguous.Add(countOnlyKey);
                    else
                        targetCodeOnlyToRow[countOnlyKey] = row;
                }
            }

            // Transfer columns that are missing from the source are created with the target's data
            // type so the copy below has somewhere to write. Columns that the target lacks are
            // ignored.
            foreach (string col in transferColumns)
            {
                if (targetTable.Columns.Contains(col) && !sourceTable.Columns.Contains(col))
                    sourceTable.Columns.Add(col, targetTable.Columns[col].DataType);
            }

            int matchedCount = 0;
            foreach (DataRow sourceRow in sourceTable.Rows)
            {
                // BuildRowKey trims the Count text but does not parse it. When ItemCode holds a
                // long as NormalizeRowKeys writes it, "12" matches 12 but "012" does not.
                string code = sourceRow[HeaderLabels.Count]?.ToString();
                string level = sourceHasLevel ? sourceRow[HeaderLabels.Level]?.ToString() : null;

                DataRow targetRow = null;

                // Primary match
                if (sourceHasLevel && targetHasLevel)
                {
                    string composite = BuildRowKey(code, level, sourceRow, matchLevel);
                    if (composite != null)
                        targetCodeToRow.TryGetValue(composite, out targetRow);
                }
                else
                {
                    // Best-effort count-only match (only safe when there's exactly one match)
                    string countOnly = BuildRowKey(code, null, sourceRow, matchLevel);
                    if (countOnly != null && targetCodeOnlyAmbiguous.Contains(countOnly))
                    {
                        // An ambiguous row is only counted in the out value. Nothing is copied
                        // into it, and it is neither counted nor listed as unmatched.
                        stagedKeyMatchedCount++; // ambiguous key, skipped
                        continue;
                    }
                    if (countOnly != null)
                        targetCodeOnlyToRow.TryGetValue(countOnly, out targetRow);
                }

                // targetRow stays null when the count is blank (null key) or the key is absent
                // from the dictionary.
                if (targetRow == null)
                {
                    matchedCount++;
                    // Only the first five unmatched rows get a description, while the return value
                    // still counts all of them. The reported number is the row index plus two, so
                    // index 0 is shown as row 2.
                    if (excelUnsupportedTypes.Count < 5)
                    {
                        excelUnsupportedTypes.Add(Lang.T($"第{sourceTable.Rows.IndexOf(sourceRow) + 2}行未匹配：", $"第{sourceTable.Rows.IndexOf(sourceRow) + 2}行未匹配：") +
                            (string.IsNullOrWhiteSpace(code) ? Lang.T("統計なし", "工程号为空") : $"統計=「{code.Trim()}」"));
                    }
                    continue;
                }

                // Transfer values
                foreach (string col in transferColumns)
                {
                    // Stored objects, DBNull included, overwrite whatever the source row held in
                    // that column.
                    if (targetTable.Columns.Contains(col) && sourceTable.Columns.Contains(col))
                        sourceRow[col] = targetRow[col];
                }
            }

            // Zero means every source row was either matched or skipped as ambiguous.
            return matchedCount;
        }

        /// <summary>
        /// Writes the original table's values into the matching rows of updatedTable, keying
        /// original rows on Count and Level and updated rows on ItemCode and ItemLevel through
        /// BuildRowKey. Returns true when at least one original row found a match, with the outs
        /// counting matched and unmatched original rows. Returns false with both counts zero when a
        /// table is null, updatedTable is empty, a key column is missing or no column is shared.
        /// </summary>
        private static bool ApplyKeyedUpdates(DataTable originalTable, DataTable updatedTable, bool matchLevel, out int stagedKeyMatchedCount, out int stagedKeyMissCount)
        {
            stagedKeyMatchedCount = 0;
            stagedKeyMissCount = 0;

            if (originalTable == null || updatedTable == null || updatedTable.Rows.Count == 0)
                return false;
            if (!originalTable.Columns.Contains(HeaderLabels.Count)) return false;
            if (!updatedTable.Columns.Contains(HeaderLabels.ItemCode)) return false;

            bool originalHasLevel = originalTable.Columns.Contains(HeaderLabels.Level);
            bool updatedHasLevel = updatedTable.Columns.Contains(HeaderLabels.ItemLevel);

            Dictionary<string, DataRow> v_keyDictionary = new Dictionary<string, DataRow>();

            // As in SyncTableRows, the first updated row for each key is the one that gets
            // matched.
            foreach (DataRow v_row in updatedTable.Rows)
            {
                string v_compositeKey = BuildRowKey(v_row[HeaderLabels.ItemCode]?.ToString(), updatedHasLevel ? v_row[HeaderLabels.ItemLevel]?.ToString() : null, v_row, matchLevel);
                if (v_compositeKey != null && !v_keyDictionary.ContainsKey(v_compositeKey))
                {
                    v_keyDictionary[v_compositeKey] = v_row;
                }
            }

            // For matching, prefer parameters present in BOTH tables.
            List<string> v_targetParameters = originalTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName)
                .Where(p => originalTable.Columns.Contains(p) && updatedTable.Columns.Contains(p))
                .ToList();

            // The shared columns include Count or other key columns themselves whenever both
            // tables have them.
            if (v_targetParameters.Count == 0)
                return false;

            foreach (DataRow v_originalRow in originalTable.Rows)
            {
                // A blank Count gives a null key, which is counted as a miss.
                string v_compositeKey = BuildRowKey(v_originalRow[HeaderLabels.Count]?.ToString(), originalHasLevel ? v_originalRow[HeaderLabels.Level]?.ToString() : null, v_originalRow, matchLevel);
                DataRow v_matchedRow = null;
                if (v_compositeKey != null)
                    v_keyDictionary.TryGetValue(v_compositeKey, out v_matchedRow);

                if (v_matchedRow == null)
                {
                    stagedKeyMissCount++;
                    continue;
                }

                foreach (string v_param in v_targetParameters)
                {
                    // An updated cell equal to HeaderLabels.SH is left as is, and every other
                    // shared column is overwritten from the original row. object.Equals compares
                    // the stored object, so a cell holding a non-string value never counts as SH.
                    if (!object.Equals(v_matchedRow[v_param], HeaderLabels.SH))
                        v_matchedRow[v_param] = v_originalRow[v_param];
                }

                // If two original rows share a key, both write into the same updated row, and the
                // values of the later one remain.
                stagedKeyMatchedCount++;
            }

            return stagedKeyMatchedCount > 0;
        }

        /// <summary>
        /// Blank counts give null, so such rows never match. A blank level, HeaderDash and
        /// EditingDash all map to EditingDash, so rows without a level compare equal. Example: ("
        /// 12 ", " ", row, false) gives "12" + TabSeparator + EditingDash. With matchLevel set, the
        /// key also gets KeyDelimiter and the row's LevelConcatKey value, which is empty when the
        /// column or value is missing.
        /// </summary>
        private static string BuildRowKey(string countValue, string levelValue, DataRow rowForExtra, bool matchLevel)
        {
            string c = countValue?.Trim();
            if (string.IsNullOrEmpty(c)) return null;

            string l = levelValue?.Trim();
            if (string.IsNullOrEmpty(l) || l == HeaderLabels.HeaderDash || l == HeaderLabels.EditingDash) l = HeaderLabels.EditingDash;

            string baseKey = c + HeaderLabels.TabSeparator + l;
            if (!matchLevel) return baseKey;

            string extra;
            // rowForExtra is only dereferenced here, so it may be null only when matchLevel is
            // false.
            if (!rowForExtra.Table.Columns.Contains(HeaderLabels.LevelConcatKey)) extra = string.Empty;
            else extra = rowForExtra[HeaderLabels.LevelConcatKey]?.ToString() ?? string.Empty;
            return baseKey + HeaderLabels.KeyDelimiter + extra;
        }

        /// <summary>
        /// After the Level column is removed, SyncTableRows and ApplyKeyedUpdates treat the table
        /// as level-less, and NormalizeRowKeys sets ItemLevel to 0.
        /// </summary>
        private static void RemoveLinkColumn(DataTable originalTable)
        {
            if (originalTable == null) return;
            if (originalTable.Columns.Contains(HeaderLabels.Level))
                originalTable.Columns.Remove(HeaderLabels.Level);
        }

        /// <summary>
        /// Inserts HeaderLabels.SheetMarker before the extension: "dir/plan.xlsx" becomes
        /// "dir/plan" + marker + ".xlsx". Null or empty input and any exception from the Path calls
        /// return the title unchanged.
        /// </summary>
        private static string BuildBackupPath(string title)
        {
            try
            {
                if (string.IsNullOrEmpty(title)) return title;
                // A null directory, which Path gives for a root path, is replaced by EditingDash
                // before combining.
                string dir = Path.GetDirectoryName(title) ?? HeaderLabels.EditingDash;
                string name = Path.GetFileNameWithoutExtension(title);
                string ext = Path.GetExtension(title);
                // A name that already contains the marker is returned as is, so repeated calls
                // don't stack markers.
                if (name.IndexOf(HeaderLabels.SheetMarker, StringComparison.Ordinal) >= 0)
                    return title;
                return Path.Combine(dir, name + HeaderLabels.SheetMarker + ext);
            }
            catch
            {
                return title;
            }
        }

        // Keeps the result within 31 characters, marker included.
        private static string TruncateForFieldName(string rawTitle)
        {
            string marker = HeaderLabels.SheetMarker;
            string title = rawTitle ?? HeaderLabels.EditingDash;
            // A title that already contains the marker is returned at its full length, without
            // cutting.
            if (title.IndexOf(marker, StringComparison.Ordinal) >= 0)
                return title;

            // This reserves one character besides the marker, for the separator. With a
            // five-character marker, maxBase is 31 - 5 - 1 = 25, so a 40-character title is cut to
            // 25 before the separator and marker are appended.
            int maxBase = 31 - marker.Length - 1;
            // A marker of 30 or more characters leaves no room for a title, so only the marker is
            // returned, cut to 31.
            if (maxBase < 1)
                return marker.Substring(0, Math.Min(marker.Length, 31));

            if (title.Length > maxBase)
                title = title.Substring(0, maxBase);

            return title + HeaderLabels.TabSeparator + marker;
        }

        private static bool HasCheckedRows(DataTable table)
        {
            // Cells holding DBNull or non-bool values read as false through the as bool? cast.
            if (table == null || !table.Columns.Contains(HeaderLabels.ActiveKey)) return false;
            foreach (DataRow row in table.Rows)
            {
                if (((row[HeaderLabels.ActiveKey]) as bool?) == true) return true;
            }
            return false;
        }

        /// <summary>
        /// Prepares a table for key matching: missing ItemCode, ItemLevel (long) and ActiveKey
        /// (bool) columns are added, and each row's numeric code, level and active flag are filled
        /// from its Count and Level text. Returns how many rows were filled, or 0 for a null table
        /// or one without Count.
        /// </summary>
        private static int NormalizeRowKeys(DataTable table)
        {
            if (table == null || !table.Columns.Contains(HeaderLabels.Count)) return 0;
            if (!table.Columns.Contains(HeaderLabels.ItemCode)) table.Columns.Add(HeaderLabels.ItemCode, typeof(long));
            if (!table.Columns.Contains(HeaderLabels.ItemLevel)) table.Columns.Add(HeaderLabels.ItemLevel, typeof(long));
            if (!table.Columns.Contains(HeaderLabels.ActiveKey)) table.Columns.Add(HeaderLabels.ActiveKey, typeof(bool));
            bool hasLevel = table.Columns.Contains(HeaderLabels.Level);
            int populated = 0;
            foreach (DataRow row in table.Rows)
            {
                // Every digit in the text is joined: "*A-12" gives code 12 and active, while
                // "12-3" gives 123.
                string raw = (row[HeaderLabels.Count]?.ToString() ?? HeaderLabels.EditingDash).Trim();
                bool isActive = raw.StartsWith("*", StringComparison.OrdinalIgnoreCase);
                // Rows with no digits, a code of 0, or digits too long for a long keep their
                // previous key cells and are not counted.
                if (long.TryParse(new string(raw.Where(char.IsDigit).ToArray()), out long code) && code > 0)
                {
                    row[HeaderLabels.ItemCode] = code;
                    long lvl = 0;
                    // A failed level parse leaves lvl at 0, because TryParse writes 0 on failure.
                    if (hasLevel) long.TryParse(new string((row[HeaderLabels.Level]?.ToString() ?? HeaderLabels.EditingDash).Where(char.IsDigit).ToArray()), out lvl);
                    row[HeaderLabels.ItemLevel] = lvl;
                    // A row is active when its Count starts with "*" or its level is above zero.
                    row[HeaderLabels.ActiveKey] = isActive || lvl > 0;
                    populated++;
                }
            }
            return populated;
        }

        // Names under which the open document can appear: its title, its file name and its central model's file name.
        private HashSet<string> GetDocumentNames()
        {
            // Names are compared case-insensitively after StripRevitExtension, so the title and
            // file name forms collapse to one entry when they agree.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> add = name =>
            {
                if (!string.IsNullOrEmpty(name)) names.Add(StripRevitExtension(name));
            };
            // Any exception keeps the names gathered so far. An empty set makes RemoveStaleRows
            // leave the table untouched.
            try
            {
                Document doc = uiApplication?.ActiveUIDocument?.Document;
                if (doc == null) return names;
                add(GetDocumentTitle());
                add(doc.Title);
                // The central model name is added only for workshared documents, and a failure
                // there still keeps the title names.
                if (doc.IsWorkshared)
                {
                    try
                    {
                        string centralPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath());
                        if (!string.IsNullOrEmpty(centralPath))
                            add(Path.GetFileName(centralPath));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return names;
        }

        // Clears the link marker on rows of the open document and drops rows that belong to other documents.
        // Returns the rows of the open document; removed = rows dropped.
        private int RemoveStaleRows(DataTable table, out int removed)
        {
            removed = 0;
            // Without DocumentName and Level columns, or without any document name, the table is
            // returned unchanged with 0.
            if (table == null || !table.Columns.Contains(HeaderLabels.DocumentName) || !table.Columns.Contains(HeaderLabels.Level)) return 0;
            HashSet<string> documentNames = GetDocumentNames();
            if (documentNames.Count == 0) return 0;

            // Only rows with ActiveKey true, as NormalizeRowKeys sets it, are treated as links to
            // this document.
            Func<DataRow, bool> isActiveRow = r => ((r[HeaderLabels.ActiveKey]) as bool?) == true;
            int matched = 0;
            foreach (DataRow row in table.Rows)
            {
                if (isActiveRow(row) && documentNames.Contains(StripRevitExtension(row[HeaderLabels.DocumentName]?.ToString())))
                {
                    // EditingDash is the value BuildRowKey treats as having no level.
                    row[HeaderLabels.Level] = HeaderLabels.EditingDash;
                    matched++;
                }
            }

            // If no active row belongs to the open document, nothing is removed, so a table from
            // another model stays whole.
            if (matched == 0) return 0;

            // The rows are iterated over a snapshot list because removing from Rows while
            // enumerating it would throw. Every row from another document is dropped, active or
            // not, while inactive rows of this document stay.
            foreach (DataRow row in table.Rows.Cast<DataRow>().ToList())
            {
                if (!documentNames.Contains(StripRevitExtension(row[HeaderLabels.DocumentName]?.ToString())))
                {
                    table.Rows.Remove(row);
                    removed++;
                }
            }
            return matched;
        }

        /// <summary>
        /// Rebuilds parameterItems from the table's columns, leaving out document, level and helper
        /// columns, then trims selectedParameters to those names and refreshes the lists.
        /// </summary>
        private void PrepareParameterState(DataTable table)
        {
            if (table == null) return;

            var excludedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                HeaderLabels.DocumentName, HeaderLabels.Level, HeaderLabels.HelperColumn1, HeaderLabels.HelperColumn2
            };
            List<string> columnNames = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)
                .Where(name => !excludedNames.Contains(name))
                .ToList();
            if (columnNames.Count == 0) return;

            // Count is always in the list: it is put first when the table lacks it and otherwise
            // keeps its column position.
            if (!columnNames.Contains(HeaderLabels.Count))
                columnNames.Insert(0, HeaderLabels.Count);

            // Existing items are reused by name, case-insensitively and first one winning, so
            // their settings carry over. New column names get a fresh ParameterItem.
            var parameterMap = new Dictionary<string, ParameterItem>(StringComparer.OrdinalIgnoreCase);
            foreach (ParameterItem item in parameterItems ?? new List<ParameterItem>())
            {
                if (item != null && !string.IsNullOrEmpty(item.Name) && !parameterMap.ContainsKey(item.Name))
                    parameterMap[item.Name] = item;
            }

            parameterItems = columnNames
                .Select(name => parameterMap.TryGetValue(name, out ParameterItem existing) ? existing : new ParameterItem { Name = name })
                .ToList();

            var keptNames = new HashSet<string>(columnNames, StringComparer.OrdinalIgnoreCase);
            // Selected parameters whose column no longer exists, and null entries, are dropped.
            if (selectedParameters != null)
                selectedParameters = selectedParameters.Where(p => p != null && keptNames.Contains(p.Name)).ToList();

            // Refresh failures are swallowed, and the data state above is already updated when
            // they occur.
            try
            {
                RefreshSelectedParameters();
                RefreshAvailableParameters();
                UpdateSelectedCount();
            }
            catch
            {
            }
        }

        private void ShowWarningCountMessage(int count)
        {
            // Messages are suppressed while isQuietImport is set.
            if (isQuietImport) return;
            // The count is formatted with Strings.CountFormat, and Lang.T picks the Japanese or
            // Chinese text.
            string jp = Strings.WarningCountJpPrefix() + count.ToString(Strings.CountFormat()) + Strings.WarningCountJpSuffix();
            string cn = Strings.WarningCountCnPrefix() + count.ToString(Strings.CountFormat()) + Strings.WarningCountCnSuffix();
            Msg.Notify(Lang.T(jp, cn), Lang.T(Strings.WarningCountTitleJp(), Strings.WarningCountTitleCn()), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void ShowNoDataMessage()
        {
            // Same quiet-import rule as the warning message above.
            if (isQuietImport) return;
            Msg.Notify(Lang.T(Strings.NoDataMessageJp(), Strings.NoDataMessageCn()), Lang.T(Strings.NoDataTitleJp(), Strings.NoDataTitleCn()), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ShowSkippedRowsMessage(int count)
        {
            if (isQuietImport) return;
            string jp = count.ToString(Strings.CountFormat()) + Strings.SkippedRowsJpSuffix();
            string cn = count.ToString(Strings.CountFormat()) + Strings.SkippedRowsCnSuffix();
            Msg.Notify(Lang.T(jp, cn), Lang.T(Strings.SkippedRowsTitleJp(), Strings.SkippedRowsTitleCn()), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void ShowRowErrorsMessage(int count)
        {
            if (isQuietImport) return;
            // Only the Japanese text lists the details collected by SyncTableRows, adding
            // MoreRowsSuffix when count exceeds the number listed. The Chinese text carries just
            // the count.
            string jp = count.ToString(Strings.CountFormat()) + Strings.RowErrorsJpSuffix()
                + (excelUnsupportedTypes.Count > 0
                    ? Strings.RowErrorsListHeader() + string.Join(Strings.LineSeparator(), excelUnsupportedTypes) + (count > excelUnsupportedTypes.Count ? Strings.MoreRowsSuffix() : HeaderLabels.EditingDash)
                    : HeaderLabels.EditingDash);
            string cn = count.ToString(Strings.CountFormat()) + Strings.RowErrorsCnSuffix();
            Msg.Notify(Lang.T(jp, cn), Lang.T(Strings.RowErrorsTitleJp(), Strings.RowErrorsTitleCn()), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Copies the given columns from sourceTable into targetTable by row position, not by key,
        /// adding missing target columns with the source type. Columns absent from the source are
        /// skipped.
        /// </summary>
        private static void CopyColumnValues(DataTable targetTable, DataTable sourceTable, string[] columns)
        {
            if (sourceTable == null) return;
            foreach (string column in columns)
            {
                if (!sourceTable.Columns.Contains(column)) continue;
                if (!targetTable.Columns.Contains(column))
                    targetTable.Columns.Add(column, sourceTable.Columns[column].DataType);
                // Rows are paired by index up to the shorter table, so extra target rows keep
                // their values.
                int rowCount = Math.Min(targetTable.Rows.Count, sourceTable.Rows.Count);
                for (int i = 0; i < rowCount; i++)
                    targetTable.Rows[i][column] = sourceTable.Rows[i][column];
            }
        }

        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            // Grid edits are committed first so pending cell edits reach scheduleConfigs before
            // anything is read.
            CommitGridEdits();

            if (scheduleConfigs == null || scheduleConfigs.Count == 0)
            {
                Msg.Notify(Lang.T("報告書がありません。早く報告書を出力してください。", "没有报告书，请先输出报告书。"), Lang.T("情報", "提示"));
                return;
            }

            // A null or empty selection is treated as a cancel.
            var configs = PickScheduleConfigs();
            if (configs == null || configs.Count == 0) return;

            // The dialog's own overwrite prompt is off because Msg.ConfirmOverwrite asks after the
            // path is chosen. The default name carries a timestamp down to seconds.
            var saveDialog = new SaveFileDialog
            {
                Title = Lang.T("報告書配置をjsonファイルにエクスポート", "Json报告书配置导出"),
                Filter = Lang.T(Msg.JsonFilterJp, Msg.JsonFilterCn),
                FileName = $"报告书配置_{DateTime.Now:yyyyMMddHHmmss}",
                OverwritePrompt = false
            };

            if (saveDialog.ShowDialog() != true) return;
            if (!Msg.ConfirmOverwrite(this, saveDialog.FileName)) return;

            try
            {
                // The serialized configs are written as UTF-8, and both the status line and the
                // dialog report the count and path.
                File.WriteAllText(saveDialog.FileName, ScheduleConfigSerializer.Serialize(configs), System.Text.Encoding.UTF8);
                SetMessage(Lang.T($"報告書配置 {configs.Count} 条をエクスポートしました。→ {Path.GetFileName(saveDialog.FileName)}", $"已导出 {configs.Count} 条报告书配置。→ {Path.GetFileName(saveDialog.FileName)}"));
                Msg.Notify(this, Lang.T($"報告書配置 {configs.Count} 条をエクスポートしました。\n\n{saveDialog.FileName}", $"已导出 {configs.Count} 条报告书配置。\n\n{saveDialog.FileName}"), "エクスポート成功");
            }
            catch (Exception ex) { ShowError(Lang.T("報告書配置のエクスポートに失敗しました。", "报告书配置导出失败。"), ex); }
        }
    }
}

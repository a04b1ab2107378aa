/*
 * Imports Excel sheets into the window's schedule or MTO table and into saved schedule
 * configurations. ImportExcelSheets sets currentSheet before each quiet ImportExcel call, then
 * builds one config per sheet, resolving name clashes by skipping, renaming or overwriting.
 * ImportExcel probes the file, reads it into a DataTable, rejects a layout that does not match the
 * active tab, syncs and merges rows into the existing table, then rebinds the grid and reports
 * counts. In quiet mode errors are thrown instead of shown, which is how the batch loop collects
 * per-sheet failures. ValuesEqual compares cell text with numeric tolerance.
 */
#nullable disable warnings
using QUANOVIO.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Strings = global::Resources.Strings;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {

        /// <summary>
        /// Imports each named sheet of one file as a separate schedule config, then saves all
        /// configs once and reports imported, skipped and failed counts in the status message.
        /// </summary>
        private void ImportExcelSheets(string filePath, List<string> sheetNames)
        {
            // Distinct with a case-insensitive comparer lists each clashing name only once in the
            // prompt, even if sheet names differ only by case.
            var clashingSheets = sheetNames.Where(ScheduleNameExists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Overwrite is only a default; the choice matters only for sheets that already exist,
            // so it is unused when nothing clashes.
            var clash = CreateNativeScheduleHandler.NameClash.Overwrite;
            if (clashingSheets.Count > 0)
            {
                var picked = PromptNameClash(clashingSheets, true);
                // A null choice means the prompt was cancelled, so nothing is imported or saved.
                if (picked == null) return;
                clash = picked.Value;
            }

            int importedCount = 0;
            int skippedCount = 0;

            var failures = new List<string>();

            // ImportExcel sets IsDirty and hasExistingMtoData and resets isQuietImport on every
            // call; these values are captured here and restored in the finally block, so the batch
            // leaves the window's flags as they were.
            var wasBusy = isQuietImport;
            isQuietImport = true;
            bool wasDirty = IsDirty, hadMtoData = hasExistingMtoData;
            try
            {
                foreach (string sheet in sheetNames)
                {
                    // The check runs against the live list, so a config added earlier in this loop
                    // counts as existing for a later sheet with the same trimmed name.
                    bool exists = scheduleConfigs.Any(cfg => string.Equals((cfg.Name ?? string.Empty).Trim(), sheet.Trim(), StringComparison.OrdinalIgnoreCase));

                    if (exists && clash == CreateNativeScheduleHandler.NameClash.Skip)
                    { skippedCount++; continue; }

                    // ImportExcel reads this sheet from an xlsx file and clears currentSheet after
                    // reading.
                    currentSheet = sheet;
                    // With quiet set to true, any load or layout error is thrown; its message is
                    // recorded with the sheet name, and the loop moves on without creating a
                    // config.
                    try { ImportExcel(filePath, true); }
                    catch (Exception ex) { failures.Add(sheet + Strings.Cu() + ex.Message); continue; }

                    // A new name is generated only for an existing name under Rename; Overwrite
                    // keeps the sheet name and replaces the old config below.
                    string targetName = exists && clash == CreateNativeScheduleHandler.NameClash.Rename ? MakeUniqueName(sheet) : sheet;
                    ScheduleConfig config = BuildConfig(targetName);

                    // Empty or missing category and parameter selections fall back to the full
                    // lists returned by the getters.
                    if (config.SelectedCategories == null || config.SelectedCategories.Count == 0)
                        config.SelectedCategories = GetCategoryNames(false);
                    if (config.SelectedParameters == null || config.SelectedParameters.Count == 0)
                        config.SelectedParameters = GetParameterNames(false);
                    // The config is marked as sourced from this file and sheet rather than from
                    // other schedules.
                    config.SourceSchedules = new List<string>();
                    config.SourceIsMaterialTakeoff = false;
                    config.SourceExcelPath = filePath;
                    config.SourceExcelSheet = sheet;

                    // Removing same-named configs before adding keeps one config per name, which
                    // is how Overwrite takes effect.
                    scheduleConfigs.RemoveAll(cfg => string.Equals((cfg.Name ?? string.Empty).Trim(), targetName, StringComparison.OrdinalIgnoreCase));
                    scheduleConfigs.Add(config);
                    importedCount++;
                }
            }
            finally
            {
                // Runs even if BuildConfig or the list updates throw, so the quiet flag, the
                // pending sheet and the dirty state are restored.
                isQuietImport = wasBusy; currentSheet = null;
                IsDirty = wasDirty; hasExistingMtoData = hadMtoData;
                UpdateUnsavedMarker();
            }

            // Saving happens only after the loop completes; an exception escaping the loop skips
            // both the save and the report.
            SaveConfigs();
            RefreshProfileList();

            string message = Lang.T(Strings.BlQ() + importedCount + Strings.Blq(), Strings.BlR() + importedCount + Strings.Blr());
            if (skippedCount > 0) message += Lang.T(Strings.BlS() + skippedCount + Strings.Bls(), Strings.HG() + skippedCount + Strings.BlT());
            // Only the first failure's text is shown, along with the total number of failures.
            if (failures.Count > 0) message += Lang.T(Strings.BhW() + failures.Count + Strings.cS() + failures[0], Strings.agY() + failures.Count + Strings.BhX() + failures[0]);
            SetMessage(message);
        }

        /// <summary>
        /// Shows a modal multi-select list of sheet names and returns the chosen names, or null
        /// when the dialog is cancelled or closed.
        /// </summary>
        private List<string> FindScheduleDefinition(List<string> sheetNames, string fileName)
        {
            var host = CreateThemedWindow(Lang.T(Strings.Blt(), Strings.BlU()), 420, Strings.aao());
            host.Panel.Children.Add(new TextBlock
            {
                Text = Lang.T(Strings.Bv() + fileName + Strings.Blu() + sheetNames.Count + Strings.BlV() + Strings.Blv(), Strings.Bv() + fileName + Strings.BlW() + sheetNames.Count + Strings.Blw() + Strings.BlX()),
                Foreground = host.NormalBrush,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // The first sheet is preselected, so OK works at once; Extended mode allows Shift and
            // Ctrl selection.
            var sheetList = new ListBox
            {
                Height = 240,
                ItemsSource = sheetNames,
                SelectedIndex = 0,
                SelectionMode = SelectionMode.Extended,
                Background = host.ErrorBrush,
                Foreground = host.HighlightBrush,
                BorderBrush = host.WarningBrush,
                BorderThickness = new Thickness(1),
                FontSize = 12.5
            };
            host.Panel.Children.Add(sheetList);

            List<string> selectedNames = null;
            var buttonRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            Button okButton = CreateDialogButton(host, Lang.T(Strings.Blk(), Strings.BlL()), true);
            Button cancelButton = CreateDialogButton(host, Lang.T(Strings.BR(), Strings.Br()), false);
            // Shared by the OK button and double-click. An empty selection shows a message and
            // leaves the dialog open.
            System.Action accept = () =>
            {
                if (sheetList.SelectedItems.Count == 0)
                { MessageBox.Show(Lang.T(Strings.BhM(), Strings.BhN()), Lang.T(Strings.BhO(), Strings.BhP())); return; }
                // The result is captured in the closure before closing, because ShowDialog below
                // returns only after Close.
                selectedNames = sheetList.SelectedItems.Cast<string>().ToList(); host.OwnerWindow.DialogResult = true; host.OwnerWindow.Close();
            };
            okButton.Click += (sender, e) => accept();
            cancelButton.Click += (sender, e) => { host.OwnerWindow.DialogResult = false; host.OwnerWindow.Close(); };
            buttonRow.Children.Add(okButton);
            buttonRow.Children.Add(cancelButton);
            host.Panel.Children.Add(buttonRow);
            sheetList.MouseDoubleClick += (sender, e) => accept();
            host.OwnerWindow.ShowDialog();
            return selectedNames;
        }

        /// <summary>
        /// Probes access by opening and at once closing the file. FileShare.ReadWrite lets the
        /// probe succeed while other handles share the file, so only an IOException such as a lock
        /// counts as failure.
        /// </summary>
        private bool CheckFileAccess(string filePath, bool forWrite, bool throwOnError)
        {
            try
            {
                // A write to a file that does not exist yet needs no probe, so it passes.
                if (forWrite && !File.Exists(filePath)) return true;
                using (File.Open(filePath, FileMode.Open, forWrite ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite))
                {
                }
                return true;
            }
            catch (IOException)
            {
                string message = Lang.T(Strings.Bv() + Path.GetFileName(filePath) + Strings.Blx() +
                    (forWrite ? Strings.Bly() : Strings.BlY()) + Strings.BlZ(), Strings.Bv() + Path.GetFileName(filePath) + Strings.Blz() +
                    (forWrite ? Strings.BMa() : Strings.BMA()) + Strings.BMB());
                // When throwOnError is set, the caller gets the localized message instead of a
                // notification.
                if (throwOnError) throw new IOException(message);
                Msg.Notify(this, message, Lang.T(Strings.BMb(), Strings.BMC()));
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Loads one Excel file into the table of the active tab. With quiet set to true, every
        /// failure is thrown to the caller; otherwise failures are shown to the user and the method
        /// returns early.
        /// </summary>
        private void ImportExcel(string filePath, bool quiet)
        {
            // The target table is chosen once from the tab selected at the start: index 0 is the
            // schedule grid, and any other tab loads into mtoTable.
            bool isScheduleTab = tabControl.SelectedIndex == 0;
            isQuietImport = quiet;
            if (!CheckFileAccess(filePath, false, quiet)) return;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // Only xlsx files use currentSheet; other formats are read by ExcelHelper.Import
                // without a sheet name.
                DataTable table = ExcelHelper.IsXlsx(filePath) ? ExcelHelper.ImportXlsx(filePath, currentSheet) : ExcelHelper.Import(filePath);
                // Cleared right after reading, so a later import does not reuse a sheet chosen for
                // a batch.
                currentSheet = null;
                scheduleNames = new List<string>();
                filtersPending = false;

                int changedCells = 0;
                bool merged = false;
                int updatedRows = 0;
                int addedRows = 0;
                // The layout check refuses MTO data on the schedule tab and schedule data on other
                // tabs; in quiet mode the same notice is thrown so the batch can record it.
                if (!ValidateLayout(table, isScheduleTab, quiet))
                {
                    if (quiet) throw new InvalidDataException(HasMtoHeaders(table) ? Lang.T(Strings.BMv(), Strings.BMW()) : Lang.T(Strings.BMu(), Strings.BMV()));
                    return;
                }

                int removedDetail;
                int removedRows = RemoveStaleRows(table, out removedDetail);
                // The boolean flag column must exist before it is used as a key column and counted
                // below.
                if (!table.Columns.Contains(Strings.aww())) table.Columns.Add(Strings.aww(), typeof(bool));

                if (isScheduleTab)
                {
                    var keyColumns = new[] { Strings.awW(), Strings.awX(), Strings.aww() }
                        .Concat(GetKeyColumns(table, false))
                        .ToArray();
                    // Key values are captured before syncing so CountInvalidCells can count the
                    // cells the sync changed.
                    var snapshot = SnapshotRows(table, keyColumns);
                    int skippedRows;
                    int syncResult = SyncTableRows(table, scheduleTable, keyColumns, false, out skippedRows);
                    changedCells = CountInvalidCells(table, snapshot);
                    // A result of -2 is a warning case handled separately; any other negative
                    // result means no usable data, and positive results are row errors.
                    if (syncResult == -2) ShowWarningCountMessage(NormalizeRowKeys(table));
                    else
                    {
                        if (syncResult < 0 && quiet) throw new InvalidDataException(Lang.T(Strings.BMc(), Strings.BMD()));
                        if (syncResult < 0) { ShowNoDataMessage(); SetMessage(Lang.T(Strings.BMc(), Strings.BMD())); return; }
                        if (skippedRows > 0) ShowSkippedRowsMessage(skippedRows);
                        if (syncResult > 0) ShowRowErrorsMessage(syncResult);
                    }
                    // ApplyKeyedUpdates returns true when rows were merged into the existing
                    // table. That table then becomes the one displayed; otherwise the imported
                    // table replaces it and its parameter state is prepared.
                    merged = ApplyKeyedUpdates(table, scheduleTable, false, out updatedRows, out addedRows);
                    RemoveLinkColumn(table);
                    if (merged) table = scheduleTable;
                    else { scheduleTable = table; PrepareParameterState(table); }
                    // Marks unsaved changes; ImportExcelSheets restores the earlier value after a
                    // batch.
                    IsDirty = true;
                    MainGrid.ItemsSource = scheduleTable.DefaultView;
                    ShowFilteredCount(scheduleTable.Rows.Count);
                }
                else
                {
                    // The MTO path adds one extra fixed key column and uses the MTO key set from
                    // GetKeyColumns.
                    var keyColumns = new[] { Strings.awW(), Strings.axP(), Strings.awX(), Strings.aww() }
                        .Concat(GetKeyColumns(table, true))
                        .ToArray();
                    var snapshot = SnapshotRows(table, keyColumns);
                    int skippedRows;
                    int syncResult = SyncTableRows(table, mtoTable, keyColumns, true, out skippedRows);
                    changedCells = CountInvalidCells(table, snapshot);
                    if (syncResult == -2) ShowWarningCountMessage(NormalizeRowKeys(table));
                    else
                    {
                        if (syncResult < 0 && quiet) throw new InvalidDataException(Lang.T(Strings.BMc(), Strings.BMD()));
                        if (syncResult < 0) { ShowNoDataMessage(); SetMessage(Lang.T(Strings.BMc(), Strings.BMD())); return; }
                        if (skippedRows > 0) ShowSkippedRowsMessage(skippedRows);
                        if (syncResult > 0) ShowRowErrorsMessage(syncResult);
                    }
                    merged = ApplyKeyedUpdates(table, mtoTable, true, out updatedRows, out addedRows);
                    RemoveLinkColumn(table);
                    if (merged) table = mtoTable;
                    else mtoTable = table;
                    hasExistingMtoData = true;
                    SecondaryGrid.ItemsSource = mtoTable.DefaultView;
                    EmptyStateBorderTwo.Visibility = System.Windows.Visibility.Visible;
                    EmptyStateTextTwo.Text = Lang.T(Strings.BJM() + mtoTable.Rows.Count.ToString(Strings.zJ()) + Strings.zj(), Strings.BJM() + mtoTable.Rows.Count.ToString(Strings.zJ()) + Strings.zK());
                }

                // The bool? cast treats DBNull as not set, so only true values are counted.
                int checkedRows = 0;
                foreach (DataRow row in table.Rows)
                    if (row[Strings.aww()] as bool? == true) checkedRows++;
                if (checkedRows > 0 && !quiet)
                    Msg.Notify(Lang.T(Strings.BMd() + checkedRows.ToString(Strings.zJ()) + Strings.BME(), Strings.BMe() + checkedRows.ToString(Strings.zJ()) + Strings.BMF()),
                        Lang.T(Strings.BMf(), Strings.BMG()), MessageBoxButton.OK, MessageBoxImage.Information);

                // Added only when missing, so a merged table keeps its existing values; a new
                // table gets 0, 1, 2 in row order.
                if (!table.Columns.Contains(Strings.BiZ()))
                {
                    table.Columns.Add(Strings.BiZ(), typeof(long));
                    for (int index = 0; index < table.Rows.Count; index++)
                        table.Rows[index][Strings.BiZ()] = (long)index;
                }
                // When this column is missing, it is added and every row is set to true.
                if (!table.Columns.Contains(Strings.Biz()))
                {
                    table.Columns.Add(Strings.Biz(), typeof(bool));
                    foreach (DataRow row in table.Rows) row[Strings.Biz()] = true;
                }

                // A failure to set the sort is ignored, leaving the view unsorted.
                try { table.DefaultView.Sort = Strings.BJc(); } catch { }

                // Filtering is suspended for a freshly loaded table and left active when rows were
                // merged.
                filterSuspended = !merged;
                ApplyFilter(table);

                int activeFilters = filterRows == null ? 0 : filterRows.Count(filter => !filter.IsEmpty);

                var grid = isScheduleTab ? MainGrid : SecondaryGrid;
                // Setting ItemsSource to null first forces the grid to rebind even when the view
                // object is the same.
                if (grid != null) { grid.ItemsSource = null; grid.ItemsSource = table.DefaultView; }

                UpdateSummaries();
                deliveryProgress = table.Rows.Count;
                UpdateUnsavedMarker();

                string itemTxt;
                string loadMsgTxt = Lang.T(Strings.BMg(), Strings.BMH());
                string fileNameTxt = Path.GetFileName(filePath);
                string countTxt;
                // A fresh load reports the total row count; a merge reports updated rows out of
                // the total.
                if (!merged)
                    countTxt = Lang.T(Strings.Cu() + table.Rows.Count.ToString(Strings.zJ()) + Strings.zj(), Strings.Cu() + table.Rows.Count.ToString(Strings.zJ()) + Strings.zK());
                else
                    countTxt = Lang.T(Strings.Cu() + updatedRows.ToString(Strings.zJ()) + Strings.BMh() + table.Rows.Count.ToString(Strings.zJ()) + Strings.BMI(),
                        Strings.Cu() + updatedRows.ToString(Strings.zJ()) + Strings.BMi() + table.Rows.Count.ToString(Strings.zJ()) + Strings.BMJ());
                itemTxt = loadMsgTxt + fileNameTxt + countTxt + (checkedRows > 0 ? Lang.T(Strings.Baj(), Strings.BiK()) + checkedRows.ToString() + Lang.T(Strings.aHv(), Strings.BJo()) : Strings.p());
                // The removed-row note appears only when both counts from RemoveStaleRows are
                // above zero.
                if (removedRows > 0 && removedDetail > 0)
                    itemTxt += Lang.T(Strings.BMj() + removedDetail.ToString(Strings.zJ()) + Strings.aah(), Strings.BMK() + removedDetail.ToString(Strings.zJ()) + Strings.BMk());
                if (merged && addedRows > 0)
                    itemTxt += Lang.T(Strings.BML() + addedRows.ToString(Strings.zJ()) + Strings.BMl(), Strings.BMM() + addedRows.ToString(Strings.zJ()) + Strings.BMm());
                // The active-filter note is added only for a fresh load.
                if (activeFilters > 0 && !merged)
                    itemTxt += Lang.T(Strings.BMN() + activeFilters + Strings.BMn(), Strings.bJ() + activeFilters + Strings.BMO());
                if (changedCells > 0)
                {
                    itemTxt += Lang.T(Strings.BMo() + changedCells.ToString(Strings.zJ()) + Strings.BMP(), Strings.agY() + changedCells.ToString(Strings.zJ()) + Strings.BMp());
                    if (!quiet)
                        Msg.Notify(this, Lang.T(Strings.BMQ() + changedCells.ToString(Strings.zJ()) + Strings.BMq() + Strings.BMR(), changedCells.ToString(Strings.zJ()) + Strings.BMr() + Strings.BMS()), Lang.T(Strings.BMs(), Strings.BMT()));
                }
                SetMessage(itemTxt);
            }
            catch (Exception ex)
            {
                // Rethrowing in quiet mode lets ImportExcelSheets record the failure for this
                // sheet.
                if (quiet) throw;
                ShowFileError(Lang.T(Strings.BMt(), Strings.BMU()), ex, filePath);
            }
            finally
            {
                // The cursor and quiet flag are reset even after a failure or an early return.
                Mouse.OverrideCursor = null;
                isQuietImport = false;
            }
        }

        /// <summary>
        /// True only when the first header and at least one of the other three are present; a null
        /// table is false.
        /// </summary>
        private static bool HasMtoHeaders(DataTable table)
        {
            if (table == null) return false;
            bool xlsxHeader = table.Columns.Contains(Strings.axp());
            bool xlsHeader = table.Columns.Contains(Strings.axQ()) || table.Columns.Contains(Strings.axq()) || table.Columns.Contains(Strings.axR());
            return xlsxHeader && xlsHeader;
        }

        /// <summary>
        /// Returns true when the detected layout matches the tab (MTO headers off the schedule tab,
        /// or no MTO headers on it). On a mismatch it sets the status, notifies unless quiet, and
        /// returns false.
        /// </summary>
        private bool ValidateLayout(DataTable table, bool isScheduleTab, bool quiet)
        {
            bool isMto = HasMtoHeaders(table);
            if (isMto != isScheduleTab) return true;
            string notice = isMto ? Lang.T(Strings.BMv(), Strings.BMW()) : Lang.T(Strings.BMu(), Strings.BMV());
            SetMessage(isMto ? Lang.T(Strings.BMx(), Strings.BMY()) : Lang.T(Strings.BMw(), Strings.BMX()));
            if (!quiet)
                Msg.Notify(this, notice, Lang.T(Strings.BMy(), Strings.BMZ()));
            return false;
        }

        /// <summary>
        /// Builds the key list in a fixed order. The local add skips empty names, columns the table
        /// lacks, and duplicates, so the result holds only present, unique columns.
        /// </summary>
        private List<string> GetKeyColumns(DataTable table, bool isMto)
        {
            var columns = new List<string>();
            void add(string name)
            {
                if (!string.IsNullOrEmpty(name) && table.Columns.Contains(name) && !columns.Contains(name)) columns.Add(name);
            }

            add(Strings.acq());
            add(Strings.aNr());
            add(Strings.BhQ());
            add(Strings.BhR());
            add(Strings.Bhr());

            if (isMto)
            {
                add(Strings.axp());
                add(Strings.axQ());
                add(Strings.axq());
                add(Strings.axR());
            }
            else
            {
                // Known columns and columns whose kind is Secondary serve as keys only on the
                // schedule path.
                foreach (string column in knownColumns) add(column);

                foreach (var entry in columnKinds.Where(kv => kv.Value == ColumnEditMode.Secondary))
                    add(entry.Key);
            }

            return columns;
        }

        /// <summary>
        /// Maps each row reference to its key column values as strings, turning null into an empty
        /// string and skipping columns the table lacks.
        /// </summary>
        private static Dictionary<DataRow, Dictionary<string, string>>
            SnapshotRows(DataTable table, string[] order)
        {
            var snapshot = new Dictionary<DataRow, Dictionary<string, string>>();
            foreach (DataRow row in table.Rows)
            {
                var values = new Dictionary<string, string>();
                foreach (string column in order)
                {
                    if (table.Columns.Contains(column))
                        values[column] = row[column]?.ToString() ?? string.Empty;
                }
                snapshot[row] = values;
            }
            return snapshot;
        }

        /// <summary>
        /// First compares trimmed text exactly, then tries numeric equality when both values start
        /// with a number; other differing strings are unequal.
        /// </summary>
        private static bool ValuesEqual(string left, string right)
        {
            left = (left ?? string.Empty).Trim();
            right = (right ?? string.Empty).Trim();
            if (string.Equals(left, right, StringComparison.Ordinal)) return true;

            if (TryParseLeadingNumber(left, out var leftValue) && TryParseLeadingNumber(right, out var rightValue))
            {
                // Both values are rounded to the shorter of the two decimal counts, capped at 15
                // because Math.Round rejects more digits. "2.50" and "2.5" both round to 2.5 at
                // one place and match. "3" and "3.4" both round to 3 at zero places and also
                // match. "2" and "2.5" round AwayFromZero to 2 and 3, so they fall through to the
                // next check. A decimal comma counts as a dot, so "2,5" and "2,6" keep one place.
                int places = Math.Min(CountDecimals(left.Replace(',', '.')), CountDecimals(right.Replace(',', '.')));
                double leftRounded = Math.Round(leftValue, Math.Min(places, 15), MidpointRounding.AwayFromZero);
                double rightRounded = Math.Round(rightValue, Math.Min(places, 15), MidpointRounding.AwayFromZero);
                if (leftRounded == rightRounded) return true;
                // Relative tolerance of 1e-9 with a floor of 1. For "0.1000000001" and
                // "0.1000000002", rounding at ten places leaves them different, but the gap of
                // 1e-10 is within 1e-9, so they match.
                double tolerance = Math.Max(1.0, Math.Max(Math.Abs(leftValue), Math.Abs(rightValue)));
                return Math.Abs(leftValue - rightValue) <= tolerance * 1e-9;
            }

            return false;
        }
    }
}

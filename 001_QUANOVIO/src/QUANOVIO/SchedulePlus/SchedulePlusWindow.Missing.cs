/*
 * Keeps the schedule window's saved profiles, builds its naming dialogs, reshapes its tables for
 * export and writes them to Excel, and holds its cache of preloaded tables. Profiles are one JSON
 * list held in scheduleConfigs, filtered by the search box into list items and written back after
 * each save or rename. ResolveSaveName and CommitPendingName decide under which name a load is
 * stored. PrepareRowWriter fills the shared applyToRevitHandler and raises isDeliveryActive, so it
 * returns null again until that flag is reset. DocumentCache holds preloaded tables in static
 * memory tied to one document key, and PreloadStore writes them to one XML DataSet per document
 * under ProfileDir.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Failures;
using Newtonsoft.Json;
using QUANOVIO.CopyParameter.Models;
using QUANOVIO.Shared;
using Strings = global::Resources.Strings;
using Transform = Autodesk.Revit.DB.Transform;

namespace QUANOVIO.SchedulePlus
{
    /// <summary>
    /// Members the window's pieces call and no piece holds: the profile list and its file, the
    /// Connect handlers, the export overloads and the small helpers, written from their callers.
    /// </summary>
    public partial class SchedulePlusWindow
    {
        /// <summary>
        /// All profiles share one JSON file in ProfileDir; SaveConfigs creates the folder before
        /// writing, and LoadConfigs reads only when the file exists.
        /// </summary>
        private static string ConfigPath => Path.Combine(ProfileDir, "profiles.ppsched.json");

        /// <summary>
        /// Replaces scheduleConfigs with the parsed file. When the file is absent, or reading or
        /// parsing throws, the exception is swallowed and the list keeps whatever it held before.
        /// </summary>
        private void LoadConfigs()
        {
            try
            {
                if (File.Exists(ConfigPath))
                    scheduleConfigs = ScheduleConfigSerializer.Parse(File.ReadAllText(ConfigPath, Encoding.UTF8));
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file from the list. Unlike LoadConfigs, an IO failure here propagates
        /// to the caller.
        /// </summary>
        private void SaveConfigs()
        {
            Directory.CreateDirectory(ProfileDir);
            File.WriteAllText(ConfigPath, ScheduleConfigSerializer.Serialize(scheduleConfigs), Encoding.UTF8);
        }

        /// <summary>
        /// Rebuilds the profile list from scheduleConfigs, keeping profiles whose name contains the
        /// search text, ignoring case. A blank search keeps every non-null profile, and a null name
        /// matches only a blank search. For example, the filter "lev" keeps "Level 2" and drops
        /// "Walls".
        /// </summary>
        private void RefreshProfileList()
        {
            // Nothing can be bound before the list control exists.
            if (profileList == null) return;
            string filter = SearchTextBox?.Text?.Trim() ?? string.Empty;
            // One HeaderState serves every item built in this pass, carrying the document name and
            // this window into CreateProfileItem.
            var header = new HeaderState { DefaultDocName = documentName, Owner = this };
            scheduleProfileItems = scheduleConfigs
                .Where(c => c != null && (filter.Length == 0 || (c.Name ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(header.CreateProfileItem).ToList();
            // A new list is assigned each time, so the control rebinds to the fresh items.
            profileList.ItemsSource = scheduleProfileItems;
        }

        /// <summary>
        /// BeginInvoke queues the refresh on the dispatcher instead of running it now, so it
        /// happens after the current handler returns.
        /// </summary>
        private void QueueRefresh()
        {
            Dispatcher.BeginInvoke(new Action(RefreshProfileList));
        }

        /// <summary>
        /// Counts the categories and fields of the tab the profile was saved from: MTO profiles use
        /// the MTO lists, the others the main lists, and a null list counts as zero. For example, 3
        /// categories and 12 fields read "3 categories · 12 fields" in English.
        /// </summary>
        private static string DescribeProfile(ScheduleConfig config)
        {
            var categories = (config.IsMtoTab ? config.SelectedMtoCategories : config.SelectedCategories) ?? new List<string>();
            var fields = (config.IsMtoTab ? config.SelectedMtoParameters : config.SelectedParameters) ?? new List<string>();
            return Lang.T(categories.Count + " 카테고리 · " + fields.Count + " 필드", categories.Count + " categories · " + fields.Count + " fields");
        }

        /// <summary>Today's window state as a profile under the given name.</summary>
        private ScheduleConfig BuildConfig(string name)
        {
            // Main-tab categories keep only ticked items, but main-tab parameters keep every
            // listed item, while MTO categories and parameters keep only ticked ones. Formats are
            // stored only for parameters that have one. The copy link is stored as JSON text, or
            // null when there is none, and DecodeLinkResult reads it back.
            return new ScheduleConfig
            {
                Name = name,
                SavedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                DocName = documentName,
                ScopeIsView = ScopeIsView,
                IncludeLinks = IncludeLinks,
                IsMtoTab = IsMtoMode(),
                SelectedCategories = categoryItems.Where(c => c.IsSelected).Select(c => c.Name).ToList(),
                SelectedParameters = parameterItems.Select(p => p.Name).ToList(),
                SelectedMtoCategories = mtoCategoryItems.Where(c => c.IsSelected).Select(c => c.Name).ToList(),
                SelectedMtoParameters = mtoParameterItems.Where(p => p.IsSelected).Select(p => p.Name).ToList(),
                Filters = (filterRows ?? new List<FilterRowModel>()).Select(DelegateCache2.Instance.ToFilterConfigC).ToList(),
                FieldFormats = parameterItems.Where(p => p.Format != null).Select(p => FieldFormatConfig.From(p.Name, p.Format)).ToList(),
                CopyLink = copyLinkResult != null ? JsonConvert.SerializeObject(copyLinkResult) : null
            };
        }

        /// <summary>
        /// Turns stored copy-link JSON back into a result. Malformed text gives null instead of an
        /// exception.
        /// </summary>
        private static CopyParamLinkResult DecodeLinkResult(string text)
        {
            try { return JsonConvert.DeserializeObject<CopyParamLinkResult>(text); }
            catch { return null; }
        }

        /// <summary>
        /// Tries the trimmed name first, then appends " (2)", " (3)" and so on until
        /// ScheduleNameExists rejects the candidate; a null name starts from an empty string. For
        /// example, with "Walls" and "Walls (2)" taken, it returns "Walls (3)".
        /// </summary>
        private string MakeUniqueName(string name)
        {
            string baseName = (name ?? string.Empty).Trim();
            string candidate = baseName;
            for (int i = 2; ScheduleNameExists(candidate); i++) candidate = baseName + " (" + i + ")";
            return candidate;
        }

        /// <summary>
        /// True only when the rule is Skip and the name is already taken.
        /// </summary>
        private bool HasSkipClash(string name, CreateNativeScheduleHandler.NameClash clash)
        {
            return clash == CreateNativeScheduleHandler.NameClash.Skip && ScheduleNameExists(name);
        }

        /// <summary>The profile a load is saved under, by the plan's clash rule; null skips the save.</summary>
        private string ResolveSaveName(string name)
        {
            // A blank name never leads to a save.
            if (string.IsNullOrWhiteSpace(name)) return null;
            if (!ScheduleNameExists(name)) return name;
            // Only a taken name reaches the plan's clash rule. Skip drops the save, Rename picks
            // the next free suffixed name, and any other rule keeps the name as it is.
            switch (reservationPlan.SaveNameClash)
            {
                case CreateNativeScheduleHandler.NameClash.Skip: return null;
                case CreateNativeScheduleHandler.NameClash.Rename: return MakeUniqueName(name);
                default: return name;
            }
        }

        /// <summary>
        /// Keeps the name as the default file and profile name. A profile name set before the load
        /// (currentProfileName) is saved now with the window's state, then cleared.
        /// </summary>
        private void CommitPendingName(string name)
        {
            // Without a pending profile name, only the default file name changes. With one, the
            // profile name replaces it two lines below.
            defaultFileName = name;
            string profile = currentProfileName;
            if (string.IsNullOrWhiteSpace(profile)) return;
            // Cleared before saving, so the pending name is used for this one save only.
            currentProfileName = null;
            defaultFileName = profile;
            // A profile with the same name, ignoring case, is replaced rather than duplicated, and
            // the new entry goes to the end of the list.
            scheduleConfigs.RemoveAll(c => c != null && string.Equals(c.Name, profile, StringComparison.OrdinalIgnoreCase));
            scheduleConfigs.Add(BuildConfig(profile));
            SaveConfigs();
            RefreshProfileList();
        }

        /// <summary>
        /// Builds a modal save dialog with a name box and Save and Cancel buttons.
        /// PromptDialogContext carries the dialog, the text box and this window to the click
        /// handlers. ShowDialog blocks until the dialog closes.
        /// </summary>
        private void ShowNamePrompt(string name)
        {
            var context = new PromptDialogContext { Owner = this };
            context.Dialog = CreateThemedWindow(Lang.T("프로필로 저장", "Save as profile"), 420, "#217346");
            context.NameTextBox = new TextBox { Text = name ?? string.Empty, Height = 28, Margin = new Thickness(0, 0, 0, 14) };
            context.Dialog.Panel.Children.Add(context.NameTextBox);
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button ok = CreateDialogButton(context.Dialog, Lang.T("저장", "Save"), true);
            Button cancel = CreateDialogButton(context.Dialog, Lang.T("취소", "Cancel"), false);
            ok.Click += context.OnRenameConfirm;
            cancel.Click += context.OnRenameCancel;
            row.Children.Add(ok);
            row.Children.Add(cancel);
            context.Dialog.Panel.Children.Add(row);
            context.Dialog.OwnerWindow.ShowDialog();
        }

        /// <summary>
        /// Snapshots the selected cells into a list, so later checks read this capture and not the
        /// live selection.
        /// </summary>
        private void CaptureGridSelections()
        {
            selectedCells = MainGrid.SelectedCells.ToList();
        }

        /// <summary>
        /// False before any capture has been made.
        /// </summary>
        private bool HasSelectedCell(DataGridCellInfo cell)
        {
            return selectedCells != null && selectedCells.Contains(cell);
        }

        /// <summary>
        /// Wraps the text in a wrapping TextBlock, so long messages break across lines instead of
        /// widening the control.
        /// </summary>
        private static void SetContentText(ContentControl control, string text)
        {
            control.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>
        /// Buttons that share a group name are mutually exclusive. The label takes the dialog's
        /// highlight brush.
        /// </summary>
        private RadioButton CreateRadioButton(DialogHost host, string group, string text, bool isChecked)
        {
            return new RadioButton
            {
                GroupName = group,
                Content = text,
                IsChecked = isChecked,
                Foreground = host.HighlightBrush,
                FontSize = 12.5,
                Margin = new Thickness(2, 4, 0, 0),
                Cursor = Cursors.Hand
            };
        }

        private TextBlock CreateHeader(DialogHost host, string text)
        {
            return new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, FontSize = 12.5, Foreground = host.NormalBrush, Margin = new Thickness(0, 12, 0, 4) };
        }

        /// <summary>
        /// The active view serves as a search scope only when it is a model-type view. Templates,
        /// schedules and sheets, or a missing document or view, give null.
        /// </summary>
        private View ResolveSavedView(Document doc)
        {
            View view = doc?.ActiveView;
            return view == null || view.IsTemplate || view is ViewSchedule || view is ViewSheet ? null : view;
        }

        /// <summary>The view's extents (crop or section box, view range) mapped into the link's coordinates; null when nothing bounds the view.</summary>
        private static Outline ComputeViewOutline(View view, Transform linkTransform)
        {
            // The filter is built on the view's own document, and only its outline is kept.
            return new ViewVisibilityFilter(view.Document, view).CreateVisibilityFilter(linkTransform, null).Outline;
        }

        /// <summary>
        /// Gives an empty string for no view, so callers can append the result to a message
        /// unconditionally.
        /// </summary>
        private string DescribeViewScope(Document doc, View view)
        {
            if (view == null) return string.Empty;
            return Lang.T(" (현재 뷰 '" + GetViewName(view) + "'에 보이는 요소만 검색)", " (only elements visible in view '" + GetViewName(view) + "' were searched)");
        }

        /// <summary>
        /// Hands back a ParameterEnumerator bound to this window and the name; the sequence comes
        /// from that object when it is iterated.
        /// </summary>
        private IEnumerable<ParameterItem> EnumerateParameterPlans(string name)
        {
            return new ParameterEnumerator(-2) { Owner = this, ParameterName = name };
        }

        /// <summary>
        /// False when no copy link is set. Otherwise plan names are matched exactly and
        /// case-sensitively.
        /// </summary>
        private bool IsPlanParameter(string name)
        {
            return copyLinkResult != null && copyLinkResult.Plans.Any(p => p.Name == name);
        }

        private static IEnumerable<string> ResolveColumns(DataTable table, List<string> columnNames)
        {
            // Keeps the requested names that exist in the table, in request order, and drops
            // repeats. columnNames must not be null.
            return columnNames.Where(table.Columns.Contains).Distinct();
        }

        /// <summary>Columns whose every non-blank cell reads as a number become double columns.</summary>
        private void NormalizeNumericColumns(DataTable table)
        {
            // Iterates over a copy of the column list, because columns are added and removed
            // inside the loop.
            foreach (DataColumn column in table.Columns.Cast<DataColumn>().ToList())
            {
                if (column.DataType != typeof(string)) continue;
                var texts = table.Rows.Cast<DataRow>().Select(r => r[column] as string).ToList();
                // A column whose cells are all blank or null stays text.
                if (!texts.Any(t => !string.IsNullOrWhiteSpace(t))) continue;
                // A single non-blank cell that TryParseLeadingNumber rejects keeps the whole
                // column as text.
                if (!texts.All(t => string.IsNullOrWhiteSpace(t) || TryParseLeadingNumber(t, out _))) continue;
                // The position and name are saved so the double column can take the text column's
                // place.
                int ordinal = column.Ordinal;
                string name = column.ColumnName;
                // The temporary name with rawColumnSuffix avoids a clash with the text column,
                // which is still in the table.
                var numeric = new DataColumn(name + rawColumnSuffix, typeof(double));
                table.Columns.Add(numeric);
                for (int i = 0; i < table.Rows.Count; i++)
                    table.Rows[i][numeric] = TryParseLeadingNumber(texts[i], out double value) ? (object)value : DBNull.Value;
                table.Columns.Remove(column);
                // The column is renamed only after the old one is removed, so the two names never
                // collide.
                numeric.ColumnName = name;
                numeric.SetOrdinal(ordinal);
            }
        }

        /// <summary>Text cells holding a number with a unit keep only the number.</summary>
        private void FormatNumericStrings(DataTable table)
        {
            // Column types stay string. Each parsable cell is rewritten as its parsed number in
            // the invariant culture, so the decimal separator is "." whatever the system locale;
            // cells that do not parse stay as they are.
            foreach (DataColumn column in table.Columns)
            {
                if (column.DataType != typeof(string)) continue;
                foreach (DataRow row in table.Rows)
                    if (row[column] is string text && TryParseLeadingNumber(text, out double value))
                        row[column] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Drops the window's own helper columns (their keys start with '_').</summary>
        private void RemoveHelperColumns(DataTable table)
        {
            // The matching columns are copied to a list first, because removing from table.Columns
            // while enumerating it would throw.
            foreach (DataColumn column in table.Columns.Cast<DataColumn>().Where(c => c.ColumnName.StartsWith("_")).ToList())
                table.Columns.Remove(column);
        }

        private static bool IsExcelPath(string path)
        {
            return ExcelHelper.IsXlsx(path);
        }

        private static string EnsureExtension(string fileName, int filterIndex)
        {
            // Keeps a name that ExcelHelper already accepts as xlsx. Any other name gets the .xlsx
            // extension: a rejected "Walls.csv" becomes "Walls.xlsx", and "Walls" gains the
            // extension.
            return ExcelHelper.IsXlsx(fileName) ? fileName : Path.ChangeExtension(fileName, ".xlsx");
        }

        /// <summary>Writes the active tab's table to the file; unless quiet, offers to open it.</summary>
        private void ExportTable(string path, bool quiet, ExcelExportOptions options)
        {
            // The options overload builds the table. Null means there is nothing to export, and in
            // quiet mode the method then returns silently.
            DataTable table = ExportTable(options);
            if (table == null)
            {
                if (!quiet) Msg.Notify(this, Lang.T("내보낼 데이터가 없습니다.", "There is no data to export."), Lang.T(Strings.Cd(), Strings.CE()));
                return;
            }
            ExcelHelper.Export(table, path);
            // Passes 1 as the last argument, where ExportSchedules passes its sheet count.
            if (!quiet) ConfirmAndOpen(Lang.T("엑셀로 저장했습니다: ", "Saved to Excel: ") + Path.GetFileName(path), path, 1);
        }

        /// <summary>Loads each profile in turn and writes its table as one sheet of the one file.</summary>
        private void ExportSchedules(List<ScheduleConfig> configs, string path, ExcelExportOptions options)
        {
            var sheets = new List<KeyValuePair<string, DataTable>>();
            foreach (ScheduleConfig config in configs)
            {
                // Reset before each profile, so no pending profile name carries over between
                // profiles, and discardNextPreload is raised anew before each apply.
                currentProfileName = null;
                discardNextPreload = true;
                ApplyScheduleConfig(config);
                DataTable table = ExportTable(options);
                // Profiles that give no table are skipped. Sheet names come from SanitizeFileName,
                // and the window is left showing the last profile applied.
                if (table != null) sheets.Add(new KeyValuePair<string, DataTable>(SanitizeFileName(config.Name), table));
            }
            if (sheets.Count == 0)
            {
                Msg.Notify(this, Lang.T("내보낼 데이터가 없습니다.", "There is no data to export."), Lang.T(Strings.Cd(), Strings.CE()));
                return;
            }
            ExcelHelper.ExportSheets(sheets, path);
            ConfirmAndOpen(Lang.T("엑셀로 저장했습니다: ", "Saved to Excel: ") + Path.GetFileName(path), path, sheets.Count);
        }

        /// <summary>Builds each picked job's table from its categories and fields and saves them as one workbook.</summary>
        private void ExportLoadedSchedulesToExcel(List<CreateNativeScheduleHandler.ScheduleJob> jobs)
        {
            // previewTables is emptied first, so only this run's tables reach ExportTablesToExcel.
            previewTables.Clear();
            foreach (var job in jobs)
            {
                // Each job rebuilds scheduleTable, so a copy is kept per job. Null name lists
                // become empty, and empty or null results are skipped.
                BuildSchedule(job.CategoryNames ?? new List<string>(), job.FieldNames ?? new List<string>());
                if (scheduleTable != null && scheduleTable.Rows.Count > 0)
                    previewTables.Add(new KeyValuePair<string, DataTable>(SanitizeFileName(job.Name), scheduleTable.Copy()));
            }
            ExportTablesToExcel();
        }

        /// <summary>
        /// Empties the preview tables and the list of exported files.
        /// </summary>
        private void Button_Click_삭제(object sender, RoutedEventArgs e)
        {
            previewTables.Clear();
            exportedFiles.Clear();
        }

        /// <summary>
        /// Finds schedule views whose names match config.SourceSchedules, ignoring case, and loads
        /// them by the profile's material-takeoff flag. Returns false when there is no active
        /// document or no name matches, and true once a load has been made.
        /// </summary>
        private bool BindSourceSchedules(ScheduleConfig config)
        {
            Document doc = uiApplication?.ActiveUIDocument?.Document;
            if (doc == null) return false;
            var wanted = new HashSet<string>(config.SourceSchedules, StringComparer.OrdinalIgnoreCase);
            var schedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(v => wanted.Contains(GetViewName(v))).ToList();
            if (schedules.Count == 0) return false;
            if (config.SourceIsMaterialTakeoff) LoadScheduleData(doc, schedules);
            else LoadSchedules(doc, schedules, false, null, false);
            return true;
        }

        /// <summary>
        /// Adds the name of each annotation-type category to the shared
        /// CategoryItem.AnnotationNames set. A category whose type or name throws is skipped.
        /// </summary>
        private void CollectAnnotationCategories(Document doc)
        {
            foreach (Category category in doc.Settings.Categories)
            {
                string name = null;
                try { if (category.CategoryType == CategoryType.Annotation) name = category.Name; } catch { }
                if (!string.IsNullOrEmpty(name)) CategoryItem.AnnotationNames.Add(name);
            }
        }

        /// <summary>Lists the categories that have elements in the document (and its links when asked).</summary>
        private void ScanDocumentCategories(object sender, RoutedEventArgs e)
        {
            Document doc = uiApplication?.ActiveUIDocument?.Document;
            if (doc == null) return;
            // Ticked names are remembered, so a category that is still present stays ticked after
            // the rebuild.
            var keep = new HashSet<string>(categoryItems.Where(c => c.IsSelected).Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
            var docs = new List<Document> { doc };
            // Links are scanned only when IncludeLinks is set, and links that give no document are
            // left out.
            if (IncludeLinks) docs.AddRange(LinkTree.Collect(doc).Select(l => l.Document).Where(d => d != null));
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Document d in docs)
                foreach (Element element in new FilteredElementCollector(d).WhereElementIsNotElementType())
                {
                    string name = null;
                    // Reading the category can throw for some elements; such elements are skipped.
                    try { name = element.Category?.Name; } catch { }
                    if (!string.IsNullOrEmpty(name) && !ignoredCategoryNames.Contains(name)) names.Add(name);
                }
            // Names are de-duplicated, ignoring case, across all documents and sorted. A ticked
            // category that no longer has elements drops out of the list.
            categoryItems = names.OrderBy(n => n).Select(n => new CategoryItem { Name = n, IsSelected = keep.Contains(n) }).ToList();
            RefreshCategoryList();
            UpdateCounts();
        }

        private void ShowCategoryWarning(object sender, RoutedEventArgs e)
        {
            // Rescans only once the window is loaded, no refresh is pending and at least one
            // category is ticked. ShowParameterWarning applies the same rule.
            if (isRefreshPending || !IsLoaded) return;
            if (categoryItems.Any(c => c.IsSelected)) ScanElements();
        }

        private void ShowParameterWarning(object sender, RoutedEventArgs e)
        {
            if (isRefreshPending || !IsLoaded) return;
            if (categoryItems.Any(c => c.IsSelected)) ScanElements();
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            string filter = FilterTextBox.Text?.Trim() ?? string.Empty;
            // The count text and the clear button swap places: the count shows while the filter is
            // empty, and the clear button shows while it holds text.
            FilterCountText.Visibility = string.IsNullOrEmpty(filter) ? Visibility.Visible : Visibility.Collapsed;
            FilterClearButton.Visibility = string.IsNullOrEmpty(filter) ? Visibility.Collapsed : Visibility.Visible;
            RefreshCategoryList();
        }

        private void ClearSearchText(object sender, RoutedEventArgs e)
        {
            // When the box held text, clearing it raises OnSearchTextChanged, which swaps the
            // buttons back and filters the list again.
            FilterTextBox.Text = string.Empty;
            FilterTextBox.Focus();
        }

        private void OpenFieldFormatWindow(object sender, RoutedEventArgs e) => EditFormats(false);

        private void OpenMaterialFormatWindow(object sender, RoutedEventArgs e) => EditFormats(true);

        /// <summary>
        /// Follows the active tab: MTO mode edits the material fields.
        /// </summary>
        private void OnEditSharedFormatsClick(object sender, RoutedEventArgs e) => EditFormats(IsMtoMode());

        /// <summary>Opens the field format editor on the chosen fields (or the material fields) and re-binds the grid after a display change.</summary>
        private void EditFormats(bool material)
        {
            // Material mode edits materialParams and the others edit parameterItems. Each mode
            // keeps its window in its own field.
            List<ParameterItem> fields = material ? materialParams : parameterItems;
            var window = new FieldFormatWindow(fields, null, material ? Lang.T("재료", "Material") : null) { Owner = this };
            if (material) materialFormatWindow = window; else formatWindow = window;
            window.ShowDialog();
            // An edit that is cancelled or changes nothing leaves the formats and the grid alone.
            if (!window.Changed) return;
            fieldFormats = BuildSelectedFormats();
            if (window.DisplayChanged && ActiveTable != null)
            {
                // Setting ItemsSource to null first makes the grid rebuild its rows with the new
                // display settings.
                ActiveGrid.ItemsSource = null;
                ActiveGrid.ItemsSource = ActiveTable.DefaultView;
            }
            UpdateSummaries();
        }

        private bool ApplyMaterialFormats()
        {
            // pendingAction must be set before this runs; success is always reported.
            pendingAction();
            return true;
        }

        private void OnSaveProfileClick(object sender, RoutedEventArgs e)
        {
            // Clears any pending name, then suggests the last default file name, or the document
            // name when there is none.
            currentProfileName = null;
            ShowNamePrompt(defaultFileName ?? documentName);
        }

        private void OnRenameClick(object sender, RoutedEventArgs e)
        {
            var item = profileList.SelectedItem as ScheduleProfileItem;
            if (item?.Profile == null) return;
            string oldName = item.Profile.Name;
            ShowNamePromptFor(oldName, name =>
            {
                // A change of case alone keeps the name. Any other name that ScheduleNameExists
                // reports as taken gets a numbered suffix, so "Doors" becomes "Doors (2)" when
                // "Doors" exists.
                if (!string.Equals(name, oldName, StringComparison.OrdinalIgnoreCase) && ScheduleNameExists(name)) name = MakeUniqueName(name);
                item.Profile.Name = name;
                SaveConfigs();
                RefreshProfileList();
            });
        }

        /// <summary>
        /// Closes the dialog before calling back, and calls back only with non-blank trimmed text.
        /// Closing the window without OK does nothing.
        /// </summary>
        private void ShowNamePromptFor(string name, Action<string> onName)
        {
            DialogHost dialog = CreateThemedWindow(Lang.T("이름 바꾸기", "Rename"), 420, "#217346");
            var box = new TextBox { Text = name ?? string.Empty, Height = 28, Margin = new Thickness(0, 0, 0, 14) };
            dialog.Panel.Children.Add(box);
            Button ok = CreateDialogButton(dialog, Lang.T("확인", "OK"), true);
            ok.Click += (s, a) =>
            {
                string text = box.Text?.Trim();
                dialog.OwnerWindow.Close();
                if (!string.IsNullOrWhiteSpace(text)) onName(text);
            };
            dialog.Panel.Children.Add(ok);
            dialog.OwnerWindow.ShowDialog();
        }

        /// <summary>
        /// Double-clicking a profile loads it, just as the Load button does.
        /// </summary>
        private void OnProfileDoubleClick(object sender, MouseButtonEventArgs e) => OnLoadClick(sender, e);

        /// <summary>
        /// Selecting a profile only changes the default file name; the profile is applied only by a
        /// load.
        /// </summary>
        private void OnProfileSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = profileList.SelectedItem as ScheduleProfileItem;
            if (item != null) defaultFileName = item.Name;
        }

        private void OnLoadClick(object sender, RoutedEventArgs e)
        {
            var item = profileList.SelectedItem as ScheduleProfileItem;
            if (item?.Profile == null) return;
            try
            {
                // Clears any pending profile name before applying. A failure is shown to the user
                // instead of escaping the handler.
                currentProfileName = null;
                defaultFileName = item.Name;
                ApplyScheduleConfig(item.Profile);
            }
            catch (Exception ex) { ShowError(Lang.T("프로필을 불러오지 못했습니다", "Could not load the profile"), ex); }
        }

        /// <summary>Rebuilds the active tab from its current categories and fields.</summary>
        private void OnRefreshClicked(object sender, RoutedEventArgs e)
        {
            // MTO mode reruns the takeoff; the main tab reruns the schedule.
            if (IsMtoMode()) OnMtoRunClicked(sender, e);
            else OnRunClick(sender, e);
        }

        /// <summary>Opens the copy-parameter window in schedule-link mode; the plan it returns becomes the window's copy link.</summary>
        private void OpenCopyParameterWindow(Action<CopyParamLinkResult> onChosen)
        {
            // Only one copy-parameter window is kept. A second request restores the open window
            // and does not register the new callback.
            if (copyParamWindow != null) { WindowHelper.Restore(copyParamWindow); return; }
            var window = new QUANOVIO.CopyParameter.Views.CopyParameterWindow(uiApplication, copyParamHandler, copyParamEvent) { Owner = this };
            // The chosen result is stored in copyLinkResult before the caller's callback runs, and
            // the current link is passed in as the starting choice.
            window.EnterScheduleLinkMode(result => { copyLinkResult = result; onChosen(result); }, current: copyLinkResult);
            // Closing the window runs ClearLoadedProfile.
            window.Closed += ClearLoadedProfile;
            copyParamWindow = window;
            window.Show();
        }

        /// <summary>
        /// The host writer set up, as Apply sets it, for the active tab's committed edits (the rows
        /// posted to Revit are written with them); null while an apply is still pending, or when the
        /// tab has no changes or no columns to write, as Apply checks.
        /// </summary>
        private ApplyToRevitHandler PrepareRowWriter(DataTable table)
        {
            // While isDeliveryActive is set, no second writer is prepared; this method raises the
            // flag below.
            if (isDeliveryActive) return null;
            bool isMainTab = tabControl.SelectedIndex == 0;
            PropagateGroupValues(isMainTab);
            // The main tab writes the ticked parameters; the MTO tab writes the table's writable
            // columns. PropagateGroupValues runs before either list is taken.
            List<string> names = isMainTab ? parameterItems.Where(p => p.IsSelected).Select(p => p.Name).ToList() : GetWritableColumnNames(table);
            // The main tab needs IsDirty and the MTO tab needs hasExistingMtoData. With no names
            // to write, nothing is prepared and the flag stays clear.
            if (!(isMainTab ? IsDirty : hasExistingMtoData) || names.Count == 0) return null;
            applyToRevitHandler.ScheduleData = table;
            applyToRevitHandler.ParameterNames = names;
            // No deletions are made: the id list is empty and removal is off. SkipUnchanged
            // compares rows with snapshotTable on the main tab and with linkedOriginalData on the
            // MTO tab.
            applyToRevitHandler.DeletedElementIds = new List<long>();
            applyToRevitHandler.DeleteRemovedElements = false;
            applyToRevitHandler.OriginalData = isMainTab ? snapshotTable : linkedOriginalData;
            applyToRevitHandler.SkipUnchanged = true;
            applyToRevitHandler.IsMtoMode = !isMainTab;
            // Set only for the MTO tab. On the main tab the shared handler keeps its earlier
            // value, with IsMtoMode false.
            if (!isMainTab) applyToRevitHandler.MtoMatIdColumn = Strings.axP();
            isDeliveryActive = true;
            return applyToRevitHandler;
        }

        private Tuple<DataTable, List<string>, List<SyncWindow.LinkRow>> BuildExportData()
        {
            // Null before any schedule has been built. Otherwise gives the table, the ticked
            // parameter names and link rows built from the table, the title and the document path,
            // which is null when there is no active document.
            DataTable table = scheduleTable;
            if (table == null) return null;
            List<string> names = parameterItems.Where(p => p.IsSelected).Select(p => p.Name).ToList();
            return Tuple.Create(table, names, SyncWindow.BuildLinkRows(table, GetDocumentTitle(), uiApplication?.ActiveUIDocument?.Document?.PathName));
        }

        private int? ShowLinkDialog(Window dialog)
        {
            dialog.Owner = this;
            // OK maps to 1 and any other outcome to 0, so the nullable result is never null.
            return dialog.ShowDialog() == true ? 1 : 0;
        }

        private void OnLinkedWindowClosed(object sender, EventArgs e)
        {
            // The delivery service is dropped when the linked window closes.
            deliveryService = null;
        }

        /// <summary>Lambdas of the window that capture nothing.</summary>
        private sealed class DelegateCache2
        {
            /// <summary>
            /// A single shared instance whose methods serve as delegate targets, as ToFilterConfigC
            /// does in BuildConfig.
            /// </summary>
            public static readonly DelegateCache2 Instance = new DelegateCache2();
            public static Func<FilterRowModel, FilterConfig> FilterConfigSelector;
            public static Func<FilterRowModel, bool> UsableFilterRowFilter;
            public static Func<DataColumn, bool> UnreservedColumnFilter;
            public static Func<DataColumn, string> ColumnNameSelector;
            public static Func<FilterRowModel, string> FilterRowValueSelector;

            internal FilterConfig ToFilterConfigC(FilterRowModel r) => new FilterConfig { Field = r.SelectedField, Condition = r.SelectedCondition, Value = r.Value };
            internal bool HasUsableValues(FilterRowModel r) => r.HasUsableValues;
            /// <summary>
            /// A leading "_" marks the window's own helper columns, the same rule
            /// RemoveHelperColumns uses.
            /// </summary>
            internal bool ColumnNotReservedB(DataColumn c) => !c.ColumnName.StartsWith("_");
            internal string ColumnNameL(DataColumn c) => c.ColumnName;
            internal string ColumnNameI(DataColumn c) => c.ColumnName;
            internal bool IsNotCachedKey(string name) => !name.StartsWith("_");
            internal string FilterRowValue(FilterRowModel r) => r.Value;
            internal bool HasNoFieldNames(CreateNativeScheduleHandler.ScheduleJob j) => j.FieldNames == null || j.FieldNames.Count == 0;
            internal bool GroupHasItems(GroupBucket b) => b != null;
            /// <summary>
            /// A null set of included names counts as zero.
            /// </summary>
            internal int GroupCount(GroupBucket b) => b.IncludedNames?.Count ?? 0;
            internal bool IsNotAnyReservedKey(string name) => !string.IsNullOrWhiteSpace(name) && !name.StartsWith("_");
            /// <summary>
            /// Null strings map to Strings.p().
            /// </summary>
            internal string OrEmptyString(string s) => s ?? Strings.p();
            internal bool HasMultipleValues(IGrouping<string, string> g) => g.Count() > 1;
            internal string GroupKey(IGrouping<string, string> g) => g.Key;
            internal string PairKey(KeyValuePair<string, string> pair) => pair.Key;
            internal bool IsTotaledVisibleParameter(ParameterItem p) => p.Format != null && p.Format.CalculateTotals == true && p.Format.Hidden != true;
            internal string ParameterName(ParameterItem p) => p.Name;
            internal bool IsOpenCacheEntry(PreloadEntry e) => e != null && e.Path == null;
            internal DateTime CacheEntryTime(PreloadEntry e) => e.LoadedAt;
            internal DateTime RecordTime(PreloadStore.Record r) => r.At;
            internal bool HasProfileA(ScheduleProfileItem item) => item?.Profile != null;
            /// <summary>
            /// Matches a log line whose text, after leading spaces, begins with the fixed part of
            /// the created or skipped-parameters format.
            /// </summary>
            internal bool StartsWithReservedPrefixA(string line) => line.TrimStart().StartsWith(LinePrefix(Lang.SPCreateScheduleCreatedFmt));
            internal bool StartsWithReservedPrefixB(string line) => line.TrimStart().StartsWith(LinePrefix(Lang.SPCreateSkippedParamsFmt));

            /// <summary>The fixed text a log line of the handler's format starts with.</summary>
            private static string LinePrefix(string format)
            {
                // Cuts the localised format at its first brace and trims it; a format with no
                // brace is used whole. For example, "Created {0}" gives "Created".
                string text = Lang.T(format);
                int brace = text.IndexOf('{');
                return (brace < 0 ? text : text.Substring(0, brace)).Trim();
            }
        }

        /// <summary>A themed dialog window under construction: its window, its content panel and its colours.</summary>
        internal sealed class DialogHost
        {
            /// <summary>
            /// OwnerWindow is the window that gets shown; Panel receives the dialog's controls in
            /// the order they are added.
            /// </summary>
            public Window OwnerWindow;
            public StackPanel Panel;
            public Brush HighlightBrush;
            public Brush NormalBrush;
            public Brush ErrorBrush;
            public Brush WarningBrush;
            public Brush SuccessBrush;
            public ControlTemplate Template;
        }

        /// <summary>A loaded schedule table kept for reuse, with the ids and names it was built from.</summary>
        internal sealed class PreloadEntry
        {
            public string Key;
            public DataTable Table;
            public int HostRows;
            public int LinkedRows;
            public int TableRows;
            /// <summary>
            /// Read by CacheEntryTime.
            /// </summary>
            public DateTime LoadedAt;
            public bool IsDirty;
            public HashSet<long> ElementIds;
            public HashSet<string> Names;
            /// <summary>
            /// IsOpenCacheEntry treats an entry with a null Path as open.
            /// </summary>
            public string Path;
        }

        /// <summary>The preload cache, shared by every window of the session and tied to one document.</summary>
        private static class DocumentCache
        {
            /// <summary>
            /// Static, so entries outlive any one window. Keys compare ignoring case.
            /// </summary>
            public static readonly HashSet<string> Keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public static readonly Dictionary<string, PreloadEntry> Entries = new Dictionary<string, PreloadEntry>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Null until a document claims the cache.
            /// </summary>
            public static string DocKey;
            public static Action Changed;

            /// <summary>True when the cache already belongs to this document; otherwise it is emptied and tied to it.</summary>
            public static bool ResetIfChanged(string key)
            {
                // The same key, ignoring case, keeps everything. Any other key, or the first call,
                // clears entries and keys. For example, after "A.rvt", a call with "a.rvt" returns
                // true, and one with "B.rvt" clears the cache and returns false.
                if (DocKey != null && string.Equals(DocKey, key, StringComparison.OrdinalIgnoreCase)) return true;
                Entries.Clear();
                Keys.Clear();
                DocKey = key;
                return false;
            }

            /// <summary>
            /// Sets the key without clearing anything, unlike ResetIfChanged.
            /// </summary>
            public static void SetDocKey(string key) => DocKey = key;

            /// <summary>
            /// Notifies subscribers to Changed; with none, nothing happens.
            /// </summary>
            public static void RaiseChanged() => Changed?.Invoke();
        }

        /// <summary>The preload cache of a document on disk, one file per document beside the profiles.</summary>
        private static class PreloadStore
        {
            internal sealed class Record
            {
                public string Key;
                public DataTable Table;
                public int HostRows;
                public int LinkedRows;
                public int TableRows;
                public DateTime At;
            }

            internal sealed class Bundle
            {
                public List<Record> Records = new List<Record>();
                public List<string> Profiles = new List<string>();
            }

            private static string FileFor(Document document)
            {
                string key = GetDocumentKey(document);
                // A document without a key has no file, and callers treat null as nothing to load,
                // save or delete.
                if (string.IsNullOrEmpty(key)) return null;
                using (var sha = System.Security.Cryptography.SHA1.Create())
                {
                    // The lower-cased key is hashed with SHA-1 and written as 40 hex digits, so
                    // keys differing only in case share a file, and the file name holds no path
                    // characters.
                    string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key.ToLowerInvariant()))).Replace("-", string.Empty);
                    return System.IO.Path.Combine(ProfileDir, "preload", hash + ".xml");
                }
            }

            public static Bundle Load(Document document)
            {
                var bundle = new Bundle();
                string file = FileFor(document);
                // A missing file gives an empty bundle rather than an error.
                if (file == null || !File.Exists(file)) return bundle;
                var set = new DataSet();
                // ReadSchema restores the column types, so the casts below find string, int and
                // DateTime values.
                set.ReadXml(file, XmlReadMode.ReadSchema);
                DataTable index = set.Tables["index"];
                foreach (DataRow row in index.Rows)
                {
                    string kind = (string)row["Kind"];
                    // Rows of kind "profile" carry only a name. Any other kind is read as a
                    // record, whose table is looked up by the name stored in its Table column.
                    if (kind == "profile") { bundle.Profiles.Add((string)row["Key"]); continue; }
                    bundle.Records.Add(new Record
                    {
                        Key = (string)row["Key"],
                        Table = set.Tables[(string)row["Table"]],
                        HostRows = (int)row["HostRows"],
                        LinkedRows = (int)row["LinkedRows"],
                        TableRows = (int)row["TableRows"],
                        At = (DateTime)row["At"]
                    });
                }
                return bundle;
            }

            public static void Save(Document document, Bundle bundle)
            {
                string file = FileFor(document);
                if (file == null) return;
                // Each record is written as a copy of its table, named t0, t1 and so on, plus one
                // "index" row. Each profile adds a row with an empty table name, zero counts and
                // DateTime.MinValue.
                var set = new DataSet("preload");
                DataTable index = set.Tables.Add("index");
                index.Columns.Add("Kind", typeof(string));
                index.Columns.Add("Key", typeof(string));
                index.Columns.Add("Table", typeof(string));
                index.Columns.Add("HostRows", typeof(int));
                index.Columns.Add("LinkedRows", typeof(int));
                index.Columns.Add("TableRows", typeof(int));
                index.Columns.Add("At", typeof(DateTime));
                for (int i = 0; i < bundle.Records.Count; i++)
                {
                    Record record = bundle.Records[i];
                    // Copying leaves the record's own table and its name untouched; a table that
                    // already belongs to another DataSet cannot be added to this one.
                    DataTable copy = record.Table.Copy();
                    copy.TableName = "t" + i;
                    set.Tables.Add(copy);
                    index.Rows.Add("record", record.Key, copy.TableName, record.HostRows, record.LinkedRows, record.TableRows, record.At);
                }
                foreach (string profile in bundle.Profiles) index.Rows.Add("profile", profile, string.Empty, 0, 0, 0, DateTime.MinValue);
                // Creates the preload folder when it is needed.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                // The schema is written with the data, so Load can read it back with ReadSchema.
                set.WriteXml(file, XmlWriteMode.WriteSchema);
            }

            public static void Delete(Document document)
            {
                string file = FileFor(document);
                // Removes the document's preload file when there is one; no key or no file means
                // nothing to do.
                if (file != null && File.Exists(file)) File.Delete(file);
            }
        }
    }
}

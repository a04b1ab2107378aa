/*
 * Turns the current Reserve profile into native Revit schedule jobs, queues their creation through
 * an external event, reads the created schedules back into tables, exports tables to Excel and
 * reports the outcome. StartScheduleCreation fills the handler from BuildScheduleJobs (via
 * ResolveConfig and LoadScheduleConfig), BuildFilterSpecs, GetPrimarySortField and the format
 * builders, then raises the event. OnViewsCreated receives the result, stores the created view ids
 * in collectedElementIds and advances the step sequence. CollectScheduleTables and
 * ReadScheduleTable turn those ids into named DataTables. ShowCompletionReport runs
 * ExportTablesToExcel on previewTables and prints the notes that other methods have added to
 * fieldNames.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using App.Failures;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// โหลด ScheduleConfig ของ Reserve profile ปัจจุบัน จาก LoadProfileFilePath
        /// ถ้าไฟล์หาย/อ่านไม่ได้ หรือไม่มี Profile ในไฟล์ โยน exception พร้อม reason
        /// </summary>
        private ScheduleConfig LoadScheduleConfig()
        {
            // The checks run in order: no linked path, a missing file, a read or parse failure,
            // and a null or empty profile list. Each one throws InvalidOperationException with a
            // localized reason, so a caller receives a profile only from a readable, non-empty
            // file.
            string filePath = reservationPlan.LoadProfileFilePath;
            if (string.IsNullOrEmpty(filePath))
                throw new InvalidOperationException(Lang.T("No Profile linked for this Reserve \u2014 pick one in the Preset panel", "\u0E2B\u0E19\u0E49\u0E32\u0E41\u0E1A\u0E1A\u0E08\u0E2D\u0E07 Reserve \u0E19\u0E35\u0E49\u0E22\u0E31\u0E07\u0E44\u0E21\u0E48\u0E44\u0E14\u0E49\u0E1C\u0E39\u0E01 Profile \u2014 \u0E40\u0E25\u0E37\u0E2D\u0E01\u0E08\u0E32\u0E01 Preset \u0E1F\u0E32\u0E2A\u0E14\u0E49\u0E32\u0E19\u0E1A\u0E19"));
            if (!File.Exists(filePath))
                throw new InvalidOperationException(Lang.T("Profile file not found: " + filePath, "\u0E44\u0E21\u0E48\u0E1E\u0E1A\u0E44\u0E1F\u0E25\u0E4C Profile: " + filePath));

            List<ScheduleConfig> profiles;
            try
            {
                string jsonTxt = File.ReadAllText(filePath, Encoding.UTF8);
                profiles = ScheduleConfigSerializer.Parse(jsonTxt);
            }
            catch (Exception ex)
            {
                // Any read or parse exception is rewrapped here, so callers see one exception type
                // that carries only the file name and the inner message.
                throw new InvalidOperationException(Lang.T("Failed to load profile from " + Path.GetFileName(filePath) + ": " + ex.Message, "\u0E42\u0E2B\u0E25\u0E14 Profile \u0E08\u0E32\u0E01 " + Path.GetFileName(filePath) + " \u0E25\u0E49\u0E21\u0E40\u0E2B\u0E25\u0E27: " + ex.Message));
            }
            if (profiles == null || profiles.Count == 0)
                throw new InvalidOperationException(Lang.T("No profiles in " + Path.GetFileName(filePath), "\u0E44\u0E21\u0E48\u0E21\u0E35 Profile \u0E43\u0E19 " + Path.GetFileName(filePath)));

            ScheduleConfig matched = null;
            // CurrentReserveProfile takes priority over the plan's stored entry. Names are matched
            // ignoring case, so the key "pipes" selects a profile named "Pipes".
            string targetKey = CurrentReserveProfile ?? reservationPlan.LoadProfileFileEntry;
            if (!string.IsNullOrEmpty(targetKey))
                matched = profiles.FirstOrDefault(p => string.Equals(p.Name, targetKey, StringComparison.OrdinalIgnoreCase));

            // ถ้า Reserve profile เก่าถูกเปลี่ยน/ลบแล้ว fallback profile แรก แล้ว notify ให้ user รู้
            if (matched == null)
            {
                // When a key was given but matched nothing, the first profile is used and a note
                // goes into fieldNames, which ShowCompletionReport prints. When there is no key at
                // all, this fallback is silent.
                matched = profiles[0];
                if (!string.IsNullOrEmpty(targetKey))
                {
                    fieldNames.Add(Lang.T(
                        "Profile '" + targetKey + "' not found \u2014 used '" + matched.Name + "' (profile started or re-selected before create)",
                        "\u0E44\u0E21\u0E48\u0E1E\u0E1A Profile '" + targetKey + "' \u0E19\u0E35\u0E49 \u2014 \u0E43\u0E0A\u0E49 '" + matched.Name + "' \u0E41\u0E17\u0E19 (Profile \u0E16\u0E39\u0E01\u0E40\u0E23\u0E34\u0E48\u0E21\u0E23\u0E2D\u0E1A / \u0E40\u0E25\u0E37\u0E2D\u0E01\u0E43\u0E2B\u0E21\u0E48)"));
                }
            }
            return matched;
        }

        /// <summary>
        /// คำนวณ Excel output path ตาม profile: ต่อชื่อ profile (sanitize แล้ว) ท้ายชื่อไฟล์ หรือคืน path เดิม
        /// </summary>
        private string BuildExportPath()
        {
            // If either part is empty, the plan path is returned unchanged, possibly null or
            // empty, so a Reserve without a profile writes to the configured file name.
            string basePath = reservationPlan.ExcelExportPath;
            string profName = CurrentReserveProfile;
            if (string.IsNullOrEmpty(basePath) || string.IsNullOrEmpty(profName))
                return basePath;
            // Path.GetDirectoryName yields null for a root path, hence the fallback.
            string dir = Path.GetDirectoryName(basePath) ?? global::Resources.Strings.p();
            string baseName = Path.GetFileNameWithoutExtension(basePath);
            string ext = Path.GetExtension(basePath);
            // For base name "report", extension ".xlsx" and profile "Level 1:2", the result is dir
            // + "report" + the resource separator + "Level 1_2" + ".xlsx". The ':' is an invalid
            // file name character on Windows and is replaced.
            return Path.Combine(dir, baseName + global::Resources.Strings.dW() + SanitizeFileName(profName) + ext);
        }

        /// <summary>
        /// ตัดข้อความให้ไม่เกิน maxLength แล้วต่อท้ายด้วย suffix
        /// </summary>
        private static string TruncateText(string s, int maxLength)
        {
            // Null, empty and already short strings come back as they are.
            if (string.IsNullOrEmpty(s) || s.Length <= maxLength)
                return s;
            // At least one character is kept even when maxLength is 0 or 1. For "abcdefg" with
            // maxLength 5, the first 4 characters "abcd" are kept, trailing spaces are trimmed,
            // then the resource suffix is appended.
            return s.Substring(0, System.Math.Max(1, maxLength - 1)).TrimEnd() + global::Resources.Strings.le();
        }

        private static string SanitizeFileName(string s)
        {
            // Every character from Path.GetInvalidFileNameChars is replaced with '_' before
            // trimming, so "A|B " becomes "A_B" on Windows.
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s.Trim();
        }

        /// <summary>
        /// เตรียมค่าให้ handler ตาม Profile ที่เลือก แล้ว raise ExternalEvent เข้าคิวของ Revit
        /// </summary>
        private void StartScheduleCreation()
        {
            // Clearing the ids first drops views from an earlier run, so later reads of
            // collectedElementIds see only this run's results.
            collectedElementIds.Clear();
            nativeScheduleHandler.IsMaterialTakeoff = reservationPlan.ScheduleIsMaterialTakeoff;
            nativeScheduleHandler.OnNameClash = reservationPlan.ScheduleNameClash;
            nativeScheduleHandler.Jobs = this.BuildScheduleJobs();
            nativeScheduleHandler.IncludeLinkedFiles = reservationPlan.ScheduleIncludeLinks;
            nativeScheduleHandler.DiffNotes = this.BuildSummaryLines();
            nativeScheduleHandler.Filters = this.BuildFilterSpecs();
            // Itemized is true when the checkbox is absent or explicitly checked. An unchecked or
            // indeterminate state gives false.
            nativeScheduleHandler.Itemized = SelectAllCheckBox == null || SelectAllCheckBox.IsChecked == true;
            nativeScheduleHandler.PhaseId = LastUpdateTicks;
            nativeScheduleHandler.PhaseFilterId = LastCheckTicks;
            // Material takeoff schedules take their formats from BuildFormatsFromItems; other
            // schedules take theirs from BuildSelectedFormats.
            nativeScheduleHandler.FieldFormats = reservationPlan.ScheduleIsMaterialTakeoff ? this.BuildFormatsFromItems() : this.BuildSelectedFormats();
            // The first sorted grid column supplies the sort field. With no sorted column the
            // field is null and ascending stays true.
            string sortFieldName = this.GetPrimarySortField(out bool sortAsc);
            nativeScheduleHandler.SortField = sortFieldName;
            nativeScheduleHandler.SortAscending = sortAsc;

            // The handler runs later, when Revit processes the queued external event, so every
            // handler property and lastApplyTime must be set before raising. OnViewsCreated reads
            // lastApplyTime for its timed message. isNativeCreationPending is cleared again in
            // OnViewsCreated and ShowCompletionReport.
            isNativeCreationPending = true;
            lastApplyTime = DateTime.Now;
            SafeEvent.RaiseQueued(nativeScheduleEvent);
        }

        private List<CreateNativeScheduleHandler.ScheduleJob> BuildScheduleJobs()
        {
            // Returns one of three job lists for the handler: the plan's jobs untouched, a single
            // job picked from them, or a single job built from the resolved profile config.
            string currentReserveProfile = CurrentReserveProfile;

            // Without a reserved profile, the plan's saved jobs pass through as they are, null
            // included.
            if (string.IsNullOrEmpty(currentReserveProfile))
            {
                return reservationPlan.ScheduleJobs;
            }

            var pinnedProfile = this.ResolveConfig(currentReserveProfile);

            // When no config resolves, the saved job whose Name matches the profile (ignoring
            // case) is preferred, then the first saved job. Only when no jobs exist is the
            // possibly empty list itself returned.
            if (pinnedProfile == null)
            {
                var currentJobs = reservationPlan.ScheduleJobs ?? new List<CreateNativeScheduleHandler.ScheduleJob>();
                var matchingJob =
                    currentJobs.FirstOrDefault(job => string.Equals(job.Name, currentReserveProfile, StringComparison.OrdinalIgnoreCase))
                    ?? currentJobs.FirstOrDefault();

                return matchingJob != null ? new List<CreateNativeScheduleHandler.ScheduleJob>() { matchingJob } : currentJobs;
            }

            // A job built from the config is per-category when the profile is MTO-only or when the
            // first saved job was already per-category.
            bool isMtoSchedule = IsMtoOnly(pinnedProfile);
            bool existingPerCategory = reservationPlan.ScheduleJobs != null && reservationPlan.ScheduleJobs.Count > 0 && reservationPlan.ScheduleJobs[0].PerCategory;

            var activeScheduleJobs = new List<CreateNativeScheduleHandler.ScheduleJob>();
            var item = new CreateNativeScheduleHandler.ScheduleJob
            {
                Name = pinnedProfile.Name,
                PerCategory = isMtoSchedule | existingPerCategory
            };
            List<string> categoryNames;
            // MTO profiles read their categories from SelectedMtoCategories. Null lists become
            // empty so the handler never receives null categories or fields.
            if (!isMtoSchedule)
            {
                categoryNames = pinnedProfile.SelectedCategories;
            }
            else
            {
                categoryNames = pinnedProfile.SelectedMtoCategories;
            }
            item.CategoryNames = categoryNames ?? new List<string>();
            List<string> fieldNames;
            if (!isMtoSchedule)
            {
                fieldNames = pinnedProfile.SelectedParameters;
            }
            else
            {
                // MTO field lists go through MergeWithDefaultColumns, while other profiles use
                // SelectedParameters directly.
                fieldNames = MergeWithDefaultColumns(pinnedProfile.SelectedMtoParameters);
            }
            item.FieldNames = fieldNames ?? new List<string>();
            activeScheduleJobs.Add(item);

            return activeScheduleJobs;
        }

        private List<KeyValuePair<string, DataTable>> CollectScheduleTables()
        {
            // Collects a (view name, table) pair for each collected id that resolves to a
            // ViewSchedule whose table has at least one column. Other elements, and ids that
            // GetElement fails on, are skipped.
            var list = new List<KeyValuePair<string, DataTable>>();
            try
            {
                // With no active document the empty list is returned. Any later exception ends the
                // scan with whatever pairs were gathered so far.
                Document document = uiApplication != null && uiApplication.ActiveUIDocument != null ? uiApplication.ActiveUIDocument.Document : null;
                if (document == null)
                {
                    return list;
                }
                foreach (var id in collectedElementIds)
                {
                    Element element = null;
                    try { element = document.GetElement(id); } catch { }
                    if (element is ViewSchedule vs)
                    {
                        DataTable dt = SchedulePlusWindow.ReadScheduleTable(vs);
                        if (dt != null && dt.Columns.Count > 0)
                        {
                            list.Add(new KeyValuePair<string, DataTable>(vs.Name, dt));
                        }
                    }
                }
            }
            catch
            {
            }
            return list;
        }

        private static bool HeadersMatch(string[] predicted, DataTable dt)
        {
            // Compares a row with the table's column names by position, stopping at the shorter of
            // the two.
            int matched = 0;
            for (int i = 0; i < predicted.Length && i < dt.Columns.Count; i++)
            {
                // Blank cells are skipped rather than compared, one mismatch rejects the row, and
                // at least one match is required. With columns "Type","Count", the row "type",""
                // matches, but an all-blank row does not.
                string p = (predicted[i] ?? global::Resources.Strings.p()).Trim();
                if (p.Length == 0) continue;
                if (!string.Equals(p, dt.Columns[i].ColumnName, StringComparison.OrdinalIgnoreCase))
                    return false;
                matched++;
            }
            return matched > 0;
        }

        private static DataTable ReadScheduleTable(ViewSchedule vs)
        {
            // Builds an all-string table from the schedule body. A failure anywhere returns the
            // table as far as it was built. An empty body gives a table with no columns, which
            // CollectScheduleTables drops.
            var dt = new DataTable();
            try
            {
                TableSectionData tsd = vs.GetTableData().GetSectionData(SectionType.Body);
                int totalRows = tsd.NumberOfRows;
                int totalCols = tsd.NumberOfColumns;
                if (totalRows <= 0 || totalCols <= 0)
                {
                    return dt;
                }
                // Column c takes the heading of the c-th non-hidden field, or the field name when
                // ColumnHeading is null. If reading the definition throws, the later columns fall
                // back to generated names.
                var rawHeaders = new List<string>();
                try
                {
                    ScheduleDefinition def = vs.Definition;
                    for (int i = 0; i < def.GetFieldCount(); i++)
                    {
                        ScheduleField f = def.GetField(i);
                        if (f != null && !f.IsHidden)
                            rawHeaders.Add(f.ColumnHeading ?? f.GetName());
                    }
                }
                catch
                {
                }
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int c = 0; c < totalCols; c++)
                {
                    // A missing or blank heading becomes a resource prefix plus the 1-based column
                    // number.
                    string name = (c < rawHeaders.Count && !string.IsNullOrWhiteSpace(rawHeaders[c]))
                        ? rawHeaders[c]
                        : global::Resources.Strings.Bgz() + (c + 1);
                    string baseName = name;
                    // Duplicate names, compared ignoring case, get a counter starting at 2 placed
                    // between two resource strings. Three "Level" headings give "Level", then the
                    // base with 2, then the base with 3.
                    int dup = 2;
                    while (!seen.Add(name))
                        name = baseName + global::Resources.Strings.HG() + (dup++) + global::Resources.Strings.bA();
                    dt.Columns.Add(name, typeof(string));
                }
                bool headerChecked = false;
                for (int r = 0; r < totalRows; r++)
                {
                    var vals = new string[totalCols];
                    bool anyNonEmpty = false;
                    for (int c = 0; c < totalCols; c++)
                    {
                        string s = global::Resources.Strings.p();
                        // A cell whose text cannot be read, or is null, keeps the resource
                        // default.
                        try { s = vs.GetCellText(SectionType.Body, r, c) ?? global::Resources.Strings.p(); } catch { }
                        vals[c] = s;
                        if (s.Length > 0) anyNonEmpty = true;
                    }
                    // Rows whose cells all have zero length are dropped.
                    if (!anyNonEmpty) continue;
                    // Only the first non-empty row is tested with HeadersMatch. If it repeats the
                    // column headings it is treated as the header row and skipped; later rows are
                    // always kept.
                    if (!headerChecked)
                    {
                        headerChecked = true;
                        if (HeadersMatch(vals, dt)) continue;
                    }
                    DataRow row = dt.NewRow();
                    for (int c = 0; c < totalCols; c++) row[c] = vals[c];
                    dt.Rows.Add(row);
                }
            }
            catch
            {
            }
            return dt;
        }

        private ScheduleConfig ResolveConfig(string profileName)
        {
            // A null or empty name gives null without consulting any source.
            if (string.IsNullOrEmpty(profileName))
            {
                return null;
            }
            // With a linked profile file, the result of LoadScheduleConfig is returned. That
            // method picks its profile from CurrentReserveProfile or the plan's entry and falls
            // back to the first one. The in-memory list is therefore consulted only when no path
            // is set or loading throws.
            if (!string.IsNullOrEmpty(reservationPlan.LoadProfileFilePath))
            {
                try
                {
                    ScheduleConfig matched = this.LoadScheduleConfig();
                    if (matched != null)
                    {
                        return matched;
                    }
                }
                catch
                {
                }
            }
            if (scheduleConfigs != null)
            {
                // The in-memory search matches Name ignoring case; no match gives null.
                ScheduleConfig inMem = scheduleConfigs.FirstOrDefault(p => string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase));
                if (inMem != null)
                {
                    return inMem;
                }
            }
            return null;
        }

        private void OnViewsCreated(string label, string viewUniqueId)
        {
            // The pending flag is cleared whatever the outcome.
            isNativeCreationPending = false;
            // A non-null viewUniqueId goes to ReportFailure and ends here, without advancing
            // progress or calling RunNextStep.
            if (viewUniqueId != null)
            {
                this.ReportFailure(1, viewUniqueId);
                return;
            }
            collectedElementIds.Clear();
            // On success, the handler's CreatedViews replace the collected ids. The timed message
            // measures from the lastApplyTime set in StartScheduleCreation.
            collectedElementIds.AddRange(nativeScheduleHandler.CreatedViews);
            this.ReportTimedMessage(1, lastApplyTime, Lang.T("Preview ready — " + collectedElementIds.Count + " schedule(s)", collectedElementIds.Count + " ตาราง"));
            string note = label;
            if (!string.IsNullOrWhiteSpace(note))
            {
                // The label is filtered through ExtractRelevantLines and has its resource tokens
                // swapped, then becomes one prefixed line in fieldNames for the final report.
                string tagged = ExtractRelevantLines(note).Replace(global::Resources.Strings.gh(), global::Resources.Strings.aC());
                if (!string.IsNullOrWhiteSpace(tagged))
                {
                    fieldNames.Add(global::Resources.Strings.BHa() + tagged.Replace(global::Resources.Strings.aC(), global::Resources.Strings.BHB()));
                }
            }
            // Progress advances by one step, and RunNextStep continues the sequence.
            pendingCount++;
            completedSteps++;
            progressBar.Value = completedSteps;
            this.RunNextStep();
        }

        private void ShowCompletionReport(bool success, string createError)
        {
            // Busy state and the pending flag are reset first. Export errors are swallowed so the
            // report is still shown.
            this.SetBusy(false);
            isNativeCreationPending = false;
            try
            {
                // Export runs before the report is built, so the notes it adds to fieldNames
                // appear in the message list below.
                this.ExportTablesToExcel();
            }
            catch
            {
            }
            double elapsedSeconds = (DateTime.Now - startTime).TotalSeconds;
            StringBuilder report = new StringBuilder();
            // schedulesCount is the size of errorLines, or zero when that list is null.
            int schedulesCount = errorLines != null ? errorLines.Count : 0;
            // The headline goes to createError first, then success, then a cancel with completed
            // schedules, then a plain cancel. The status text below follows the same order.
            if (createError != null)
            {
                report.AppendLine(Lang.T("Create failed:", "Create ไม่สำเร็จ:"));
            }
            else if (success)
            {
                report.AppendLine(Lang.T("Create completed", "สร้างเสร็จแล้ว"));
            }
            else if (schedulesCount > 0)
            {
                report.AppendLine(Lang.T("Create cancelled — " + schedulesCount + " schedule(s) completed", "ยกเลิก Create — สร้างเสร็จ " + schedulesCount + " ตาราง"));
            }
            else
            {
                report.AppendLine(Lang.T("Create cancelled", "ยกเลิก Create"));
            }
            report.AppendLine();
            foreach (string msg in fieldNames ?? new List<string>())
            {
                report.AppendLine(msg);
            }
            if (createError != null)
            {
                report.AppendLine();
                report.AppendLine(global::Resources.Strings.aPG() + createError);
                report.AppendLine(Lang.T("Open Revit Journal for detailed log", "ดู Revit Journal เพื่อดูรายละเอียด"));
            }
            report.AppendLine();
            // Elapsed seconds are measured from startTime and formatted with the same resource
            // format string in both languages.
            report.AppendLine(Lang.T("Elapsed: " + elapsedSeconds.ToString(global::Resources.Strings.Uc()) + " seconds", "\u0E43\u0E0A\u0E49\u0E40\u0E27\u0E25\u0E32: " + elapsedSeconds.ToString(global::Resources.Strings.Uc()) + " \u0E27\u0E34\u0E19\u0E32\u0E17\u0E35"));
            if (createError != null)
            {
                statusText.Text = Lang.T(global::Resources.Strings.BHm(), global::Resources.Strings.BHN());
            }
            else if (success)
            {
                statusText.Text = Lang.T(global::Resources.Strings.BHl(), global::Resources.Strings.BHM());
            }
            else if (schedulesCount > 0)
            {
                statusText.Text = Lang.T("Cancelled — " + schedulesCount + " schedule(s) completed in " + elapsedSeconds.ToString(global::Resources.Strings.Uc()) + " seconds", "\u0E22\u0E01\u0E40\u0E25\u0E34\u0E01 — \u0E2A\u0E23\u0E49\u0E32\u0E07\u0E44\u0E14\u0E49 " + schedulesCount + " \u0E25\u0E34\u0E2A\u0E15\u0E4C \u0E43\u0E19 " + elapsedSeconds.ToString(global::Resources.Strings.Uc()) + " \u0E27\u0E34\u0E19\u0E32\u0E17\u0E35");
            }
            else
            {
                statusText.Text = Lang.T("Completed in " + elapsedSeconds.ToString(global::Resources.Strings.Uc()) + " seconds", "\u0E40\u0E2A\u0E23\u0E47\u0E08\u0E43\u0E19 " + elapsedSeconds.ToString(global::Resources.Strings.Uc()) + " \u0E27\u0E34\u0E19\u0E32\u0E17\u0E35");
            }
            this.SetMessage(statusText.Text);
            // If any files were exported, the last one is offered for opening together with the
            // total count. The list is then cleared so the next run starts empty.
            if (exportedFiles.Count > 0)
            {
                string lastOutput = exportedFiles[exportedFiles.Count - 1];
                int outputCount = exportedFiles.Count;
                string buttonText = outputCount == 1
                    ? Lang.T(Path.GetFileName(lastOutput) + " (click to open)", "เปิด Excel " + Path.GetFileName(lastOutput) + " (คลิกเพื่อเปิด)")
                    : Lang.T("Open " + outputCount + " Excel files (click to open latest)", "เปิด Excel " + outputCount + " ไฟล์ (คลิกเพื่อเปิดไฟล์ล่าสุด)");
                this.ConfirmAndOpen(buttonText, lastOutput, outputCount);
            }
            exportedFiles.Clear();
            Msg.Notify(this, report.ToString().TrimEnd(), Lang.T("Tally", "Tally"));
        }

        private void ExportTablesToExcel()
        {
            // With nothing to write this returns at once. Otherwise previewTables is emptied on
            // every path once writing ends or is skipped.
            if (previewTables.Count == 0)
            {
                return;
            }
            string rawExportPath = reservationPlan.ExcelExportPath;
            // With no export path, the tables are discarded without writing.
            if (string.IsNullOrEmpty(rawExportPath))
            {
                previewTables.Clear();
                return;
            }
            string exportDir = Path.GetDirectoryName(rawExportPath) ?? global::Resources.Strings.p();
            string baseName = Path.GetFileNameWithoutExtension(rawExportPath);
            // bannerPath is the single-workbook target, used when IsExcelPath rejects the raw
            // path.
            string bannerPath = Path.Combine(exportDir, baseName + global::Resources.Strings.zu());
            // When IsExcelPath accepts the raw path, each table is written to its own file, named
            // from the base name, the resource separator and the sanitized table key. A failed
            // file is skipped and not counted.
            if (IsExcelPath(rawExportPath))
            {
                int count = 0;
                foreach (KeyValuePair<string, DataTable> kv in previewTables)
                {
                    try
                    {
                        string safeSheetName = SchedulePlusWindow.SanitizeFileName(kv.Key);
                        string filePath = Path.Combine(exportDir, baseName + global::Resources.Strings.dW() + safeSheetName + global::Resources.Strings.Xl());
                        ExcelHelper.Export(kv.Value, filePath);
                        exportedFiles.Add(filePath);
                        count++;
                    }
                    catch
                    {
                    }
                }
                fieldNames.Add(Lang.T("Excel exported: " + count + " file(s)", "Excel export: " + count + " ไฟล์"));
                previewTables.Clear();
                return;
            }
            // Otherwise all tables go into one workbook through ExportSheets. If that throws, each
            // table is retried as a separate file, and the warning reports how many succeeded.
            try
            {
                ExcelHelper.ExportSheets(previewTables, bannerPath);
                exportedFiles.Add(bannerPath);
                fieldNames.Add(Lang.T("Export Excel " + previewTables.Count + " sheet(s) → " + Path.GetFileName(bannerPath), "Export Excel " + previewTables.Count + " sheet → " + Path.GetFileName(bannerPath)));
            }
            catch (Exception ex)
            {
                // fallback — separate files can still fail, track them
                int done = 0;
                foreach (KeyValuePair<string, DataTable> kv in previewTables)
                {
                    try
                    {
                        string filePath = Path.Combine(exportDir, baseName + global::Resources.Strings.dW() + SchedulePlusWindow.SanitizeFileName(kv.Key) + global::Resources.Strings.Xl());
                        ExcelHelper.Export(kv.Value, filePath);
                        exportedFiles.Add(filePath);
                        done++;
                    }
                    catch
                    {
                    }
                }
                fieldNames.Add(Lang.T("Warning: " + ex.Message + " — exported " + done + " file(s) separately", "Warning: " + ex.Message + " — export " + done + " ไฟล์แยก"));
            }
            previewTables.Clear();
        }

        private List<CreateNativeScheduleHandler.FilterSpec> BuildFilterSpecs()
        {
            // Rows without a selected field are dropped, and a null filterRows gives an empty
            // list.
            return (from r in filterRows ?? new List<FilterRowModel>()
                    where !string.IsNullOrWhiteSpace(r.SelectedField)
                    select new CreateNativeScheduleHandler.FilterSpec
                    {
                        Field = r.SelectedField,
                        OpKey = r.SelectedCondition,
                        Value = r.Value
                    }).ToList();
        }

        private string GetPrimarySortField(out bool ascending)
        {
            // ascending defaults to true, so a missing grid or an unsorted grid still yields a
            // direction.
            ascending = true;
            if (MainGrid == null)
                return null;
            // The first column in the Columns collection with a sort direction wins. ascending is
            // true only for Ascending, and the name is SortMemberPath, or the header text when
            // that is null.
            foreach (DataGridColumn col in MainGrid.Columns)
            {
                ListSortDirection? dir = col.SortDirection;
                if (dir != null)
                {
                    ListSortDirection? dir2 = col.SortDirection;
                    ListSortDirection ascending2 = ListSortDirection.Ascending;
                    ascending = (dir2 == ascending2) & (dir2 != null);
                    return col.SortMemberPath ?? ((col.Header != null) ? col.Header.ToString() : null);
                }
            }
            return null;
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // Opens the format editor, passing false.
            this.EditFormats(false);
        }
    }
}

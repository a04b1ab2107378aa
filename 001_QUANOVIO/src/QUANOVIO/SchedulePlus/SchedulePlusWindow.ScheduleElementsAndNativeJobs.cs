/*
 * Gathers schedule categories and elements from the host and linked documents, builds Excel export
 * jobs from either the live UI or saved profile settings, and turns handler logs into short
 * summaries. OnCreateSchedulesClick is the main path: it builds GroupBucket jobs from
 * GetCategoryNames and GetParameterNames, or from LoadProfileConfigs or scheduleConfigs filtered
 * by reservationPlan, then passes them to ShowSourceSelectionDialog, whose callback clears,
 * filters and exports. The helpers share window state such as categoryItems, scheduleTable,
 * mtoTable, reservationPlan and isInitialized. Most methods swallow exceptions and fall back to an
 * empty list, zero, false or true rather than throwing to the UI.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Failures;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// Takes the category of each schedule, makes sure it exists in categoryItems, then selects
        /// exactly those categories and deselects every other one; when no schedule yields a
        /// category, the current selection is left unchanged.
        /// </summary>
        private void SelectCategoriesFromSchedules(Document doc, List<ViewSchedule> schedules)
        {
            try
            {
                var cats = new List<string>();
                // A null schedule list is treated as empty, and null schedules are skipped by the
                // null-conditional check on the next line.
                foreach (var schedule in schedules ?? new List<ViewSchedule>())
                {
                    ElementId catId = schedule?.Definition != null ? schedule.Definition.CategoryId : null;
                    // Schedules with no definition or an invalid category id contribute nothing.
                    if (catId == null || catId == ElementId.InvalidElementId) continue;
                    string catName = null;
                    // A failed category lookup leaves catName null, so that schedule is skipped
                    // rather than aborting the loop.
                    try { var category = Category.GetCategory(doc, catId); catName = category != null ? category.Name : null; } catch { }
                    // This duplicate check is ordinal and case-sensitive; AddCategories and the
                    // selection set below compare case-insensitively, so names differing only in
                    // case still end up as one item.
                    if (!string.IsNullOrEmpty(catName) && !cats.Contains(catName)) cats.Add(catName);
                }
                if (cats.Count == 0) return;
                // AddCategories must run before selection so every wanted name already has an
                // item; it may also replace categoryItems with a newly sorted list, which the loop
                // below then reads.
                AddCategories(cats);
                // Case-insensitive, so a schedule category "Walls" selects an item named "walls".
                var keep = new HashSet<string>(cats, StringComparer.OrdinalIgnoreCase);
                foreach (var c in categoryItems) c.IsSelected = keep.Contains(c.Name);
                RefreshCategoryList();
                UpdateCounts();
            }
            catch { }
        }
        /// <summary>
        /// Appends each non-blank name not already present, comparing case-insensitively; a null
        /// sequence does nothing. Annotation categories of the active document are collected first,
        /// and any failure there is ignored so the names are still added.
        /// </summary>
        private void AddCategories(IEnumerable<string> names)
        {
            if (names == null) return;
            try
            {
                var doc = uiApplication?.ActiveUIDocument?.Document;
                if (doc != null) CollectAnnotationCategories(doc);
            }
            catch { }
            bool added = false;
            foreach (var n in names)
            {
                if (string.IsNullOrWhiteSpace(n)) continue;
                if (categoryItems.Any(x => string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase))) continue;
                categoryItems.Add(new CategoryItem { Name = n }); added = true;
            }
            // Only re-sorts when something was added; the sort produces a new list that replaces
            // the categoryItems reference.
            if (added) categoryItems = categoryItems.OrderBy(x => x.Name).ToList();
        }
        /// <summary>
        /// Returns the stored alignment for a column, or -1 when the column is null, fieldFormats
        /// is missing, the column has no entry, or the entry is null.
        /// </summary>
        private int GetAlignment(string column)
        {
            FieldFormat format;
            return column != null && fieldFormats != null && fieldFormats.TryGetValue(column, out format) && format != null ? format.Alignment : -1;
        }
        /// <summary>
        /// Collects the elements of a schedule; falls back to all elements of its category when the schedule yields none.
        /// </summary>
        private static List<Element> CollectScheduleElements(Document doc, ViewSchedule vs, out bool usedCategoryFallback)
        {
            // Set first so the out parameter is assigned on every return path.
            usedCategoryFallback = false;
            var elements = new List<Element>();
            var cid = vs.Definition != null ? vs.Definition.CategoryId : null;
            bool hasCat = cid != null && cid != ElementId.InvalidElementId;
            try
            {
                // Scoping the collector to the schedule view id returns the elements that view
                // shows; when the schedule has a valid category the result is narrowed to it.
                var collector = new FilteredElementCollector(doc, vs.Id).WhereElementIsNotElementType();
                if (hasCat) collector = collector.OfCategoryId(cid);
                elements = collector.ToElements().ToList();
            }
            catch { }
            // Without a category, link instances that appear in the view are removed so only real
            // elements remain.
            if (!hasCat && elements.Count > 0) elements = elements.Where(e => !(e is RevitLinkInstance)).ToList();
            if (elements.Count > 0) return elements;
            // The flag is set even when there is no category, in which case the returned list
            // stays empty; callers can tell the view itself produced nothing.
            usedCategoryFallback = true;
            try
            {
                // The document-wide collector ignores the schedule's own filters and returns every
                // instance of the category.
                if (hasCat)
                    elements = new FilteredElementCollector(doc).OfCategoryId(cid).WhereElementIsNotElementType().ToElements().ToList();
            }
            catch { }
            return elements;
        }
        private static int GetRowCount(ViewSchedule vs)
        {
            // Returns the number of rows in the body section, or 0 when the body is missing or
            // table access fails.
            try { var body = vs.GetTableData().GetSectionData(SectionType.Body); return body != null ? body.NumberOfRows : 0; }
            catch { return 0; }
        }
        private static bool IncludesLinkedFiles(ViewSchedule vs)
        {
            // False when the schedule has no definition or reading the flag throws.
            try { return vs.Definition != null && vs.Definition.IncludeLinkedFiles; }
            catch { return false; }
        }

        /// <summary>
        /// Collect rows from linked documents for the schedule's category, keeping the host link instance.
        /// </summary>
        private int AddScheduleElements(Document doc, ViewSchedule vs, List<string> catNames,
                                        HashSet<string> addedKeys, ScheduleFilterEvaluator evaluator)
        {
            // Walks every link returned by LinkTree.Collect and adds a row for each linked element
            // of the schedule's category that passes the phase gate and the evaluator. Rows are
            // keyed by link instance and element id, for example host 12345 and element 678 give
            // "12345|678"; addedKeys is shared with the caller, so an element is added once per
            // link instance but twice if two instances place the same link. An exception stops the
            // remaining links, but the count already added is still returned.
            int added = 0;
            try
            {
                var cid = vs.Definition != null ? vs.Definition.CategoryId : null;
                // Without a valid category no link is examined.
                if (cid == null || cid == ElementId.InvalidElementId) return 0;

                foreach (var link in QUANOVIO.Shared.LinkTree.Collect(doc, null))
                {
                    var linkDoc = link.Document;
                    if (linkDoc == null) continue;
                    var gate = GetRemappedGate(linkDoc);
                    // Closed worksets are recorded for each link before its elements are
                    // collected.
                    RecordClosedWorksets(linkDoc, link.Name);
                    long hostId = ToLong(link.HostInstanceId);
                    string linkName = link.Name;
                    var linkElements = FilterByPhase(gate, new FilteredElementCollector(linkDoc)
                        .OfCategoryId(cid).WhereElementIsNotElementType().ToElements(), linkName);
                    foreach (var elem in linkElements)
                    {
                        if (elem == null || !elem.IsValidObject) continue;
                        // A null evaluator means no filter conditions, so every element passes.
                        if (evaluator != null && !evaluator.Pass(elem)) continue;
                        string key = hostId + "|" + ToLong(elem.Id);
                        if (!addedKeys.Add(key)) continue;
                        // The category label is prefixed with the link marker and the row carries
                        // the host instance id and link name.
                        AddElementRow(elem, "🔗" + (elem.Category != null ? elem.Category.Name : string.Empty),
                                      hostId, true, catNames, linkName);
                        added++;
                    }
                }
            }
            catch { }
            return added;
        }
        private static void ApplyButtonBrush(System.Windows.Controls.Button button, bool on)
        {
            // A null button is ignored; otherwise one of the two shared static brushes is applied.
            if (button == null) return;
            button.Background = on ? activeButtonBrush : inactiveButtonBrush;
        }

        /// <summary>
        /// Reads profile configurations from the UTF-8 file set in reservationPlan, but only when
        /// the window is initialised and the load source is ProfileFile with a non-empty path. With
        /// no entry names every parsed config is returned; otherwise only configs whose names match
        /// case-insensitively, falling back to all configs if none match. Read or parse failures
        /// return null, which the caller treats as "use scheduleConfigs".
        /// </summary>
        private List<ScheduleConfig> LoadProfileConfigs()
        {
            if (!isInitialized) return null;
            if (reservationPlan.LoadSource != ReservationPlan.LoadSourceKind.ProfileFile) return null;
            string path = reservationPlan.LoadProfileFilePath;
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                var all = ScheduleConfigSerializer.Parse(text);
                if (all == null || all.Count == 0) return null;
                var names = reservationPlan.LoadProfileFileEntries;
                if (names == null || names.Count == 0) return all;
                var want = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
                var picked = all.Where(s => !string.IsNullOrEmpty(s.Name) && want.Contains(s.Name)).ToList();
                return picked.Count > 0 ? picked : all;
            }
            catch { return null; }
        }
        /// <summary>
        /// Uses the selected items of the MTO or regular category list; when nothing is selected,
        /// falls back to the distinct, non-blank values of the matching table's Category column, or
        /// an empty list if that table or column is missing.
        /// </summary>
        private List<string> GetCategoryNames(bool isMtoMode)
        {
            var names = isMtoMode
                ? mtoCategoryItems.Where(c => c.IsSelected).Select(c => c.Name).ToList()
                : categoryItems.Where(c => c.IsSelected).Select(c => c.Name).ToList();
            if (names.Count > 0) return names;
            var table = isMtoMode ? mtoTable : scheduleTable;
            if (table == null || !table.Columns.Contains("Category")) return names;
            return table.Rows.Cast<DataRow>()
                .Select(r => Convert.ToString(r["Category"]))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        /// <summary>
        /// MTO mode delegates to GetExportParameterNames; otherwise the parameter item names are
        /// used, or, if there are none, every table column except Selected and Category.
        /// </summary>
        private List<string> GetParameterNames(bool isMtoMode)
        {
            if (isMtoMode) return GetExportParameterNames();
            var names = parameterItems.Select(p => p.Name).ToList();
            if (names.Count > 0) return names;
            var table = scheduleTable;
            if (table == null) return names;
            return table.Columns.Cast<DataColumn>()
                .Select(c => c.ColumnName)
                .Where(n => n != "Selected" && n != "Category")
                .ToList();
        }
        private void OnCreateSchedulesClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var jobs = new List<GroupBucket>();
                // Profile mode needs an initialised plan, a Profile or ProfileFile source, and at
                // least one effective entry.
                bool profileMode = isInitialized
                           && (reservationPlan.LoadSource == ReservationPlan.LoadSourceKind.Profile
                               || reservationPlan.LoadSource == ReservationPlan.LoadSourceKind.ProfileFile)
                           && reservationPlan.EffectiveProfileEntries.Count > 0;
                // MTO mode comes from the plan in profile mode and from the active tab otherwise.
                bool isMtoMode = profileMode
                    ? reservationPlan.LoadIsMto
                    : IsLiveTabActive();
                // Outside profile mode the first job reflects the current UI selections, with
                // category names in IncludedNames and parameter names in ExcludedNames.
                if (!profileMode)
                    jobs.Add(new GroupBucket
                    {
                        Header = isMtoMode ? QUANOVIO.Shared.Lang.T("📘 MTO 다중 스케줄 파일", "📘 MTO multi schedule file") : QUANOVIO.Shared.Lang.T("📗 프로필 다중 스케줄 파일", "📗 Profile multi schedule file"),
                        Label = (isMtoMode ? "#MTO개 스케줄\n" : "#개 스케줄\n") + DateTime.Now.ToString("yy-MM-dd HH:mm:ss"),
                        IncludedNames = GetCategoryNames(isMtoMode),
                        ExcludedNames = GetParameterNames(isMtoMode)
                    });
                var fileConfigs = LoadProfileConfigs();
                // Configs loaded from the profile file take precedence over scheduleConfigs.
                var configs = fileConfigs ?? scheduleConfigs;
                // In profile mode only configs named in the effective entries are kept, compared
                // case-insensitively.
                if (profileMode && configs != null)
                {
                    var wanted = new HashSet<string>(reservationPlan.EffectiveProfileEntries, StringComparer.OrdinalIgnoreCase);
                    configs = configs.Where(sc => !string.IsNullOrEmpty(sc.Name) && wanted.Contains(sc.Name)).ToList();
                }
                if (configs != null)
                {
                    // Configs without a name never become jobs; null category lists become empty,
                    // and MTO parameter lists are merged with the default columns.
                    foreach (var sc in configs.Where(config => !string.IsNullOrEmpty(config.Name)))
                        jobs.Add(new GroupBucket
                        {
                            Header = sc.Name + "#" + (fileConfigs != null ? QUANOVIO.Shared.Lang.T("프로필", "Profile") : QUANOVIO.Shared.Lang.T("구버전", "Legacy")) + "변경사항",
                            Label = sc.Name,
                            IncludedNames = (isMtoMode ? sc.SelectedMtoCategories : sc.SelectedCategories) ?? new List<string>(),
                            ExcludedNames = isMtoMode ? MergeWithDefaultColumns(sc.SelectedMtoParameters) : (sc.SelectedParameters ?? new List<string>())
                        });
                }
                // Outside profile mode the UI job is always present, so this can only trigger in
                // profile mode when no config matched.
                if (jobs.Count == 0)
                {
                    Msg.Notify(this, QUANOVIO.Shared.Lang.T("불러올 스케줄이 선택되지 않았습니다.", "Please select at least one workbook to load."), QUANOVIO.Shared.Lang.T("알림", "Notice"));
                    return;
                }

                var allNames = isInitialized
                    ? reservationPlan.EffectiveProfileEntries
                    : new List<string>();

                // The callback runs after the user picks sources and does three steps in order:
                // clear via Button_Click_삭제, apply MtoTabFilter to the selection, then export it
                // to Excel.
                ShowSourceSelectionDialog(jobs, allNames, profileMode,
                    selected =>
                    {
                        Button_Click_삭제(null, null);
                        new MtoTabFilter { Owner = this, IsMaterialTakeoff = isMtoMode }.Apply(selected);
                        ExportLoadedSchedulesToExcel(selected);
                    });
            }
            catch (Exception ex) { ShowError(QUANOVIO.Shared.Lang.T("Excel 저장 대상 스케줄을 준비하다 문제가 발생했습니다.", "Failed to prepare workbooks for Excel save."), ex); }
        }
        private int CountCheckedRows()
        {
            int n = 0;
            // Counts only cells holding boolean true; DBNull or other values are not counted, and
            // a missing table or column gives 0.
            try { if (scheduleTable != null && scheduleTable.Columns.Contains("Selected")) foreach (DataRow r in scheduleTable.Rows) if (r["Selected"] is bool b && b) n++; } catch { }
            return n;
        }
        /// <summary>
        /// Asks for confirmation only when issueElements is non-empty; otherwise, and also when
        /// anything throws, it returns true so loading proceeds.
        /// </summary>
        private bool ConfirmLoad(List<CreateNativeScheduleHandler.ScheduleJob> jobs)
        {
            try
            {
                if (issueElements == null || issueElements.Count == 0) return true;
                int duplicateCount = scheduleTable != null ? scheduleTable.Rows.Count : 0;
                int needCount = EstimateElementCount(jobs);
                string msgBase;
                // An estimate of zero selects the shorter message without a load-target count.
                if (needCount <= 0)
                    msgBase = QUANOVIO.Shared.Lang.T($"Checked schedules: {duplicateCount}.", $"Checked {duplicateCount} duplicate item(s).");
                else
                    msgBase = QUANOVIO.Shared.Lang.T($"Checked duplicate items: {duplicateCount}, load targets: {needCount}.", $"Checked {duplicateCount} duplicate item(s), {needCount} schedule instance(s) to load.");
                var answer = Msg.Show(this, QUANOVIO.Shared.Lang.T(msgBase + "\nContinue?", msgBase + "\nDo you want to load Native Schedules now?"), QUANOVIO.Shared.Lang.T("복제 진행", "Load Native Schedules"), MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                return answer == MessageBoxResult.OK;
            }
            catch { }
            return true;
        }
        /// <summary>
        /// Estimate how many elements the pending jobs will cover
        /// (sum of element counts per target category).
        /// </summary>
        private int EstimateElementCount(List<CreateNativeScheduleHandler.ScheduleJob> jobs)
        {
            // Gathers distinct non-blank category names from all jobs case-insensitively, matches
            // them to document categories by name, and sums instance counts per category. For
            // example, jobs naming "Walls" and "walls" count wall instances once. A category whose
            // count fails is skipped, and any other failure returns 0.
            try
            {
                var doc = uiApplication?.ActiveUIDocument?.Document;
                if (doc == null || jobs == null) return 0;
                var catNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var j in jobs)
                    foreach (var cn in j.CategoryNames ?? new List<string>())
                        if (!string.IsNullOrWhiteSpace(cn)) catNames.Add(cn);
                if (catNames.Count == 0) return 0;
                var catIds = new List<ElementId>();
                foreach (Category cat in doc.Settings.Categories)
                {
                    if (cat == null) continue;
                    string cn = null;
                    // Reading a category name can throw; such categories are skipped.
                    try { cn = cat.Name; } catch { }
                    if (cn != null && catNames.Contains(cn)) catIds.Add(cat.Id);
                }
                if (catIds.Count == 0) return 0;
                int total = 0;
                foreach (var cid in catIds)
                {
                    try { total += new FilteredElementCollector(doc).OfCategoryId(cid).WhereElementIsNotElementType().GetElementCount(); }
                    catch { }
                }
                return total;
            }
            catch { return 0; }
        }
        /// <summary>
        /// Builds localised summary lines from the current state; conditional lines come first, and
        /// the last three are added whenever no exception occurs earlier.
        /// </summary>
        private List<string> BuildSummaryLines()
        {
            var items = new List<string>();
            try
            {
                if (issueElements != null && issueElements.Count > 0) items.Add(QUANOVIO.Shared.Lang.T("다중 스케줄 삭제 기능", "Multi-schedule delete"));
                if (ScopeIsView) items.Add(QUANOVIO.Shared.Lang.T("스케줄 행 상태 UI 변경", "Schedule row state UI changes"));
                int selected = CountCheckedRows();
                if (selected > 0) items.Add(QUANOVIO.Shared.Lang.T($"스케줄 {selected}개를 차례대로 복제", $"Load {selected} schedule(s) sequentially"));
                // A null filterRows list counts as zero conditions; only rows with usable values
                // are counted.
                int filterCond = (filterRows ?? new List<FilterRowModel>()).Count(row => row.HasUsableValues);
                if (filterCond > 0) items.Add(QUANOVIO.Shared.Lang.T($"부품 {filterCond}개 필터 조건 걸기", $"{filterCond} element filter condition(s) applied"));
                // An unset IsChecked counts as unchecked and adds the line.
                if (SelectAllCheckBox != null) if (!SelectAllCheckBox.IsChecked.GetValueOrDefault()) items.Add(QUANOVIO.Shared.Lang.T("검색 시 등급 필터(PA, PD, PT) 무시", "Ignore metadata filter while searching"));
                string where = GetSelectedPhaseLabel();
                // A non-negative LastUpdateTicks selects the line that includes the selected phase
                // label.
                items.Add(LastUpdateTicks >= 0L ? QUANOVIO.Shared.Lang.T("서브카테고리" + where + "로 가지고오기", "Load into subcategory " + where) : QUANOVIO.Shared.Lang.T("서브카테고리 변형 없이 가지고오기", "Load without a subcategory modifier"));
                items.Add(QUANOVIO.Shared.Lang.T("설계도서에 등재 / 미사용 부품 / 기구류외 등급 필터", "Design-book included / unused / non-equipment metadata filters"));
                items.Add(QUANOVIO.Shared.Lang.T("로그는 빈 문서에서만 기록됩니다", "Logs are written only in an empty document"));
            }
            catch { }
            return items;
        }
        /// <summary>
        /// Scans a log line by line and picks a single summary in priority order: the no-result
        /// message, then distinct new schedule names, then the summed instance count, else a
        /// generic note. For example, lines "3 instances" and "5 instances" give 8. A blank log
        /// returns an empty string.
        /// </summary>
        private static string BuildResultMessage(string log)
        {
            if (string.IsNullOrWhiteSpace(log)) return string.Empty;
            int instances = 0;
            var newScheduleNames = new List<string>();
            bool noSchedules = false;
            foreach (string raw in log.Split('\n'))
            {
                string t = raw.Trim();
                // The Korean pattern is tried first; the English one also matches "instances". A
                // line that matches is not checked for schedule markers.
                var m = System.Text.RegularExpressions.Regex.Match(t, "(\\d+)\\s*개의\\s*인스턴스");
                if (!m.Success) m = System.Text.RegularExpressions.Regex.Match(t, "(\\d+)\\s+instance");
                if (m.Success)
                {
                    int c;
                    if (int.TryParse(m.Groups[1].Value, out c)) instances += c;
                    continue;
                }
                int i = t.IndexOf("新規:", StringComparison.Ordinal);
                if (i < 0)
                {
                    i = t.IndexOf("New:", StringComparison.Ordinal);
                }
                // The name is the trimmed text after the marker's colon, so "Created New: Walls A"
                // yields "Walls A".
                if (i >= 0)
                {
                    string marker = t.Substring(i);
                    int colon = marker.IndexOf(':');
                    if (colon >= 0) newScheduleNames.Add(marker.Substring(colon + 1).Trim());
                    continue;
                }
                if (t.Contains("스케줄 생성 결과가 없습니다")) noSchedules = true;
            }
            if (noSchedules) return QUANOVIO.Shared.Lang.T("로드 결과 없음", "No schedule loaded");
            if (newScheduleNames.Count > 0)
                return QUANOVIO.Shared.Lang.T("새 스케줄: " + string.Join(", ", newScheduleNames.Distinct()), "New schedules: " + string.Join(", ", newScheduleNames.Distinct()));
            if (instances > 0)
                return QUANOVIO.Shared.Lang.T($"로드된 인스턴스 {instances}개", $"Loaded {instances} instance(s)");
            return QUANOVIO.Shared.Lang.T("결과 요약 없음", "No result summary");
        }
        /// <summary>
        /// Keep only the parameter results, errors and parameter/category detail of a log for the completion dialog.
        /// </summary>
        private static string ExtractRelevantLines(string log)
        {
            // A null or blank log is returned unchanged.
            if (string.IsNullOrWhiteSpace(log)) return log;
            var filtered = new List<string>();
            // A parameter-result header opens a block preceded by an empty line; following lines
            // are copied verbatim until the first blank line, which closes the block and is itself
            // dropped.
            bool inParamBlock = false;
            foreach (string raw in log.Split('\n'))
            {
                string line = raw.TrimEnd();
                string trimmed = line.TrimStart();
                if (trimmed.StartsWith("파라미터 결과"))
                {
                    inParamBlock = true;
                    filtered.Add(string.Empty);
                    filtered.Add(line);
                    continue;
                }
                if (inParamBlock)
                {
                    if (trimmed.Length == 0) { inParamBlock = false; continue; }
                    filtered.Add(line);
                    continue;
                }
                // Error lines are kept as they are; parameter-name, category and ParameterGroup
                // lines are kept trimmed with a bullet prefix.
                if (trimmed.StartsWith("[오류"))
                {
                    filtered.Add(line);
                    continue;
                }
                if (trimmed.Contains("파라미터 이름:"))
                {
                    filtered.Add("   • " + trimmed);
                    continue;
                }
                if (trimmed.Contains("카테고리:") || trimmed.Contains("ParameterGroup="))
                {
                    filtered.Add("   • " + trimmed);
                }
            }
            string joined = string.Join(Environment.NewLine, filtered).Trim();
            // If nothing was kept, the full log is returned instead of an empty message.
            if (!string.IsNullOrEmpty(joined)) return joined;
            return log;
        }
        /// <summary>
        /// Returns the job names that already exist as view names in the active document, compared
        /// case-insensitively, in job order and without repeats; any failure returns what was found
        /// so far.
        /// </summary>
        private List<string> GetMatchingViewNames(List<CreateNativeScheduleHandler.ScheduleJob> jobs)
        {
            var found = new List<string>();
            try
            {
                var doc = uiApplication.ActiveUIDocument?.Document;
                if (doc == null) return found;
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                    names.Add(GetViewName(v));
                foreach (var name in jobs.SelectMany(GetJobNames))
                    if (names.Contains(name) && !found.Contains(name)) found.Add(name);
            }
            catch { }
            return found;
        }
    }
}

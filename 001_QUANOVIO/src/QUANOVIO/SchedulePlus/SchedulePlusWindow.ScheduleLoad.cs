/*
 * Loads one or more Revit schedules into this window's grid. It first gathers the visible Instance
 * and ElementType field names from every schedule, then builds the parameter items and an empty
 * result table from those names. Rows come from a preload cache whose columns still match, or are
 * collected per schedule through a phase gate and a filter evaluator, with duplicates dropped by a
 * shared key set. After the grid is bound, ApplyFilterRows maps the chosen schedule's own filters
 * onto the toolbar filter rows. FindMatchingField, ResolveFieldName, GetFilterTypeLabel and
 * GetFilterValueText turn each filter into a field, condition and value. Both methods share the
 * filterSuspended flag, which stays set only while carried-over filters are shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using App.Failures;
using QUANOVIO.IssueRecord;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;
using Binding = System.Windows.Data.Binding;
using Strings = global::Resources.Strings;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : System.Windows.Window
    {
        // ════ INIT ═════════════════════════════════════════════════════════

        private void LoadSchedules(
            Document doc, List<ViewSchedule> schedules,
            bool keepConfig = false, string? selectedParam = null, bool skipLayoutSync = false)
        {
            // The phase helper is set up before the try block and kept alive through
            // pendingAction, so its RunPhaseCopy can run later against these same schedules.
            var phaseSplit = new PhaseSplitAction();
            phaseSplit.Owner = this;
            phaseSplit.Document = doc;
            phaseSplit.Schedules = schedules;
            try
            {
                var parameterLookup = new ParameterLookup2();
                // The finally block always clears the wait cursor, including on the early return
                // when no fields exist and when an exception is shown.
                Mouse.OverrideCursor = Cursors.Wait;
                SetMessage(Lang.T("載入欄位中...", "Loading fields..."));
                // Filtering stays off while the table is rebuilt. It is switched back on further
                // down only when no schedule filters are carried over.
                filterSuspended = true;

                // 1. collect ALL unique param names from ALL schedules
                var allParamNames = new List<string>();
                // Keys compare case-insensitively, and a column keeps the format from the first
                // schedule that supplies a non-default one.
                var columnFormats = new Dictionary<string, FormatOptions>(StringComparer.OrdinalIgnoreCase);
                // Holds the first ScheduleField seen for each name, so item formats can be read
                // later without walking the schedules again.
                var headerFields = new Dictionary<string, ScheduleField>(StringComparer.OrdinalIgnoreCase);
                // Counts fields whose type is neither Instance nor ElementType. Fields skipped
                // through IsHidden are not counted here.
                int hiddenFieldCount = 0;
                foreach (var schedule in schedules)
                {
                    var scheduleDefinition = schedule.Definition;
                    if (scheduleDefinition == null) continue;

                    for (int i = 0; i < scheduleDefinition.GetFieldCount(); i++)
                    {
                        ScheduleField field;
                        // A field that throws when read is skipped, so one bad field cannot stop
                        // the whole load.
                        try { field = scheduleDefinition.GetField(i); }
                        catch { continue; }
                        if (field == null) continue;
                        // Hidden fields are skipped; a failing IsHidden read keeps the field.
                        try { if (field.IsHidden) continue; } catch { }

                        // Only instance and type fields are used; all other kinds are counted.
                        if (field.FieldType != ScheduleFieldType.Instance
                            && field.FieldType != ScheduleFieldType.ElementType)
                        {
                            hiddenFieldCount++;
                            continue;
                        }

                        string? nm = null;
                        try { nm = field.GetName(); } catch { }
                        // Fields with a blank or unreadable name cannot become columns and are
                        // dropped.
                        if (string.IsNullOrWhiteSpace(nm)) continue;

                        // List.Contains compares case-sensitively, but the two dictionaries do
                        // not. If "Mark" and "MARK" both appear, both become columns, while
                        // headerFields and columnFormats keep only the first one's field.
                        if (!allParamNames.Contains(nm))
                        {
                            allParamNames.Add(nm);
                            if (!headerFields.ContainsKey(nm))
                                headerFields[nm] = field;
                            // Registers the name with the numeric value of its ParameterId. A
                            // registration failure does not block the column.
                            try { SchedulableFieldService.Register(nm, ElementIdHelper.GetValue(field.ParameterId)); }
                            catch { }

                            // Capture the column's format from the first schedule that has it.
                            try
                            {
                                var fo = field.GetFormatOptions();
                                // A UseDefault format follows the document's units, so nothing is
                                // captured for it.
                                if (fo != null && !fo.UseDefault
                                    && !columnFormats.ContainsKey(nm))
                                    columnFormats[nm] = fo;
                            }
                            catch { }
                        }
                    }
                }

                // With no usable field in any schedule, the user is notified and the existing
                // table and grid are left unchanged.
                if (allParamNames.Count == 0)
                {
                    QUANOVIO.Shared.Msg.Notify(this, Lang.T("所有排程均無可用欄位。", "No usable fields in any schedule."), Lang.T("無欄位", "No Fields"));
                    return;
                }

                // Puts the Strings.aNr() column first unless a schedule already supplied it, in
                // which case it keeps its own position.
                if (!allParamNames.Contains(Strings.aNr()))
                    allParamNames.Insert(0, Strings.aNr());

                // 2. build parameter items from param names
                parameterLookup.ParameterMap = new Dictionary<string, ParameterItem>(StringComparer.OrdinalIgnoreCase);
                // With keepConfig, earlier ParameterItem objects are reused by name so their
                // settings survive the reload. When names repeat, the first item wins.
                if (keepConfig)
                {
                    foreach (var prev in parameterItems ?? new List<ParameterItem>())
                    {
                        if (prev != null && !string.IsNullOrEmpty(prev.Name) && !parameterLookup.ParameterMap.ContainsKey(prev.Name))
                            parameterLookup.ParameterMap[prev.Name] = prev;
                    }
                }
                // parameterItems follows the order of allParamNames, including the inserted
                // leading column.
                parameterItems = allParamNames.Select(parameterLookup.GetParameter).ToList();
                // Formats are read from the schedule fields only on a fresh load. With keepConfig,
                // no item takes its format from here, including items that did not exist before.
                if (!keepConfig)
                {
                    foreach (var item in parameterItems)
                    {
                        if (item != null && item.Name != null
                            && headerFields.TryGetValue(item.Name, out var f))
                            item.Format = SchedUnits.ReadFieldFormat(f, item.Name);
                    }
                }
                parameterLookup.ExcludedNames = new HashSet<string>(allParamNames, StringComparer.OrdinalIgnoreCase);
                // The current selection is pruned through IsParameterAllowed against the new name
                // set before the lists and count are refreshed.
                selectedParameters = selectedParameters.Where(parameterLookup.IsParameterAllowed).ToList();
                RefreshSelectedParameters();
                RefreshAvailableParameters();
                UpdateSelectedCount();

                // 3. Reset issue-element ref so it re-resolves for the schedule's category.
                issueElements = null;
                SetControlsEnabled(true);
                SelectCategoriesFromSchedules(doc, schedules);
                // The table's columns come from allParamNames. This is the layout a cached table
                // has to match below.
                scheduleTable = CreateResultTable(allParamNames);
                formatOptionsByName = columnFormats;
                pendingAction = phaseSplit.RunPhaseCopy;
                // Blank view names are left out of scheduleNames.
                scheduleNames = schedules.Select(GetViewName).Where(n => !string.IsNullOrEmpty(n)).ToList();
                filtersPending = false;
                // The schedules list is never empty here, because an empty list yields no field
                // names and returns earlier.
                InitializeFromView(doc, schedules.FirstOrDefault());

                bool hasLinkedSchedules = schedules.Any(IncludesLinkedFiles);
                bool linksEnabled = false;
                // The links checkbox is only ever switched on here. linksEnabled records that this
                // load did it, so the summary can say so.
                if (hasLinkedSchedules && IncludeLinksCheck != null)
                {
                    if (IncludeLinksCheck.IsChecked != true)
                    {
                        IncludeLinksCheck.IsChecked = true;
                        linksEnabled = true;
                    }
                }
                // A single schedule never counts as differing. With more than one, each schedule
                // after the first is checked against the phase helper.
                bool phaseDiffers = schedules.Count > 1 && schedules.Skip(1).Any(phaseSplit.IsDifferentPhase);

                // 4. Read the rows, from the preload cache when it still matches.
                var seenKeys = new HashSet<string>();
                int elementRows = 0;
                int linkedRows = 0;
                int totalRows = 0;
                var unsupported = new List<string>();
                string scheduleKey = BuildScheduleKey(schedules, false, false);
                var preloaded = TakePreloaded(scheduleKey);
                bool fromPreload = false;
                // A cached table is used only when its columns equal the freshly built table's.
                // DataTable.Copy gives this window its own rows, so later edits leave the cached
                // table unchanged.
                if (preloaded != null && ColumnNamesMatch(preloaded.Table, scheduleTable))
                {
                    scheduleTable = preloaded.Table.Copy();
                    elementRows = preloaded.HostRows;
                    linkedRows = preloaded.LinkedRows;
                    totalRows = preloaded.TableRows;
                    fromPreload = true;
                }
                // On a cache hit, the unsupported list stays empty and the row counts come from
                // the cache.
                if (!fromPreload)
                {
                    foreach (var schedule in schedules)
                    {
                        // totalRows sums the schedules' own row counts, which is compared later
                        // with the rows actually loaded.
                        totalRows += GetRowCount(schedule);
                        var evaluator = ScheduleFilterEvaluator.Build(doc, schedule.Definition);
                        // Filter names the evaluator cannot handle are gathered once across all
                        // schedules for the summary.
                        foreach (string name in evaluator.Unsupported)
                        {
                            if (!unsupported.Contains(name))
                                unsupported.Add(name);
                        }
                        foreach (Element elem in CollectScheduleElements(doc, schedule, out bool needsFilter))
                        {
                            if (elem == null || !elem.IsValidObject) continue;
                            // When needsFilter is set, an element must pass both the phase gate
                            // and the schedule's filters before it gets a row.
                            if (needsFilter && !(PassesPhaseGate(elem) && evaluator.Pass(elem))) continue;
                            // HashSet.Add returns false for a key already seen, which skips the
                            // duplicate.
                            if (seenKeys.Add(Strings.BOm() + ToLong(elem.Id).ToString()))
                            {
                                AddElementRow(elem, elem.Category != null ? elem.Category.Name : Strings.p(), -1L, false, allParamNames, Strings.p());
                                elementRows++;
                            }
                        }
                        // Linked-file rows share the same key set and evaluator, and the returned
                        // count is added to linkedRows.
                        if (IncludesLinkedFiles(schedule))
                            linkedRows += AddScheduleElements(doc, schedule, allParamNames, seenKeys, evaluator);
                    }
                }
                // A freshly collected table is stored under the same key, so a later load of the
                // same schedules can reuse it.
                if (!fromPreload)
                    PreloadSchedule(scheduleKey, scheduleTable, elementRows, linkedRows, totalRows);

                // The snapshot is taken after the rows load but before any filter is applied, and
                // IsDirty is cleared together with it.
                snapshotTable = scheduleTable.Copy();
                selectedIds.Clear();
                IsDirty = false;
                // Setting ItemsSource to null first forces the grid to rebind to the new view.
                MainGrid.ItemsSource = null;
                MainGrid.ItemsSource = scheduleTable.DefaultView;
                RefreshSchedule(scheduleTable);

                // 5. Carry the schedule's own filters over to the toolbar filter rows.
                var definition = FindScheduleDefinition(schedules, selectedParam);
                int appliedFilters = ApplyFilterRows(doc, definition, out int skippedFilters);
                // When filters were carried over, the title shows their count and filtering stays
                // suspended, since ApplyFilterRows sets the flag again. Otherwise filtering
                // resumes at once and the grid is rebound.
                if (appliedFilters > 0)
                {
                    ParameterTitleText.Text = Lang.T(
                        $"{Strings.BON()}{appliedFilters}{Strings.BOn()}",
                        $"{Strings.BOO()}{appliedFilters}{Strings.BOo()}");
                    FilterResultCountText.Text = string.Empty;
                }
                else
                {
                    filterSuspended = false;
                    ApplyFilter(scheduleTable);
                    MainGrid.ItemsSource = null;
                    MainGrid.ItemsSource = scheduleTable.DefaultView;
                }
                // The count shown is every loaded row, host and linked, not the number left after
                // filtering.
                ShowFilteredCount(elementRows + linkedRows);
                UpdatePhaseBadge();
                ResetHeaderHeights();
                UpdateSummaries();
                tabControl.SelectedIndex = 0;
                UpdateUnsavedMarker();

                // The notice bar appears only when linked rows were loaded.
                if (linkedRows > 0)
                {
                    NoticeBorder.Visibility = System.Windows.Visibility.Visible;
                    NoticeText.Text = Lang.T(
                        $"{Strings.BiH()}{linkedRows.ToString(Strings.zJ())}{Strings.Tb()}",
                        $"{Strings.Bih()}{linkedRows.ToString(Strings.zJ())}");
                }
                else
                    NoticeBorder.Visibility = System.Windows.Visibility.Collapsed;

                // 6. Status summary
                string scopeLabel;
                // Several schedules are labelled by their count, and a single schedule by its
                // name.
                if (schedules.Count != 1)
                    scopeLabel = Lang.T(
                        $"{Strings.BeY()}{schedules.Count}{Strings.Tb()}",
                        $"{schedules.Count}{Strings.BOP()}");
                else
                    scopeLabel = Strings.Bv() + GetViewName(schedules[0]) + Strings.Bv();
                int rowCount = elementRows + linkedRows;

                string summary = Lang.T(
                    $"{Strings.afU()}{scopeLabel}{Strings.BOp()}{rowCount.ToString(Strings.zJ())}{Strings.BOQ()}{allParamNames.Count}{Strings.Tb()}",
                    $"{Strings.Bnd()}{scopeLabel}{Strings.Cu()}{rowCount.ToString(Strings.zJ())}{Strings.BOq()}{allParamNames.Count}{Strings.Beu()}");
                if (linkedRows > 0)
                    summary += Lang.T(
                        $"{Strings.Baj()}{linkedRows.ToString(Strings.zJ())}{Strings.aHv()}",
                        $"{Strings.BOR()}{linkedRows.ToString(Strings.zJ())}{Strings.ajK()}");
                if (fromPreload)
                    summary += Lang.T(Strings.BOr(), Strings.BOS());
                if (linksEnabled)
                    summary += Lang.T(Strings.BOs(), Strings.BOT());
                if (hiddenFieldCount > 0)
                    summary += Lang.T(
                        $"{Strings.BOt()}{hiddenFieldCount}{Strings.BjV()}",
                        $"{Strings.HG()}{hiddenFieldCount}{Strings.BOU()}");
                if (columnFormats.Count > 0)
                    summary += Lang.T(
                        $"{Strings.BOu()}{columnFormats.Count}{Strings.BOV()}",
                        $"{Strings.om()}{columnFormats.Count}{Strings.BOv()}");
                if (appliedFilters > 0)
                    summary += Lang.T(
                        $"{Strings.Bng()}{appliedFilters}{Strings.BnH()}",
                        $"{Strings.om()}{appliedFilters}{Strings.Bnh()}");
                if (skippedFilters > 0)
                    summary += Lang.T(
                        $"{Strings.BOW()}{skippedFilters}{Strings.BOw()}",
                        $"{Strings.agY()}{skippedFilters}{Strings.BOX()}");
                summary += BuildStatusSummary();
                if (phaseDiffers)
                    summary += Lang.T(Strings.BOx(), Strings.BOY());
                if (unsupported.Count > 0)
                    summary += Lang.T(
                        $"{Strings.BOW()}{unsupported.Count}{Strings.BOy()}{string.Join(Strings.Bz(), unsupported.Take(3))}{(unsupported.Count > 3 ? Strings.le() : Strings.p())}",
                        $"{Strings.agY()}{unsupported.Count}{Strings.BOZ()}{string.Join(Strings.Bz(), unsupported.Take(3))}{(unsupported.Count > 3 ? Strings.le() : Strings.p())}");

                // The pending name is the single view name, or the first three names joined, with
                // a marker added when more than three schedules are loaded.
                CommitPendingName(schedules.Count == 1
                    ? GetViewName(schedules[0])
                    : string.Join(Strings.ul(), schedules.Take(3).Select(GetViewName))
                      + (schedules.Count > 3 ? Strings.cs() : Strings.p()));
                summary += Lang.T(Strings.Bnj(), Strings.BnK());
                // Warns only when the loaded rows fall short by more than three. With totalRows
                // 100, 96 loaded rows warns (99 < 100), while 97 does not (100 < 100 is false).
                if (totalRows > 0 && rowCount + 3 < totalRows)
                    summary += Lang.T(
                        $"{Strings.BOz()}{totalRows.ToString(Strings.zJ())}{Strings.BoA()}",
                        $"{Strings.Boa()}{totalRows.ToString(Strings.zJ())}{Strings.BoB()}");
                SetMessage(summary);
            }
            catch (Exception ex)
            {
                // Any failure during the load is shown to the user. Whatever state was set before
                // the failure, such as filterSuspended, stays as it was.
                ShowError(Lang.T("讀取排程失敗", "Failed to load schedule"), ex);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Copies the schedule's filters into the existing toolbar filter rows and returns how many
        /// rows were filled. Filters that cannot be placed or resolved are counted in skipped. The
        /// optional resolver names fields first, and it is not passed by LoadSchedules.
        /// </summary>
        private int ApplyFilterRows(Document doc, ScheduleDefinition definition, out int skipped, Func<ScheduleField, string>? fieldNameResolver = null)
        {
            skipped = 0;
            // With nothing to map, it returns 0, leaves skipped at 0 and does not touch the rows.
            if (definition == null || filterRows == null || filterRows.Count == 0)
                return 0;

            IList<ScheduleFilter> filters;
            try { filters = definition.GetFilters(); }
            catch { return 0; }
            if (filters == null || filters.Count == 0)
                return 0;

            // Only the first row's field list is used for matching. Every row is then filled from
            // that same list.
            var availableFields = filterRows[0].AvailableFields ?? new List<string>();
            var resolved = new List<Tuple<string, string, string>>();
            foreach (var filter in filters)
            {
                // Once every toolbar row is taken, further filters count as skipped. With 3 rows
                // and 5 resolvable filters, it returns 3 and skipped is 2.
                if (resolved.Count >= filterRows.Count) { skipped++; continue; }
                if (filter == null) { skipped++; continue; }

                ScheduleField? field = null;
                try { field = definition.GetField(filter.FieldId); } catch { }
                if (field == null) { skipped++; continue; }

                // A field's name is tried in order: the resolver, then GetName, then the
                // parameter-based name from ResolveFieldName.
                string? name = fieldNameResolver != null ? fieldNameResolver(field) : null;
                if (string.IsNullOrWhiteSpace(name))
                {
                    try { name = field.GetName(); } catch { }
                }
                string? match = FindMatchingField(availableFields, name);
                if (match == null)
                {
                    string? resolvedName = null;
                    try { resolvedName = ResolveFieldName(doc, definition, field); } catch { }
                    match = FindMatchingField(availableFields, resolvedName);
                }
                if (match == null) { skipped++; continue; }

                string? condition = GetFilterTypeLabel(filter.FilterType);
                // Filter types with no toolbar operator label are skipped rather than shown with a
                // wrong condition.
                if (condition == null) { skipped++; continue; }

                resolved.Add(Tuple.Create(match, condition, GetFilterValueText(doc, field, filter)));
            }
            // When nothing resolved, the rows keep their current contents.
            if (resolved.Count == 0)
                return 0;

            // Every row is reset first, so rows past the resolved count do not keep stale field,
            // condition or value text.
            foreach (var row in filterRows)
            {
                row.SelectedField = Strings.adZ();
                row.SelectedCondition = FilterOperators.GetDefaultOperatorLabel();
                row.Value = string.Empty;
            }
            int applied = 0;
            foreach (var entry in resolved)
            {
                var row = filterRows[applied++];
                row.SelectedField = entry.Item1;
                row.SelectedCondition = entry.Item2;
                row.Value = entry.Item3;
            }
            // The rows are rebound so the item control picks up the changed values.
            FilterItems.ItemsSource = null;
            FilterItems.ItemsSource = filterRows;
            UpdateFilterCount();
            // At this point applied equals the resolved count, which is at least one, so filtering
            // is always left suspended.
            if (applied > 0)
                filterSuspended = true;
            return applied;
        }

        /// <summary>
        /// Returns the list's own spelling of the match, trying three passes in turn: an exact
        /// ordinal match, then a case-insensitive one, then a case-insensitive one after trimming
        /// both sides. For example, " Level " matches "level" only on the third pass, and "level"
        /// is returned.
        /// </summary>
        private static string? FindMatchingField(List<string> fields, string? name)
        {
            if (fields == null || fields.Count == 0 || string.IsNullOrWhiteSpace(name))
                return null;
            foreach (var candidate in fields)
            {
                if (string.Equals(candidate, name, StringComparison.Ordinal))
                    return candidate;
            }
            foreach (var candidate in fields)
            {
                if (string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            string trimmed = name.Trim();
            foreach (var candidate in fields)
            {
                // Null candidates are guarded here because they are trimmed. The first two passes
                // compare them directly.
                if (candidate != null && string.Equals(candidate.Trim(), trimmed, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Names a field through its parameter: first the parameter element's name, then the
        /// built-in label when the id's value is a defined BuiltInParameter. Any failure, or an
        /// invalid id, yields null.
        /// </summary>
        private static string? ResolveFieldName(Document doc, ScheduleDefinition definition, ScheduleField field)
        {
            if (doc == null || field == null)
                return null;
            try
            {
                ElementId paramId = field.ParameterId;
                if (paramId == null || paramId == ElementId.InvalidElementId)
                    return null;
                Element paramElem = doc.GetElement(paramId);
                if (paramElem != null && !string.IsNullOrWhiteSpace(paramElem.Name))
                    return paramElem.Name;
                // A parameter with no element behind it may still be built in, so the numeric id
                // value is cast and checked with Enum.IsDefined before its label is looked up.
                var builtIn = (BuiltInParameter)ElementIdHelper.GetValue(paramId);
                if (Enum.IsDefined(typeof(BuiltInParameter), builtIn))
                    return LabelUtils.GetLabelFor(builtIn);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Maps twelve ScheduleFilterType values to localized operator labels. Any other value
        /// returns null, which makes ApplyFilterRows skip that filter.
        /// </summary>
        private static string? GetFilterTypeLabel(ScheduleFilterType filterType)
        {
            switch (filterType)
            {
                case ScheduleFilterType.Equal:
                    return FilterOperators.GetLocalizedOperator(Strings.BbU());
                case ScheduleFilterType.NotEqual:
                    return FilterOperators.GetLocalizedOperator(Strings.Bbu());
                case ScheduleFilterType.Contains:
                    return FilterOperators.GetLocalizedOperator(Strings.BbV());
                case ScheduleFilterType.NotContains:
                    return FilterOperators.GetLocalizedOperator(Strings.Bbw());
                case ScheduleFilterType.BeginsWith:
                    return FilterOperators.GetLocalizedOperator(Strings.BbY());
                case ScheduleFilterType.EndsWith:
                    return FilterOperators.GetLocalizedOperator(Strings.Bbv());
                case ScheduleFilterType.GreaterThan:
                    return FilterOperators.GetLocalizedOperator(Strings.BbX());
                case ScheduleFilterType.GreaterThanOrEqual:
                    return FilterOperators.GetLocalizedOperator(Strings.BbZ());
                case ScheduleFilterType.LessThan:
                    return FilterOperators.GetLocalizedOperator(Strings.BbW());
                case ScheduleFilterType.LessThanOrEqual:
                    return FilterOperators.GetLocalizedOperator(Strings.Bbx());
                case ScheduleFilterType.HasValue:
                    return FilterOperators.GetLocalizedOperator(Strings.Bby());
                case ScheduleFilterType.HasNoValue:
                    return FilterOperators.GetLocalizedOperator(Strings.Bbz());
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads the filter value as text. String values are used as stored, and integers are
        /// written in invariant culture. Doubles are formatted through the field's units, falling
        /// back to an invariant format when that yields null. Element ids give the element's name.
        /// </summary>
        private static string GetFilterValueText(Document doc, ScheduleField field, ScheduleFilter filter)
        {
            try
            {
                if (filter.IsStringValue)
                    return filter.GetStringValue() ?? string.Empty;
                if (filter.IsIntegerValue)
                    return filter.GetIntegerValue().ToString(CultureInfo.InvariantCulture);
                if (filter.IsDoubleValue)
                {
                    double value = filter.GetDoubleValue();
                    return SchedUnits.FormatInternal(doc, field, value) ?? value.ToString(Strings.BoC(), CultureInfo.InvariantCulture);
                }
                if (filter.IsElementIdValue)
                {
                    ElementId id = filter.GetElementIdValue();
                    // An invalid or unknown id, or a null document, gives an empty value instead
                    // of failing.
                    Element? elem = doc != null && id != null && id != ElementId.InvalidElementId ? doc.GetElement(id) : null;
                    return elem != null ? PhaseGate.SafeName(elem) : string.Empty;
                }
            }
            catch { }
            // A filter whose value is none of these four kinds, or any exception while reading it,
            // yields an empty string.
            return string.Empty;
        }
    }
}

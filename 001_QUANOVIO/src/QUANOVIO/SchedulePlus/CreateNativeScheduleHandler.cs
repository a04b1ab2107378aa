// External event handler — runs on Revit's main thread.
// Builds a Revit ViewSchedule of Elements (or MaterialTakeoff) from the selected categories + parameters,
// applies the chosen sort field and row filters, and activates the new schedule.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Failures;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    /// <summary>
    /// This handler is configured through its properties before the external event is raised.
    /// Execute creates every requested schedule in one transaction and reports through OnComplete.
    /// </summary>
    public class CreateNativeScheduleHandler : IExternalEventHandler
    {
        public string ScheduleName { get; set; }
        public List<string> CategoryNames { get; set; } = new List<string>();
        // Friendly / localized names — resolved against the schedulable-field list.
        public List<string> FieldNames { get; set; } = new List<string>();
        public bool PerCategory { get; set; }
        public bool IsMaterialTakeoff { get; set; }
        public bool Itemized { get; set; } = true;          // one row per element (else grouped)
        public bool IncludeLinkedFiles { get; set; }        // applied only where Revit allows it
        public string SortField { get; set; }               // field to sort by (null = none)
        public bool SortAscending { get; set; } = true;
        // Row filters (all AND-ed). Field names resolve against the schedule's columns.
        public List<FilterSpec> Filters { get; set; } = new List<FilterSpec>();
        // Per-column format, keyed by the field name; applied right after each field is added.
        public Dictionary<string, FieldFormat> FieldFormats { get; set; } = new Dictionary<string, FieldFormat>();
        // Use the active project phase as the schedule's phase so phased parameters (Length, Area,
        // Volume, ...) compute instead of showing <Not Computed>. -1 = none / not applicable.
        public long PhaseId { get; set; } = -1;
        /// <summary>
        /// The phase filter is applied only when both PhaseId and this value are non-negative and
        /// the parameter is writable.
        /// </summary>
        public long PhaseFilterId { get; set; } = -1;
        // "Activate this schedule after create" — set from the create dialog's Activate checkbox.
        public bool ActivateAfterCreate { get; set; } = true;
        // Optional completion callback that receives the text to append to the schedule list /
        // status line and an error message (null on success; non-null keeps the window open).
        public Action<string, string> OnComplete { get; set; }

        // Batch: when non-null/non-empty these jobs drive the create instead of ScheduleName/CategoryNames/FieldNames/PerCategory.
        public List<ScheduleJob> Jobs { get; set; } = new List<ScheduleJob>();

        // What to do when a schedule with the target name already exists. Default Rename
        // auto-suffixes " (2)", " (3)", ... to the new schedule's name.
        public enum NameClash { Rename, Overwrite, Skip }
        /// <summary>
        /// In Overwrite mode, clashing views are closed or moved off before the transaction starts.
        /// </summary>
        public NameClash OnNameClash { get; set; } = NameClash.Rename;

        // Notes appended to the completion log after a successful create.
        public List<string> DiffNotes { get; set; } = new List<string>();

        // Schedule view ids created in the most recent Execute().
        private readonly List<ElementId> createdViews = new List<ElementId>();
        /// <summary>
        /// This exposes the same list that Execute fills, not a copy.
        /// </summary>
        public List<ElementId> CreatedViews => createdViews;

        /// <summary>One schedule to create (used by the batch flow).</summary>
        public class ScheduleJob
        {
            public string Name { get; set; }
            public List<string> CategoryNames { get; set; } = new List<string>();
            public List<string> FieldNames { get; set; } = new List<string>();
            public bool PerCategory { get; set; }  // split into one schedule per selected category
            public string SourceScheduleName { get; set; }  // the name used when the job has none
            public bool Filterable { get; set; }  // a field only a filter names is added hidden, so the filter applies
            public List<FilterSpec> Filters { get; set; } = new List<FilterSpec>();  // this job's own, after the handler's
            public bool RunAcf { get; set; }  // include linked files in this job's schedules
        }

        /// <summary>One element filter to apply: field name + operator key + value.</summary>
        public class FilterSpec
        {
            public string Field { get; set; }
            public string OpKey { get; set; }   // operator key normalized by FilterOperators.NormalizeOperator
            public string Value { get; set; }
        }

        public string GetName() => Lang.T(Lang.SPCreateHandler);

        public void Execute(UIApplication app)
        {
            Transaction tx = null;
            // The list is cleared each run, so it holds only the views created by this Execute.
            CreatedViews.Clear();
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                Document doc = uidoc?.Document;
                if (doc == null) { OnComplete?.Invoke(null, Lang.T(Lang.SPNoActiveProject)); return; }

                // Build the list of schedules to create: batch jobs if present, else the single-config fields.
                var jobs = (Jobs != null && Jobs.Count > 0)
                    ? Jobs.Where(j => j != null).ToList()
                    : new List<ScheduleJob> { new ScheduleJob { Name = ScheduleName, CategoryNames = CategoryNames ?? new List<string>(), FieldNames = FieldNames ?? new List<string>(), PerCategory = PerCategory } };
                // The create stops early only when every job has no fields. Jobs without fields
                // are skipped in the loop below.
                if (jobs.All(j => j.FieldNames == null || j.FieldNames.Count == 0)) { OnComplete?.Invoke(null, Lang.T(Lang.SPCreateNoFields)); return; }

                var sbLog = new StringBuilder();
                ViewSchedule lastOk = null;
                int okCount = 0;

                // For Overwrite, close clashing schedules that are open and move off an active one
                // BEFORE the create transaction starts, so they can be renamed aside and deleted in it.
                if (OnNameClash == NameClash.Overwrite)
                    PreemptOverwriteClashes(uidoc, doc, jobs, sbLog);

                // A single transaction covers every job. Failed schedules are deleted inside it,
                // and it commits if at least one schedule survives.
                tx = new Transaction(doc, Lang.T(Lang.SPCreateHandler));
                tx.Start();

                foreach (var job in jobs)
                {
                    var fields = job.FieldNames ?? new List<string>();
                    if (fields.Count == 0) continue;

                    var cats = new List<KeyValuePair<string, ElementId>>();
                    foreach (var n in (job.CategoryNames ?? new List<string>()))
                    {
                        var id = ResolveCategoryId(doc, n);
                        // Category names that do not resolve are dropped without a log entry.
                        if (id != null && id != ElementId.InvalidElementId) cats.Add(new KeyValuePair<string, ElementId>(n, id));
                    }

                    // A blank name falls back to the source schedule's name, then to the localized
                    // default, and other names are trimmed. PreemptOverwriteClashes derives names
                    // by the same rule, so the two must stay in sync.
                    var jobName = JobName(job);

                    // One schedule per category when asked; otherwise one multi-category schedule.
                    if (cats.Count == 0 || (cats.Count > 1 && !job.PerCategory))
                    {
                        // This branch also handles the case where no category name resolved. It
                        // then builds a multi-category schedule, which CreateOne skips for
                        // material takeoffs.
                        var sch = CreateOne(doc, ElementId.InvalidElementId, null, jobName, addCategoryField: true, fields, sbLog, job);
                        if (sch != null) { lastOk = sch; okCount++; CreatedViews.Add(sch.Id); }
                    }
                    else
                    {
                        foreach (var cat in cats)
                        {
                            // A single category keeps the job name. With several, the separator
                            // and category name are appended; PreemptOverwriteClashes builds the
                            // same form.
                            var sName = (cats.Count == 1) ? jobName : (jobName + Lang.T(Lang.SPCreateNameSuffix) + cat.Key);
                            var sch = CreateOne(doc, cat.Value, cat.Key, sName, addCategoryField: false, fields, sbLog, job);
                            if (sch != null) { lastOk = sch; okCount++; CreatedViews.Add(sch.Id); }
                        }
                    }
                }

                // If nothing was created the transaction is rolled back, and the per-schedule log
                // is appended to the error message.
                if (okCount == 0) { TxCheck.RollBackIfOpen(tx); OnComplete?.Invoke(null, Lang.T(Lang.SPCreateAllFailed) + sbLog); return; }

                // The commit comes before activation, so the new view exists when it is made the
                // active view. A failed activation does not turn the create into an error.
                TxCheck.CommitOrThrow(tx);

                if (ActivateAfterCreate && lastOk != null)
                {
                    try { uidoc.ActiveView = lastOk; } catch { }
                }

                if (DiffNotes != null && DiffNotes.Count > 0)
                {
                    sbLog.AppendLine();
                    sbLog.AppendLine(Lang.T(Lang.SPCreateDiffHeader));
                    foreach (var d in DiffNotes) sbLog.AppendLine(Lang.T(Lang.SPListEntryPrefix) + d);
                }

                // TrimEnd drops the trailing line break left by the last AppendLine.
                OnComplete?.Invoke(sbLog.ToString().TrimEnd(), null);   // no error => window closes
            }
            catch (Exception ex)
            {
                // The rollback happens only while the transaction is still Started. A transaction
                // that already committed is left alone.
                if (tx != null) { try { if (tx.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(tx); } catch { } }
                OnComplete?.Invoke(null, ex.Message);                    // error => window shows it and stays open
            }
            finally
            {
                // Dispose runs on every path, after any commit or rollback.
                try { tx?.Dispose(); } catch { }
            }
        }

        // Prepares schedules whose name collides with a new schedule's target name for overwrite.
        // Walks the same job/per-category expansion as Execute so the names line up with what gets
        // created. A victim could be open in a document window OR be the current active view — close
        // it / fall back to another view so it can later be deleted. Failures are swallowed.
        private void PreemptOverwriteClashes(UIDocument uidoc, Document doc,
            List<ScheduleJob> jobs, StringBuilder sbLog)
        {
            try
            {
                // The comparison is case-insensitive, like FindViewByNameExcluding and
                // UniqueNameAvoiding, so the same views count as clashes in all three.
                var targetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var job in jobs)
                {
                    var baseName = JobName(job);
                    var catNames = job.CategoryNames ?? new List<string>();
                    // This mirrors the naming in Execute: the suffixed names are used only with
                    // more than one category and PerCategory. A single category keeps the base
                    // name.
                    if (catNames.Count > 1 && job.PerCategory)
                    {
                        foreach (var catName in catNames) targetNames.Add(baseName + Lang.T(Lang.SPCreateNameSuffix) + catName);
                    }
                    else
                    {
                        targetNames.Add(baseName);
                    }
                }
                if (targetNames.Count == 0) return;

                var clashIds = new HashSet<ElementId>();
                View fallback = null;
                var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>();
                foreach (var view in views)
                {
                    // Templates are skipped, both as clashes and as fallbacks.
                    if (view == null || !view.IsValidObject || view.IsTemplate) continue;
                    var name = NameOrEmpty(view);
                    if (string.IsNullOrEmpty(name)) continue;
                    if (targetNames.Contains(name)) { clashIds.Add(view.Id); continue; }
                    // Non-clash view = fallback for the active view. Prefer a non-schedule view.
                    if (fallback == null || (fallback is ViewSchedule && !(view is ViewSchedule))) fallback = view;
                }
                if (clashIds.Count == 0) return;

                // The active view is moved to the fallback before closing, so the clashing view is
                // not the active one when it is closed.
                var active = uidoc.ActiveView;
                if (active != null && clashIds.Contains(active.Id))
                {
                    if (fallback == null)
                    {
                        // Edge case: every view in the doc is a clash. Log + skip.
                        sbLog.AppendLine(Lang.T(Lang.SPCreateNoNonClashFallback));
                        // Returning here also skips closing the other open clash views. The create
                        // still runs, and a schedule that cannot be deleted later is reported as
                        // left over.
                        return;
                    }
                    try { uidoc.ActiveView = fallback; } catch { }
                }

                int closed = 0;
                foreach (var uiView in uidoc.GetOpenUIViews())
                {
                    try
                    {
                        if (!clashIds.Contains(uiView.ViewId)) continue;
                        uiView.Close();
                        closed++;
                    }
                    catch { /* ignore close failures */ }
                }
                if (closed > 0) sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateClosedOpenViewsFmt), closed));
            }
            catch { /* failures fall through to the create's own error reporting */ }
        }

        private static string JobName(ScheduleJob job)
        {
            string name = string.IsNullOrWhiteSpace(job.Name) ? job.SourceScheduleName : job.Name;
            return string.IsNullOrWhiteSpace(name) ? Lang.T(Lang.SPCreateNewSchedule) : name.Trim();
        }

        private static string NameOrEmpty(Element d)
        {
            // This never throws: a null element, a null name or a failing Name getter all return
            // the Lang.EmptyString value.
            try { return (d == null) ? Lang.T(Lang.EmptyString) : (d.Name ?? Lang.T(Lang.EmptyString)); } catch { return Lang.T(Lang.EmptyString); }
        }

        private ViewSchedule CreateOne(Document doc, ElementId catId, string catLabel, string schName, bool addCategoryField, List<string> fieldNames, StringBuilder sbLog, ScheduleJob job)
        {
            // A material takeoff needs exactly one category. The multi-category case
            // (InvalidElementId) is logged and skipped.
            if (IsMaterialTakeoff)
            {
                if (catId == null || catId == ElementId.InvalidElementId)
                {
                    sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateMaterialSkipFmt), schName));
                    return null;
                }
            }

            ViewSchedule sch;
            // InvalidElementId creates a multi-category schedule.
            try { sch = IsMaterialTakeoff ? ViewSchedule.CreateMaterialTakeoff(doc, catId) : ViewSchedule.CreateSchedule(doc, catId); }
            catch (Exception ex) { sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateCreateFailedFmt), schName, ex.Message)); return null; }

            var def = sch.Definition;

            // Itemization applies to both kinds where supported.
            try { def.IsItemized = Itemized; } catch { }

            // This is set only when Revit reports that the schedule cannot include linked files,
            // and it selects the log message.
            bool linkedUnsupported = false;

            // Available fields, indexed three ways:
            //   namedAll       — by display name, and by kind-tagged key (ParamKey.Make)
            //   byParamId      — by parameter id value
            //   materialFields — material-quantity fields (by display name) for takeoffs
            var namedAll = new Dictionary<string, SchedulableField>(StringComparer.OrdinalIgnoreCase);
            var byParamId = new Dictionary<long, SchedulableField>();
            var materialFields = new List<KeyValuePair<string, SchedulableField>>();
            foreach (var sf in def.GetSchedulableFields())
            {
                string csv = null;
                try { csv = sf.GetName(doc); } catch { }
                // When two schedulable fields share a display name, the first one listed wins.
                if (!string.IsNullOrWhiteSpace(csv) && !namedAll.ContainsKey(csv)) namedAll[csv] = sf;

                try
                {
                    var k = KindOf(sf);
                    if (!string.IsNullOrWhiteSpace(csv) && k != ParamKind.Unknown)
                    {
                        var key = ParamKey.Make(csv, k);
                        if (!namedAll.ContainsKey(key)) namedAll[key] = sf;
                    }
                }
                catch { }

                try
                {
                    // Link-instance fields are collected alongside material quantities, so
                    // link-name keys can bind to either kind.
                    if (!string.IsNullOrWhiteSpace(csv)
                        && (sf.FieldType == ScheduleFieldType.MaterialQuantity || sf.FieldType == ScheduleFieldType.RevitLinkInstance))
                    {
                        materialFields.Add(new KeyValuePair<string, SchedulableField>(csv, sf));
                    }
                }
                catch { }

                // Ids are keyed by their raw value, and the first field per id wins. Built-in
                // parameters have negative values.
                try { var pid = sf.ParameterId; if (pid != null && pid != ElementId.InvalidElementId) { var v = ElementIdHelper.GetValue(pid); if (!byParamId.ContainsKey(v)) byParamId[v] = sf; } } catch { }
            }

            var added = new Dictionary<string, ScheduleFieldId>(StringComparer.OrdinalIgnoreCase);
            // Columns added, keyed by the requested field name, for the filter lookup.
            var addedSchedFields = new Dictionary<string, ScheduleField>(StringComparer.OrdinalIgnoreCase);
            var unresolved = new List<string>();
            int addedCount = 0;
            int unitsApplied = 0;
            var unitGaps = new List<string>();

            var ordered = fieldNames ?? new List<string>();
            foreach (var fn in ordered)
            {
                if (string.IsNullOrWhiteSpace(fn)) continue;
                SchedulableField sf;
                if (!ResolveSchedulableField(fn, namedAll, byParamId, materialFields, out sf)) { unresolved.Add(fn); continue; }
                try
                {
                    // Fields are added in the requested order, which sets the column order. A
                    // repeated name adds another column and is counted again, but only its first
                    // column is kept in added and addedSchedFields.
                    var sfAdded = def.AddField(sf);
                    addedCount++;
                    if (sfAdded != null && !added.ContainsKey(fn)) { added[fn] = sfAdded.FieldId; addedSchedFields[fn] = sfAdded; }
                    // Formats are looked up by the requested name, not by the resolved field's
                    // display name.
                    if (sfAdded != null && FieldFormats != null && FieldFormats.TryGetValue(fn, out var fmt) && fmt != null && !fmt.IsEmpty)
                    {
                        if (SchedUnits.ApplyToField(sfAdded, fmt)) unitsApplied++; else unitGaps.Add(fn);
                    }
                }
                catch { unresolved.Add(fn); }
            }

            // A schedule with no columns is deleted inside the open transaction, so it does not
            // survive when other jobs commit.
            if (addedCount == 0)
            {
                try { doc.Delete(sch.Id); } catch { }
                sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateNoFieldsMatchFmt), schName));
                ReportUnresolved(sbLog, unresolved, addCategoryField, catLabel);
                return null;
            }

            // Apply the final schedule name. Skip drops the new schedule; Overwrite renames the
            // colliding schedule aside (deleted below); the new schedule then takes the first free
            // name derived from the target.
            ViewSchedule oldCol = null;
            string targetNameOld = null;
            // The new schedule is excluded, since it already exists in the document under its
            // default name.
            var existing = FindViewByNameExcluding(doc, schName, sch.Id);
            if (existing != null)
            {
                if (OnNameClash == NameClash.Skip)
                {
                    // Cleanly drop the just-created schedule — the create still commits,
                    // just with whichever schedules survived.
                    try { doc.Delete(sch.Id); } catch { }
                    sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateSkippedNameClashFmt), schName));
                    return null;
                }
                if (OnNameClash == NameClash.Overwrite)
                {
                    // Only schedules are overwritten. Any other view with the name is kept, and
                    // the new schedule gets a suffixed name.
                    if (existing is ViewSchedule)
                    {
                        // The old schedule is renamed aside before the new one is named, because
                        // the new schedule cannot take a name that is still in use. The temporary
                        // name is itself made unique, so repeated overwrites do not collide.
                        var tmp = UniqueNameAvoiding(doc, schName + Lang.T(Lang.SPCreateOverwriteTempSuffix));
                        try
                        {
                            // If this rename fails, oldCol stays null. The old schedule is then
                            // kept, and the new one receives the next free " (N)" name.
                            existing.Name = tmp;
                            oldCol = existing as ViewSchedule;
                            targetNameOld = tmp;
                        }
                        catch (Exception ex)
                        {
                            sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateOverwriteFailedFmt), schName, ex.Message));
                        }
                    }
                    else
                    {
                        sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateOverwriteNonScheduleFmt), schName));
                    }
                }
            }

            // After a successful rename-aside the target name is free, so the new schedule gets
            // exactly schName. In Rename mode, with "Doors" and "Doors (2)" already present, it
            // becomes "Doors (3)".
            try { sch.Name = UniqueNameAvoiding(doc, schName); }
            catch { /* leave the default name */ }

            // Delete the renamed-aside old schedule now that the new one holds the target name.
            if (oldCol != null && targetNameOld != null)
            {
                bool oldDeleted = false;
                string oldDeleteNote = null;
                // Delete reports the ids it removed. An empty result counts as not deleted and is
                // logged as a leftover under its temporary name.
                try { var del = doc.Delete(oldCol.Id); oldDeleted = del != null && del.Count > 0; if (!oldDeleted) oldDeleteNote = Lang.T(Lang.SPCreateOldDeleteEmpty); }
                catch (Exception ex) { oldDeleteNote = ex.Message; }
                sbLog.AppendLine(oldDeleted
                    ? string.Format(Lang.T(Lang.SPCreateOverwriteDeletedFmt), schName)
                    : string.Format(Lang.T(Lang.SPCreateOverwriteLeftoverFmt), schName, targetNameOld, oldDeleteNote));
            }

            // The name is read back from the view, so the log shows the suffixed or default name
            // actually in use.
            sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateScheduleCreatedFmt), sch.Name, addedCount));
            ReportUnresolved(sbLog, unresolved, addCategoryField, catLabel);
            if (unitsApplied > 0) sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateUnitsAppliedFmt), unitsApplied));
            // At most six names are listed, without an ellipsis.
            if (unitGaps.Count > 0) sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateUnitGapsFmt), string.Join(Lang.T(Lang.SPListSeparator), unitGaps.Take(6))));

            // Sorting applies only when SortField equals a requested field name that was actually
            // added, compared case-insensitively. Otherwise it is silently ignored.
            if (!string.IsNullOrWhiteSpace(SortField) && added.ContainsKey(SortField))
            {
                try
                {
                    def.AddSortGroupField(new ScheduleSortGroupField(added[SortField], SortAscending ? ScheduleSortOrder.Ascending : ScheduleSortOrder.Descending));
                    sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateSortedFmt), SortField, SortAscending ? Lang.T(Lang.SPCreateEmpty) : Lang.T(Lang.SPColumnLineDescPrefix)));
                }
                catch { sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateSortFailedFmt), SortField)); }
            }

            if (!Itemized)
                sbLog.AppendLine(Lang.T(Lang.SPCreateGroupedNote));

            bool linkedEnabled = false;
            // A job can ask for linked files on its own.
            if (IncludeLinkedFiles || job.RunAcf)
            {
                // If linked files are already included, nothing is changed.
                linkedEnabled = IsLinkedFilesEnabled(def);
                if (!linkedEnabled)
                    linkedEnabled = TryEnableLinkedFilesProductionRule(def, ref linkedUnsupported);
                sbLog.AppendLine(linkedEnabled ? Lang.T(Lang.SPCreateLinkedViaField) :
                    (linkedUnsupported ? Lang.T(Lang.SPCreateLinkedViaRule) : Lang.T(Lang.SPCreateLinkedNote)));
            }

            // Row filters: the handler's, then the job's own.
            var filters = (Filters ?? new List<FilterSpec>()).Concat(job.Filters ?? new List<FilterSpec>()).ToList();
            int filtersApplied = 0;
            var filterIssues = new List<string>();
            var filtersSkippedLinked = new List<string>();
            // When filters exist but the definition cannot filter, all of them are skipped with
            // one note. CanFilter returns true if the call throws.
            if (filters.Count > 0 && !CanFilter(def))
            {
                sbLog.AppendLine(Lang.T(Lang.SPCreateFiltersUnsupported));
            }
            else
            {
                foreach (var spec in filters)
                {
                    if (spec == null || string.IsNullOrWhiteSpace(spec.Field)) continue;
                    // The column is looked up in three steps: by its title in the definition, then
                    // by the requested name of an added column, then through the alias row.
                    var field = FindScheduleFieldByName(def, spec.Field) ?? FindSchedAF(addedSchedFields, spec.Field);
                    if (field == null)
                        field = FindSchedFieldForFilter(def, spec.Field);
                    // A filterable job adds a field it filters on but does not list, hidden, so
                    // the filter can still apply.
                    if (field == null && job.Filterable)
                        field = AddHiddenField(def, spec.Field, namedAll, byParamId, materialFields);
                    if (field == null)
                    {
                        filterIssues.Add(spec.Field + Lang.T(Lang.SPCreateFilterFieldMissingSuffix));
                        continue;
                    }
                    ScheduleFilterType filterType;
                    if (!TryParseFilterType(spec.OpKey, out filterType))
                    {
                        filterIssues.Add(spec.Field + Lang.T(Lang.SPCreateFilterOpUnknownSuffix));
                    }
                    else if (linkedEnabled && !CanFilterByValue(def, field.FieldId) && !CanFilterBySubstring(def, field.FieldId))
                    {
                        // With linked files included, fields that can be filtered neither by value
                        // nor by substring are skipped rather than attempted.
                        filtersSkippedLinked.Add(spec.Field);
                    }
                    else
                    {
                        string reason;
                        if (TryAddFilter(doc, sch, def, field, filterType, spec.Value, out reason))
                            filtersApplied++;
                        else
                            filterIssues.Add(spec.Field + Lang.T(Lang.SPFilterDetailOpen) + DescribeField(def, field) + Lang.T(Lang.SPFilterDetailSeparator) + reason + Lang.T(Lang.SPUniqueNameSuffixClose));
                    }
                }
            }
            if (filtersApplied > 0)
                sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateFiltersAppliedFmt), filtersApplied));
            if (filtersSkippedLinked.Count > 0)
                sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateFiltersSkippedLinkedFmt), string.Join(Lang.T(Lang.SPListSeparator), filtersSkippedLinked)));
            if (filterIssues.Count > 0)
                sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateFiltersFailedFmt), string.Join(Lang.T(Lang.SPListSeparator), filterIssues)));

            // The phase is applied last, after fields, sort and filters are in place.
            ApplyPhaseFromState(sch, sbLog);
            return sch;
        }

        // Sets the new schedule's Phase (and optionally Phase filter) from PhaseId / PhaseFilterId, so
        // phased quantity fields compute. -1 leaves Revit's default untouched. Failures are logged,
        // never thrown.
        private void ApplyPhaseFromState(ViewSchedule sch, StringBuilder sbLog)
        {
            // PhaseFilterId is considered only when PhaseId is set.
            if (PhaseId < 0) return;
            try
            {
                var pPhase = sch.get_Parameter(BuiltInParameter.VIEW_PHASE);
                // If the phase parameter is read-only, the phase filter is not set either.
                if (pPhase == null || pPhase.IsReadOnly) { sbLog.AppendLine(Lang.T(Lang.SPCreatePhaseReadOnlyNote)); return; }
                pPhase.Set(QUANOVIO.IssueRecord.Utils.ElementIdHelper.Create(PhaseId));
                string msg = Lang.T(Lang.SPCreatePhaseOkMsg);
                if (PhaseFilterId >= 0)
                {
                    var pFilter = sch.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
                    if (pFilter != null && !pFilter.IsReadOnly)
                    {
                        pFilter.Set(QUANOVIO.IssueRecord.Utils.ElementIdHelper.Create(PhaseFilterId));
                        msg += Lang.T(Lang.SPCreateFilterSetSuffix);
                    }
                }
                sbLog.AppendLine(msg);
            }
            catch (Exception ex) { sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreatePhaseSetFailedFmt), ex.Message)); }
        }

        private static ParamKind KindOf(SchedulableField field)
        {
            try
            {
                if (field == null) return ParamKind.Unknown;
                var pid = field.ParameterId;
                if (pid == null || pid == ElementId.InvalidElementId) return ParamKind.Unknown;
                return ParamKey.KindOfParamId(ElementIdHelper.GetValue(pid));
            }
            catch { return ParamKind.Unknown; }
        }

        // Kind-tagged key: look up the bare name and accept it when its kind matches (or is unknown).
        private static bool TryTagFallback(string csv, Dictionary<string, SchedulableField> namedAll, out SchedulableField result)
        {
            result = null;
            var wanted = ParamKey.KindOfKey(csv);
            // Only keys that carry a kind tag use this fallback. Untagged keys fail here.
            if (wanted == ParamKind.Unknown) return false;
            if (!namedAll.TryGetValue(ParamKey.Bare(csv), out result))
            {
                result = null;
                return false;
            }
            var actual = KindOf(result);
            // A field whose own kind cannot be determined is accepted for any wanted kind.
            if (actual == ParamKind.Unknown || actual == wanted) return true;
            result = null;
            return false;
        }

        // Returns the SchedulableField for the given csv key. Regular schedules bind by name (then by
        // kind-tagged key). Material takeoffs map a few fixed keys to parameter ids, bind plain keys
        // by name, and match link-name keys against the material fields.
        private bool ResolveSchedulableField(string csv, Dictionary<string, SchedulableField> namedAll, Dictionary<long, SchedulableField> byParamId, List<KeyValuePair<string, SchedulableField>> materialFields, out SchedulableField result)
        {
            result = null;
            if (string.IsNullOrEmpty(csv)) return false;

            if (!IsMaterialTakeoff)
            {
                if (namedAll.TryGetValue(csv, out result)) return true;
                return TryTagFallback(csv, namedAll, out result);
            }

            long mapped = 0;
            // These three keys bind only through fixed parameter ids in byParamId. If that id is
            // not schedulable here, the key fails and is not retried by name.
            if (string.Equals(csv, Lang.T(Lang.SPFieldCategory), StringComparison.OrdinalIgnoreCase))  mapped = -1140355L;
            else if (csv.StartsWith(Lang.T(Lang.SPMaterialCategoryCsvKey), StringComparison.OrdinalIgnoreCase)) mapped = -1140360L;
            else if (csv.StartsWith(Lang.T(Lang.SPCountCsvKey), StringComparison.OrdinalIgnoreCase)) mapped = -1140361L;

            if (mapped != 0)
            {
                if (byParamId.TryGetValue(mapped, out result)) return true;
                result = null;
                return false;
            }

            if (!LinkName.Is(csv))
            {
                if (namedAll.TryGetValue(csv, out result)) return true;
                if (TryTagFallback(csv, namedAll, out result)) return true;
                result = null;
                return false;
            }

            // The kind tag is stripped, then the link prefix. An exact, case-insensitive match
            // against the material fields wins first. Otherwise the first field whose name ends
            // with the text wins, in GetSchedulableFields order.
            var render = LinkName.Strip(ParamKey.Bare(csv));
            if (materialFields != null)
            {
                foreach (var kv in materialFields)
                    if (string.Equals(kv.Key, render, StringComparison.OrdinalIgnoreCase)) { result = kv.Value; return true; }
                foreach (var kv in materialFields)
                    if (kv.Key != null && kv.Key.EndsWith(render, StringComparison.OrdinalIgnoreCase)) { result = kv.Value; return true; }
            }
            result = null;
            return false;
        }

        private ScheduleField AddHiddenField(ScheduleDefinition def, string name, Dictionary<string, SchedulableField> namedAll, Dictionary<long, SchedulableField> byParamId, List<KeyValuePair<string, SchedulableField>> materialFields)
        {
            if (!ResolveSchedulableField(name, namedAll, byParamId, materialFields, out var sf)) return null;
            try
            {
                var field = def.AddField(sf);
                field.IsHidden = true;
                return field;
            }
            catch { return null; }
        }

        private static void ReportUnresolved(StringBuilder sbLog, List<string> unresolved, bool allCategories, string catLabel)
        {
            if (unresolved == null || unresolved.Count == 0) return;
            // At most six names are shown. For example, 8 unresolved fields give the count 8, six
            // names and the ellipsis.
            sbLog.AppendLine(string.Format(Lang.T(Lang.SPCreateSkippedParamsFmt), unresolved.Count, string.Join(Lang.T(Lang.SPListSeparator), unresolved.Take(6)), unresolved.Count > 6 ? Lang.T(Lang.Ellipsis) : string.Empty));
            // allCategories is true for the multi-category schedule. A null catLabel falls back to
            // the localized text.
            sbLog.AppendLine(allCategories ? Lang.T(Lang.SPCreateMaterialFieldsNote) : string.Format(Lang.T(Lang.SPCreateNotOnCategoryNoteFmt), catLabel ?? Lang.T(Lang.AllTypeParameters)));
        }

        private static ScheduleField FindSchedAF(Dictionary<string, ScheduleField> map, string key)
            => (map != null && key != null && map.TryGetValue(key, out var v)) ? v : null;

        // ---- Filters -------------------------------------------------------------------
        // Matches the key against a fixed alias row and returns the first column of the
        // definition whose title is any name in that row.
        private static ScheduleField FindSchedFieldForFilter(ScheduleDefinition def, string csvKey)
        {
            if (def == null || string.IsNullOrWhiteSpace(csvKey)) return null;
            // There is a single alias row. Whichever entry matched the key, the candidates are
            // tried in row order, and the first column titled with any of them is returned.
            string[][] tagColumnAliases =
            {
                new[] { Lang.T(Lang.SPFieldLevel), Lang.T(Lang.SPFieldLevelName), Lang.T(Lang.SPFieldFamilyAndType), Lang.T(Lang.SPFieldFamilyAndTypeUsThenTypeName), Lang.T(Lang.SPFieldMark), Lang.T(Lang.SPFieldMarkUsItem), Lang.T(Lang.SPFieldMarkHost), Lang.T(Lang.SPFieldMarkReferenceLine), Lang.T(Lang.SPFieldMarkParameterMark), Lang.T(Lang.SPFieldProperTypeName) },
            };
            string[] aliasRow = null;
            foreach (var row in tagColumnAliases)
                foreach (var x in row)
                    if (string.Equals(x, csvKey, StringComparison.OrdinalIgnoreCase)) { aliasRow = row; break; }
            if (aliasRow == null) return null;
            foreach (var candidate in aliasRow)
            {
                var hit = FindScheduleFieldByName(def, candidate);
                if (hit != null) return hit;
            }
            return null;
        }

        // Short diagnostic description of a column: field type, hidden/calculated flags and
        // whether it can be filtered by value / substring.
        private static string DescribeField(ScheduleDefinition def, ScheduleField field)
        {
            var parts = new List<string>();
            try { parts.Add(field.FieldType.ToString()); } catch { }
            try { if (field.IsHidden) parts.Add(Lang.T(Lang.SPFieldHiddenTag)); } catch { }
            try { if (field.IsCalculatedField) parts.Add(Lang.T(Lang.SPFieldCalculatedTag)); } catch { }
            try { parts.Add(Lang.T(Lang.SPFieldByValuePrefix) + (CanFilterByValue(def, field.FieldId) ? Lang.T(Lang.SPYes) : Lang.T(Lang.SPNo))); } catch { }
            try { parts.Add(Lang.T(Lang.SPFieldBySubstringPrefix) + (CanFilterBySubstring(def, field.FieldId) ? Lang.T(Lang.SPYes) : Lang.T(Lang.SPNo))); } catch { }
            return string.Join(Lang.T(Lang.SPSpace), parts);
        }

        private static bool CanFilter(ScheduleDefinition def)
        {
            try { return def.CanFilter(); } catch { return true; }
        }

        private static ScheduleField FindScheduleFieldByName(ScheduleDefinition def, string wanted)
        {
            if (def == null || string.IsNullOrWhiteSpace(wanted)) return null;
            try
            {
                int n = def.GetFieldCount();
                for (int i = 0; i < n; i++)
                {
                    var f = def.GetField(i);
                    if (f == null) continue;
                    string nm = null;
                    try { nm = f.GetName(); } catch { }
                    if (string.Equals(nm, wanted, StringComparison.OrdinalIgnoreCase)) return f;
                }
            }
            catch { }
            return null;
        }

        // Adds one filter on the column. Value-less operators add directly; otherwise the value is
        // tried as a unit-converted number, an integer, a double, text and finally an element id
        // (looked up by name), keeping the last Revit error for the failure reason.
        private static bool TryAddFilter(Document doc, ViewSchedule sch, ScheduleDefinition def, ScheduleField field,
            ScheduleFilterType filterType, string value, out string failReason)
        {
            failReason = Lang.T(Lang.SPRowFilterRevitRejected);
            var fieldId = field.FieldId;
            if (IsValueless(filterType))
            {
                if (TryAddScheduleFilterToDefinition(def, new ScheduleFilter(fieldId, filterType))) return true;
                // For value-less operators, the reason shows whether the column supports existence
                // filters at all.
                failReason = CanFilterByParameterExistence(def, fieldId) ? Lang.T(Lang.SPRowFilterRevitRejected) : Lang.T(Lang.SPRowFilterNoParameterCheck);
                return false;
            }

            value = value ?? string.Empty;
            var culture = CultureInfo.InvariantCulture;
            var styles = NumberStyles.Any;
            string lastError = null;
            string error;

            double internalValue;
            // The order of these attempts matters. The unit-aware parse runs first so that a value
            // typed in display units is stored in internal units. Then int is tried before double,
            // then text, then an element id. Each attempt that Revit refuses moves on to the next,
            // and only the last error is kept.
            if (SchedUnits.TryParseToInternal(doc, field, value, out internalValue))
            {
                if (TryAddScheduleFilterToDefinition(def, new ScheduleFilter(fieldId, filterType, internalValue), out error)) return true;
                lastError = error ?? lastError;
            }

            int intValue;
            // Invariant culture with NumberStyles.Any treats a comma as a thousands separator. So
            // "1,5" parses as 15, and "1.5" fails as an int but succeeds as a double. "1.0" is
            // accepted as the int 1.
            if (int.TryParse(value, styles, culture, out intValue))
            {
                if (TryAddScheduleFilterToDefinition(def, new ScheduleFilter(fieldId, filterType, intValue), out error)) return true;
                lastError = error ?? lastError;
            }

            double doubleValue;
            if (double.TryParse(value, styles, culture, out doubleValue))
            {
                if (TryAddScheduleFilterToDefinition(def, new ScheduleFilter(fieldId, filterType, doubleValue), out error)) return true;
                lastError = error ?? lastError;
            }

            if (TryAddScheduleFilterToDefinition(def, new ScheduleFilter(fieldId, filterType, value), out error)) return true;
            lastError = error ?? lastError;

            // The schedule's own elements are searched first. If that finds nothing, the value is
            // looked up by name across levels, phases, materials and design options.
            ElementId elementValue = ResolveValueElementId(doc, sch, field, value) ?? FindAnyElementByName(doc, value);
            if (elementValue != null)
            {
                if (TryAddScheduleFilterToDefinition(def, new ScheduleFilter(fieldId, filterType, elementValue), out error)) return true;
                lastError = error ?? lastError;
            }

            // A more specific reason replaces the default only in these two cases. The last Revit
            // error is appended either way.
            if (!CanFilterByValue(def, fieldId) && !CanFilterBySubstring(def, fieldId))
                failReason = Lang.T(Lang.SPRowFilterNotFilterable);
            else if (elementValue == null && !IsNumericString(value))
                failReason = Lang.T(Lang.SPRowFilterValueNotFound);

            if (!string.IsNullOrWhiteSpace(lastError))
            {
                string detail = lastError.Replace(Lang.T(Lang.CarriageReturn), Lang.T(Lang.SPSpace)).Replace(Lang.T(Lang.LineFeed), Lang.T(Lang.SPSpace)).Trim();
                // The error text is flattened to one line and cut to 160 characters. A
                // 300-character error keeps its first 160 characters plus the ellipsis.
                if (detail.Length > 160) detail = detail.Substring(0, 160) + Lang.T(Lang.Ellipsis);
                failReason = failReason + Lang.T(Lang.SPFilterReasonSeparator) + detail;
            }
            return false;
        }

        // For filters on element IDs (Level, Phase, Material, Design option), scan the schedule's
        // elements, read the field's parameter and match the referenced element's name to the
        // friendly string. Revit's filter API needs an ElementId, not the rendered text.
        private static ElementId ResolveValueElementId(Document doc, ViewSchedule sch, ScheduleField sf, string friendly)
        {
            if (doc == null || sch == null || string.IsNullOrWhiteSpace(friendly)) return null;
            ElementId pid;
            try { pid = sf.ParameterId; } catch { return null; }
            if (pid == null || pid == ElementId.InvalidElementId) return null;

            try
            {
                long v = ElementIdHelper.GetValue(pid);
                // Negative parameter ids are built-in parameters and are read through
                // get_Parameter. Any other id becomes -1, which marks "no built-in", so those
                // parameters are found by scanning the element's parameters for the id.
                var bip = (BuiltInParameter)(v < 0 ? v : -1);
                int scanned = 0;
                // The view-scoped collector covers only elements in this schedule. Element types
                // are left out.
                foreach (Element el in new FilteredElementCollector(doc, sch.Id).WhereElementIsNotElementType())
                {
                    // The scan stops after 3000 elements. A value referenced only beyond that
                    // point resolves to null here, and the caller then falls back to
                    // FindAnyElementByName.
                    if (++scanned > 3000) break;
                    Autodesk.Revit.DB.Parameter p = null;
                    if ((long)bip != -1L)
                    {
                        try { p = el.get_Parameter(bip); } catch { }
                    }
                    if (p == null)
                    {
                        try { p = FindParamById(el, pid); } catch { }
                    }
                    if (p == null || p.StorageType != StorageType.ElementId) continue;

                    var refId = p.AsElementId();
                    if (refId == null || refId == ElementId.InvalidElementId) continue;

                    Element refEl = doc.GetElement(refId);
                    if (refEl == null) continue;
                    string name = null;
                    try { name = refEl.Name; } catch { }
                    // The first element whose referenced name matches wins. The comparison ignores
                    // case but, unlike FindAnyElementByName, does not trim.
                    if (string.Equals(name, friendly, StringComparison.OrdinalIgnoreCase))
                        return refId;
                }
            }
            catch { }

            return null;
        }

        // Resolve an Element.Parameter by its ElementId — Revit's API for built-ins is
        // awkward, so do the scan ourselves.
        private static Autodesk.Revit.DB.Parameter FindParamById(Element el, ElementId wantedId)
        {
            foreach (Autodesk.Revit.DB.Parameter p in el.Parameters)
            {
                if (p != null && p.Id == wantedId) return p;
            }
            return null;
        }

        private static bool IsNumericString(string s)
        {
            double _;
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
        }

        // Levels / Phases / Materials / Design options — anything resolvable by display name to an
        // ElementId. Falls back to no match if the name isn't found.
        private static ElementId FindAnyElementByName(Document doc, string friendly)
        {
            if (doc == null || string.IsNullOrWhiteSpace(friendly)) return null;
            string want = friendly.Trim();

            // The types are searched in this order, so a level wins over a phase, material or
            // design option with the same name.
            Type[] types = { typeof(Level), typeof(Phase), typeof(Material), typeof(DesignOption) };
            foreach (var t in types)
            {
                try
                {
                    foreach (Element e in new FilteredElementCollector(doc).OfClass(t))
                    {
                        if (e == null) continue;
                        string n = null; try { n = e.Name; } catch { }
                        if (!string.IsNullOrEmpty(n) && string.Equals(n.Trim(), want, StringComparison.OrdinalIgnoreCase)) return e.Id;
                    }
                }
                catch { }
            }
            return null;
        }

        private static bool TryAddScheduleFilterToDefinition(ScheduleDefinition def, ScheduleFilter pendingFilter)
        {
            string _;
            return TryAddScheduleFilterToDefinition(def, pendingFilter, out _);
        }

        private static bool TryAddScheduleFilterToDefinition(ScheduleDefinition def, ScheduleFilter pendingFilter, out string lastFailReason)
        {
            lastFailReason = null;
            int before;
            // AddFilter can return without throwing and still add nothing. The filter count is
            // compared before and after to detect that. A count of -1 means the count could not be
            // read, and then the add is treated as successful.
            try { before = def.GetFilters().Count; } catch { before = -1; }
            try { def.AddFilter(pendingFilter); }
            catch (Exception ex) { lastFailReason = ex.Message; return false; }
            // If reading the count afterwards throws, the add is treated as successful, because
            // AddFilter itself did not throw.
            try
            {
                if (before < 0 || def.GetFilters().Count > before) return true;
                lastFailReason = Lang.T(Lang.SPRowFilterRevitRejectedInternal);
                return false;
            }
            catch { return true; }
        }

        private static bool CanFilterByValue(ScheduleDefinition def, ScheduleFieldId fieldId)
        {
            // These wrappers return true when Revit throws, so a filter is still attempted rather
            // than ruled out.
            try { return def.CanFilterByValue(fieldId); } catch { return true; }
        }

        private static bool CanFilterBySubstring(ScheduleDefinition def, ScheduleFieldId fieldId)
        {
            try { return def.CanFilterBySubstring(fieldId); } catch { return true; }
        }

        private static bool CanFilterByParameterExistence(ScheduleDefinition def, ScheduleFieldId fieldId)
        {
            try { return def.CanFilterByParameterExistence(fieldId); } catch { return true; }
        }

        // Maps a normalized operator key to Revit's ScheduleFilterType.
        private static bool TryParseFilterType(string opKey, out ScheduleFilterType filterType)
        {
            // After normalization the key must equal one of the localized operator keys exactly.
            // Anything else, including null, is reported as an unknown operator.
            string op = FilterOperators.NormalizeOperator(opKey);
            if (op != null)
            {
                if (op == Lang.T(Lang.SPFilterOpEquals)) { filterType = ScheduleFilterType.Equal; return true; }
                if (op == Lang.T(Lang.SPFilterOpNotEquals)) { filterType = ScheduleFilterType.NotEqual; return true; }
                if (op == Lang.T(Lang.SPFilterOpContains)) { filterType = ScheduleFilterType.Contains; return true; }
                if (op == Lang.T(Lang.SPFilterOpNotContains)) { filterType = ScheduleFilterType.NotContains; return true; }
                if (op == Lang.T(Lang.SPFilterOpStartsWith)) { filterType = ScheduleFilterType.BeginsWith; return true; }
                if (op == Lang.T(Lang.SPFilterOpEndsWith)) { filterType = ScheduleFilterType.EndsWith; return true; }
                if (op == Lang.T(Lang.SPFilterOpGreaterThan)) { filterType = ScheduleFilterType.GreaterThan; return true; }
                if (op == Lang.T(Lang.SPFilterOpLessThan)) { filterType = ScheduleFilterType.LessThan; return true; }
                if (op == Lang.T(Lang.SPFilterOpGreaterOrEqual)) { filterType = ScheduleFilterType.GreaterThanOrEqual; return true; }
                if (op == Lang.T(Lang.SPFilterOpLessOrEqual)) { filterType = ScheduleFilterType.LessThanOrEqual; return true; }
                if (op == Lang.T(Lang.SPFilterOpIsEmpty)) { filterType = ScheduleFilterType.HasNoValue; return true; }
                if (op == Lang.T(Lang.SPFilterOpIsNotEmpty)) { filterType = ScheduleFilterType.HasValue; return true; }
            }
            filterType = default;
            return false;
        }

        private static bool IsValueless(ScheduleFilterType filterType)
        {
            return filterType == ScheduleFilterType.HasValue || filterType == ScheduleFilterType.HasNoValue;
        }

        // Category by (localized) display name; InvalidElementId when not found.
        private static ElementId ResolveCategoryId(Document doc, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return ElementId.InvalidElementId;
            try
            {
                // The first category with a matching name wins, compared case-insensitively.
                foreach (Category cat in doc.Settings.Categories)
                {
                    if (cat != null && string.Equals(cat.Name, name, StringComparison.OrdinalIgnoreCase)) return cat.Id;
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        // Turns on "Include elements in links" where the definition allows it. Sets the ref flag
        // when Revit reports that the schedule cannot include linked files.
        private static bool TryEnableLinkedFilesProductionRule(ScheduleDefinition def, ref bool exposed)
        {
            try
            {
                if (def == null) return false;
                if (def.IncludeLinkedFiles) return true;
                // The flag is set only here, which lets the caller tell "cannot include links"
                // apart from other failures.
                if (!def.CanIncludeLinkedFiles()) { exposed = true; return false; }
                def.IncludeLinkedFiles = true;
                // The property is read back, so a setting Revit did not keep reports false.
                return def.IncludeLinkedFiles;
            }
            catch { return false; }
        }

        private static bool IsLinkedFilesEnabled(ScheduleDefinition def)
        {
            try { return def != null && def.IncludeLinkedFiles; } catch { return false; }
        }

        // First view (other than excludeId) whose name equals the given name, ignoring case.
        private static View FindViewByNameExcluding(Document doc, string name, ElementId excludeId)
        {
            if (doc == null || string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                {
                    if (v == null || v.Id == excludeId) continue;
                    string n = null; try { n = v.Name; } catch { }
                    if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return v;
                }
            }
            catch { }
            return null;
        }

        // The desired name if no view uses it, else the first free " (N)" variant.
        private static string UniqueNameAvoiding(Document doc, string desired)
        {
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every view, templates included, is collected, so a template's name also counts as
            // taken.
            try { foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()) { try { existing.Add(v.Name); } catch { } } } catch { }
            if (!existing.Contains(desired)) return desired;
            // Suffixes 2 through 998 are tried; for example, "Doors" and "Doors (2)" being taken
            // gives "Doors (3)". If all are taken, a short random tag is appended instead.
            for (int i = 2; i < 999; i++) { var cand = desired + Lang.T(Lang.SPUniqueNameSuffixOpen) + i.ToString() + Lang.T(Lang.SPUniqueNameSuffixClose); if (!existing.Contains(cand)) return cand; }
            return desired + Lang.T(Lang.SPCreateNameSuffix) + Guid.NewGuid().ToString(Lang.T(Lang.D36Format)).Substring(0, 4);
        }
    }
}

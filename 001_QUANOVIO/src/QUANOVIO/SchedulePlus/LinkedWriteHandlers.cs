/*
 * Writes edited schedule rows into other Revit documents from inside Revit external events.
 * ApplyToLinkedRevitHandler groups the link-flagged rows by file path and drops rows whose columns
 * all still match the baseline. It adds the copy link's target files, then opens, writes, saves
 * and closes each file while HostSwap may close the host. DeliveryPushHandler either scans files
 * for worksets or pushes its Pairs into the host or local files. Both write cells through
 * LinkedWrite.WriteRows, which uses one transaction per document, and report failures as (row,
 * column name) pairs in a list the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Failures;
using QUANOVIO.CopyParameter.Models;
using QUANOVIO.CopyParameter.Services;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    /// <summary>
    /// Writes the schedule's linked rows back into their link files (opened, written, saved and closed),
    /// by the host writer's rules: its columns (material columns in MTO mode), its baseline match and its
    /// material path. Files the copy link targets get the copied parameters first.
    /// </summary>
    public class ApplyToLinkedRevitHandler : IExternalEventHandler
    {
        public bool IsMtoMode { get; set; }
        public string MtoMatIdColumn { get; set; }
        public DataTable ScheduleData { get; set; }
        public List<string> ParameterNames { get; set; }
        public bool SyncMode { get; set; }
        public HostCloseMode CloseHost { get; set; }
        public CopyParamLinkResult CopyLink { get; set; }
        public DataTable OriginalData { get; set; }
        public bool SkipUnchanged { get; set; } = true;
        /// <summary>
        /// Holds one (row, column name) entry for each cell that could not be written, and one
        /// (row, path column) entry for each row whose file was not found.
        /// </summary>
        public readonly List<KeyValuePair<DataRow, string>> FailedCells = new List<KeyValuePair<DataRow, string>>();
        /// <summary>
        /// Counts failed cells, summed over every written file.
        /// </summary>
        public int LastFailed { get; private set; }
        /// <summary>
        /// Counts files that were not found or not saved.
        /// </summary>
        public int LastUnsaved { get; private set; }
        /// <summary>
        /// Counts rows dropped because every column matched the baseline.
        /// </summary>
        public int LastSkipped { get; private set; }
        /// <summary>
        /// Invoked from the outer finally, so it also runs after the early returns and after a
        /// failed host swap.
        /// </summary>
        public Action OnFinally;

        public void Execute(UIApplication app)
        {
            // Reset first, so an early return reports zeros instead of the previous run's results.
            LastFailed = 0; LastUnsaved = 0; LastSkipped = 0;
            FailedCells.Clear();
            try
            {
                Document host = app.ActiveUIDocument?.Document;
                if (host == null || ScheduleData == null || ParameterNames == null) return;
                string linkColumn = Resources.Strings.aww();
                string pathColumn = Resources.Strings.aXC();
                if (!ScheduleData.Columns.Contains(linkColumn) || !ScheduleData.Columns.Contains(pathColumn)) return;
                List<ParameterColumn> columns = ParameterColumn.BuildParameterColumns(ScheduleData, ParameterNames, null, IsMtoMode);
                // As in the host writer, no usable baseline makes every cell count as changed.
                RowMatcher baseline = SkipUnchanged ? RowMatcher.Build(OriginalData, IsMtoMode, MtoMatIdColumn) : null;
                // Paths are grouped case-insensitively, so two rows whose paths differ only in
                // letter case share one open.
                var files = new Dictionary<string, List<DataRow>>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow row in ScheduleData.Rows)
                {
                    // A row is taken only when its link cell holds a boxed true and its path cell
                    // holds a nonempty string; false or DBNull skips it.
                    if ((row[linkColumn] as bool?) != true || !(row[pathColumn] is string path) || path.Length == 0) continue;
                    // The entry is created before the skip check, so a file whose rows are all
                    // unchanged still appears with an empty list and is passed over later unless
                    // it is a copy target.
                    if (!files.TryGetValue(path, out var rows)) files[path] = rows = new List<DataRow>();
                    // Example: with three columns and a baseline matching two of them, the row is
                    // kept; only when all three match is it counted as skipped.
                    if (baseline != null && columns.All(c => baseline.MatchesParameter(row, c))) LastSkipped++;
                    else rows.Add(row);
                }
                // The copy link's target files are handled even without edited rows.
                if (CopyLink != null)
                    foreach (var target in CopyLink.Targets)
                        if (!string.IsNullOrWhiteSpace(target.FullPath) && !files.ContainsKey(target.FullPath)) files[target.FullPath] = new List<DataRow>();
                // The copy link's parameters are defined from the host, so their shared-parameter
                // scope is built before the host may be closed.
                CopyParamService.SharedFileScope scope = null;
                if (CopyLink != null && CopyLink.Plans.Count > 0)
                {
                    CopyParamService.CaptureGroups(host, CopyLink.Plans);
                    // The scope is disposed in the inner finally, after every file has been
                    // handled, so scope.File stays usable for each target.
                    scope = new CopyParamService.SharedFileScope(app.Application, host, CopyLink.Plans);
                }
                HostSwap swap = null;
                try
                {
                    // Begin may close the host according to CloseHost. An error message aborts
                    // before any file is opened, and the finally still ends a swap that was
                    // returned.
                    swap = HostSwap.Begin(app, host, CloseHost, out string swapError);
                    if (swapError != null) throw new InvalidOperationException(swapError);
                    foreach (var file in files)
                    {
                        // A target of a copy link with no plans is not a copy target, so with no
                        // edited rows it is skipped at the next line.
                        bool copyTarget = CopyLink != null && CopyLink.Plans.Count > 0 && CopyLink.IsTarget(file.Key);
                        if (file.Value.Count == 0 && !copyTarget) continue;
                        Document target = File.Exists(file.Key) ? app.Application.OpenDocumentFile(file.Key) : null;
                        // A file that does not exist counts as one unsaved file, and each of its
                        // rows is marked failed on the path column rather than cell by cell.
                        if (target == null) { LastUnsaved++; foreach (DataRow r in file.Value) FailedCells.Add(new KeyValuePair<DataRow, string>(r, pathColumn)); continue; }
                        // Parameters are copied before the row write, so the write's parameter
                        // lookup already finds them.
                        if (copyTarget && scope?.File != null) CopyParamService.ApplyTo(target, scope.File, CopyLink.Plans, CopyLink.Mode);
                        // MTO mode passes the material id column, which routes material columns to
                        // materials. skipBlank is false here, so blank cells are handed to the
                        // writer as well.
                        LastFailed += LinkedWrite.WriteRows(target, file.Value, columns, IsMtoMode ? MtoMatIdColumn : null, baseline, false, FailedCells);
                        // SaveAndClose closes the file even when the save throws.
                        if (!LinkedWrite.SaveAndClose(target, SyncMode)) LastUnsaved++;
                    }
                }
                finally
                {
                    // Runs even when a file write throws, and ends the swap before the
                    // shared-parameter scope is disposed.
                    if (swap != null) HostSwap.End(app, ref swap);
                    scope?.Dispose();
                }
            }
            finally { OnFinally?.Invoke(); }
        }

        public string GetName() => nameof(ApplyToLinkedRevitHandler);
    }

    /// <summary>
    /// Delivery: scans the chosen local files for their worksets, or pushes the schedule's rows
    /// into each matched file (backup first, then write, save and close).
    /// </summary>
    public class DeliveryPushHandler : IExternalEventHandler
    {
        /// <summary>
        /// One destination and its rows. IsHost targets the active document; otherwise LocalPath is
        /// backed up and opened.
        /// </summary>
        public sealed class Pair
        {
            public string LinkName;
            public string LinkPath;
            public string LocalPath;
            public List<DataRow> Rows = new List<DataRow>();
            public long AnyLinkInstId;
            public bool IsHost;
        }

        /// <summary>
        /// Receives the workset name counts and the number of paths that were scanned.
        /// </summary>
        public Action<Dictionary<string, int>, int> OnWorksets;
        public List<string> ScanPaths;
        public HashSet<string> SkipWorksets;
        public DataTable Data;
        public List<string> ParameterNames;
        public List<Pair> Pairs;
        public bool SaveAndClose;
        public bool SyncCentral;
        /// <summary>0 none, 1 copy of the file, 2 copy into a dated folder.</summary>
        public int BackupMode;
        public bool SkipBlank;
        public string OutDir;
        public CopyParamLinkResult CopyLink;
        public Action<string> OnDone;

        public void Execute(UIApplication app)
        {
            // A pending scan takes precedence. ScanPaths is cleared first, so the next raise of
            // the event pushes rows instead of scanning again.
            if (ScanPaths != null && OnWorksets != null)
            {
                List<string> paths = ScanPaths;
                ScanPaths = null;
                OnWorksets(ScanWorksets(app, paths), paths.Count);
                return;
            }
            int files = 0, failed = 0, unsaved = 0;
            var failures = new List<KeyValuePair<DataRow, string>>();
            // A null Pairs writes nothing and reports zero for every count.
            foreach (Pair pair in Pairs ?? new List<Pair>())
            {
                try
                {
                    // A host pair with no active document falls back to opening its LocalPath,
                    // like any other pair.
                    Document target = pair.IsHost ? app.ActiveUIDocument?.Document : null;
                    if (target == null)
                    {
                        if (string.IsNullOrEmpty(pair.LocalPath) || !File.Exists(pair.LocalPath)) { unsaved++; continue; }
                        // The backup is taken before the file is opened, so the copy holds the
                        // file as it was before the write.
                        Backup(pair.LocalPath);
                        target = app.Application.OpenDocumentFile(pair.LocalPath);
                    }
                    if (target == null) { unsaved++; continue; }
                    // Columns are rebuilt for each pair. With no material id column and no
                    // baseline, every column of every row is written, filtered only by SkipBlank.
                    failed += LinkedWrite.WriteRows(target, pair.Rows, ParameterColumn.BuildParameterColumns(Data, ParameterNames, null, false), null, null, SkipBlank, failures);
                    files++;
                    // The active document of a host pair is never saved or closed here; it stays
                    // open with its transaction committed.
                    if (SaveAndClose && !pair.IsHost && !LinkedWrite.SaveAndClose(target, SyncCentral)) unsaved++;
                }
                catch { unsaved++; }
            }
            // The failed figure counts cells, not files. Example: two written files with one bad
            // cell each report "2 file(s) written, 2 failed, 0 not saved".
            OnDone?.Invoke(Lang.T(files + "개 파일 기입, 실패 " + failed + ", 저장 안 됨 " + unsaved,
                                  files + " file(s) written, " + failed + " failed, " + unsaved + " not saved"));
        }

        /// <summary>
        /// Each user workset adds one to its name's count. Example: two workshared files that each
        /// have a workset with the same name give that name a count of 2. A file that fails to open
        /// is passed over.
        /// </summary>
        private Dictionary<string, int> ScanWorksets(UIApplication app, List<string> paths)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths)
            {
                Document doc = null;
                try
                {
                    doc = app.Application.OpenDocumentFile(path);
                    // The continue still runs the finally, so a file that is not workshared is
                    // closed without saving.
                    if (doc == null || !doc.IsWorkshared) continue;
                    foreach (Workset workset in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
                        counts[workset.Name] = counts.TryGetValue(workset.Name, out int n) ? n + 1 : 1;
                }
                catch { }
                finally { try { doc?.Close(false); } catch { } }
            }
            return counts;
        }

        /// <summary>
        /// Mode 1 overwrites an earlier copy of the same name in OutDir. Mode 2 puts the copy in a
        /// new folder named by date and time to the second. Any nonzero mode other than 2 acts as
        /// mode 1, and an empty OutDir skips the backup.
        /// </summary>
        private void Backup(string path)
        {
            if (BackupMode == 0 || string.IsNullOrEmpty(OutDir)) return;
            string dir = BackupMode == 2 ? Path.Combine(OutDir, DateTime.Now.ToString("yyyyMMdd_HHmmss")) : OutDir;
            Directory.CreateDirectory(dir);
            File.Copy(path, Path.Combine(dir, Path.GetFileName(path)), true);
        }

        public string GetName() => nameof(DeliveryPushHandler);
    }

    /// <summary>The row writes both handlers share, by the host writer's rules (ApplyToRevitHandler).</summary>
    internal static class LinkedWrite
    {
        /// <summary>
        /// Writes each row's cells onto the element its id column names, or, for a material column,
        /// onto the material matIdColumn names. Cells the baseline holds unchanged are left alone.
        /// Returns the failed cells' count.
        /// </summary>
        public static int WriteRows(Document target, List<DataRow> rows, List<ParameterColumn> columns, string matIdColumn, RowMatcher baseline, bool skipBlank, List<KeyValuePair<DataRow, string>> failures)
        {
            string idColumn = Resources.Strings.awW();
            var writer = new ParameterWriter { TargetDocument = target, TargetUnits = target.GetUnits() };
            var inst = new ParameterCache();
            var type = new ParameterCache();
            foreach (ParameterColumn column in columns)
                if (column.IsLinked) type.Add(column.ParameterName); else inst.Add(column.ParameterName);
            // Rows that share a material id look it up once; a null lookup result is cached as
            // well.
            var materials = new Dictionary<long, Material>();
            int failed = 0;
            void Fail(DataRow row, ParameterColumn column) { failed++; failures.Add(new KeyValuePair<DataRow, string>(row, column.ColumnName)); }
            // All rows share one transaction, which commits even when cells fail. An exception
            // leaves it uncommitted, so disposal rolls back the whole document's writes.
            using (var tx = new Transaction(target, nameof(LinkedWrite)))
            {
                tx.Start();
                foreach (DataRow row in rows)
                {
                    // A row without an element id is skipped entirely and records no failure.
                    if (!row.Table.Columns.Contains(idColumn) || row[idColumn] == DBNull.Value) continue;
                    Element element = target.GetElement(new ElementId(Convert.ToInt64(row[idColumn])));
                    Material material = null;
                    if (matIdColumn != null)
                    {
                        // In MTO mode a row without a material id is skipped, as the host writer does.
                        if (!row.Table.Columns.Contains(matIdColumn) || row[matIdColumn] == DBNull.Value) continue;
                        long matId = Convert.ToInt64(row[matIdColumn]);
                        if (!materials.TryGetValue(matId, out material)) materials[matId] = material = target.GetElement(new ElementId(matId)) as Material;
                    }
                    // Parameters are matched once per row, not once per cell.
                    Dictionary<string, Parameter> instParameters = element != null ? inst.MatchParameters(element) : null;
                    Dictionary<string, Parameter> typeParameters = material != null ? type.MatchParameters(material) : null;
                    foreach (ParameterColumn column in columns)
                    {
                        // The baseline is checked per cell, so a kept row writes only its changed
                        // cells.
                        if (baseline != null && baseline.MatchesParameter(row, column)) continue;
                        object cell = row[column.ColumnIndex];
                        string value = cell == null || cell == DBNull.Value ? string.Empty : Convert.ToString(cell);
                        if (skipBlank && string.IsNullOrWhiteSpace(value)) continue;
                        // A row whose element and material are both gone fails every edited cell.
                        if (element == null && material == null) { Fail(row, column); continue; }
                        // Material columns write to the material and all others to the element.
                        Element owner = column.IsLinked ? material : element;
                        // A material column on a row with an element but no material, or the
                        // reverse, is skipped silently and not counted as failed.
                        if (owner == null) continue;
                        Parameter parameter = null;
                        (column.IsLinked ? typeParameters : instParameters)?.TryGetValue(column.ParameterName, out parameter);
                        // The fallback lookup by bare name applies only outside MTO mode and only
                        // to keys that are not user parameters.
                        if (parameter == null && matIdColumn == null && ParamKey.KindOfKey(column.ParameterName) != ParamKind.User)
                            parameter = SchedulableFieldService.GetParameter(owner, ParamKey.Bare(column.ParameterName));
                        if (parameter == null || parameter.IsReadOnly) { Fail(row, column); continue; }
                        // A failed set is not counted when the cell text equals the string that
                        // Resources.Strings.SH returns.
                        if (!writer.TrySetValue(parameter, value) && value != Resources.Strings.SH()) Fail(row, column);
                    }
                }
                tx.Commit();
            }
            return failed;
        }

        /// <summary>Saves (or syncs a workshared file) and closes; false when the save fails.</summary>
        public static bool SaveAndClose(Document doc, bool sync)
        {
            try
            {
                // A sync request on a file that is not workshared falls through to a plain Save.
                if (sync && doc.IsWorkshared) doc.SynchronizeWithCentral(new TransactWithCentralOptions(), new SynchronizeWithCentralOptions());
                else doc.Save();
                doc.Close(false);
                return true;
            }
            catch { try { doc.Close(false); } catch { } return false; }
        }
    }
}

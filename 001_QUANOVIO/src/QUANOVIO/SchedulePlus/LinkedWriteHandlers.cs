using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Failures;
using QUANOVIO.CopyParameter.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    /// <summary>Writes the schedule's linked rows back into their link files (opened, written, saved and closed).</summary>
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
        public readonly List<KeyValuePair<DataRow, string>> FailedCells = new List<KeyValuePair<DataRow, string>>();
        public int LastFailed { get; private set; }
        public int LastUnsaved { get; private set; }
        public int LastSkipped { get; private set; }
        public Action OnFinally;

        public void Execute(UIApplication app)
        {
            LastFailed = 0; LastUnsaved = 0; LastSkipped = 0;
            FailedCells.Clear();
            try
            {
                Document host = app.ActiveUIDocument?.Document;
                if (host == null || ScheduleData == null || ParameterNames == null) return;
                string linkColumn = Resources.Strings.aww();
                string pathColumn = "_LinkDocPath";
                if (!ScheduleData.Columns.Contains(linkColumn) || !ScheduleData.Columns.Contains(pathColumn)) return;
                var groups = ScheduleData.Rows.Cast<DataRow>()
                    .Where(r => (r[linkColumn] as bool?) == true && r[pathColumn] is string p && p.Length > 0)
                    .GroupBy(r => (string)r[pathColumn], StringComparer.OrdinalIgnoreCase);
                HostSwap swap = HostSwap.Begin(app, host, CloseHost, out string swapError);
                if (swapError != null) throw new InvalidOperationException(swapError);
                try
                {
                    foreach (var group in groups)
                    {
                        List<DataRow> rows = group.Where(r => !SkipUnchanged || LinkedWrite.Changed(r, OriginalData, ParameterNames)).ToList();
                        LastSkipped += group.Count() - rows.Count;
                        if (rows.Count == 0) continue;
                        Document target = File.Exists(group.Key) ? app.Application.OpenDocumentFile(group.Key) : null;
                        if (target == null) { LastUnsaved++; foreach (DataRow r in rows) FailedCells.Add(new KeyValuePair<DataRow, string>(r, pathColumn)); continue; }
                        LastFailed += LinkedWrite.WriteRows(target, rows, ParameterNames, true, FailedCells);
                        if (!LinkedWrite.SaveAndClose(target, SyncMode)) LastUnsaved++;
                    }
                }
                finally { if (swap != null) HostSwap.End(app, ref swap); }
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
        public sealed class Pair
        {
            public string LinkName;
            public string LinkPath;
            public string LocalPath;
            public List<DataRow> Rows = new List<DataRow>();
            public long AnyLinkInstId;
            public bool IsHost;
        }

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
            if (ScanPaths != null && OnWorksets != null)
            {
                List<string> paths = ScanPaths;
                ScanPaths = null;
                OnWorksets(ScanWorksets(app, paths), paths.Count);
                return;
            }
            int files = 0, failed = 0, unsaved = 0;
            var failures = new List<KeyValuePair<DataRow, string>>();
            foreach (Pair pair in Pairs ?? new List<Pair>())
            {
                try
                {
                    Document target = pair.IsHost ? app.ActiveUIDocument?.Document : null;
                    if (target == null)
                    {
                        if (string.IsNullOrEmpty(pair.LocalPath) || !File.Exists(pair.LocalPath)) { unsaved++; continue; }
                        Backup(pair.LocalPath);
                        target = app.Application.OpenDocumentFile(pair.LocalPath);
                    }
                    if (target == null) { unsaved++; continue; }
                    failed += LinkedWrite.WriteRows(target, pair.Rows, ParameterNames ?? new List<string>(), SkipBlank, failures);
                    files++;
                    if (SaveAndClose && !pair.IsHost && !LinkedWrite.SaveAndClose(target, SyncCentral)) unsaved++;
                }
                catch { unsaved++; }
            }
            OnDone?.Invoke(Lang.T(files + "개 파일 기입, 실패 " + failed + ", 저장 안 됨 " + unsaved,
                                  files + " file(s) written, " + failed + " failed, " + unsaved + " not saved"));
        }

        private Dictionary<string, int> ScanWorksets(UIApplication app, List<string> paths)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths)
            {
                Document doc = null;
                try
                {
                    doc = app.Application.OpenDocumentFile(path);
                    if (doc == null || !doc.IsWorkshared) continue;
                    foreach (Workset workset in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
                        counts[workset.Name] = counts.TryGetValue(workset.Name, out int n) ? n + 1 : 1;
                }
                catch { }
                finally { try { doc?.Close(false); } catch { } }
            }
            return counts;
        }

        private void Backup(string path)
        {
            if (BackupMode == 0 || string.IsNullOrEmpty(OutDir)) return;
            string dir = BackupMode == 2 ? Path.Combine(OutDir, DateTime.Now.ToString("yyyyMMdd_HHmmss")) : OutDir;
            Directory.CreateDirectory(dir);
            File.Copy(path, Path.Combine(dir, Path.GetFileName(path)), true);
        }

        public string GetName() => nameof(DeliveryPushHandler);
    }

    /// <summary>The row writes both handlers share.</summary>
    internal static class LinkedWrite
    {
        /// <summary>Writes each row's named cells onto the element its id column names; returns the failed cells' count.</summary>
        public static int WriteRows(Document target, List<DataRow> rows, List<string> names, bool skipBlank, List<KeyValuePair<DataRow, string>> failures)
        {
            string idColumn = Resources.Strings.awW();
            var writer = new ParameterWriter { TargetDocument = target, TargetUnits = target.GetUnits() };
            int failed = 0;
            using (var tx = new Transaction(target, nameof(LinkedWrite)))
            {
                tx.Start();
                foreach (DataRow row in rows)
                {
                    if (!row.Table.Columns.Contains(idColumn) || row[idColumn] == DBNull.Value) continue;
                    Element element = target.GetElement(new ElementId(Convert.ToInt64(row[idColumn])));
                    foreach (string name in names.Where(row.Table.Columns.Contains))
                    {
                        string value = row[name] == DBNull.Value ? string.Empty : Convert.ToString(row[name]);
                        if (skipBlank && string.IsNullOrWhiteSpace(value)) continue;
                        Parameter parameter = element == null ? null : writer.FindParameter(element, name);
                        if (parameter == null || !writer.TrySetValue(parameter, value)) { failed++; failures.Add(new KeyValuePair<DataRow, string>(row, name)); }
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
                if (sync && doc.IsWorkshared) doc.SynchronizeWithCentral(new TransactWithCentralOptions(), new SynchronizeWithCentralOptions());
                else doc.Save();
                doc.Close(false);
                return true;
            }
            catch { try { doc.Close(false); } catch { } return false; }
        }

        /// <summary>True when any named cell differs from the same row of the original table.</summary>
        public static bool Changed(DataRow row, DataTable original, List<string> names)
        {
            int index = row.Table.Rows.IndexOf(row);
            if (original == null || index < 0 || index >= original.Rows.Count) return true;
            DataRow before = original.Rows[index];
            return names.Any(n => row.Table.Columns.Contains(n) && original.Columns.Contains(n)
                && !string.Equals(Convert.ToString(row[n]), Convert.ToString(before[n]), StringComparison.Ordinal));
        }
    }
}

/*
 * Splits Revit ceilings into pieces along a set of cutting solids and replaces each source ceiling
 * with those pieces, handling one ceiling per Execute call of an external event. The first call of
 * a run takes its solids from ProvidedSolids, from grid cells built from SourceGridCurves, or from
 * the mass elements of TargetLink, and queues the ids of TargetCeilings. Each later call dequeues
 * one id and first tries DivideOne, which splits a ceiling whose sketch holds several separate
 * outlines; the new ceilings go back into the queue so the solids can cut them later. When
 * DivideOne does not split, DivideOneByIntersectingSolids cuts the ceiling instead. Finish reports
 * the counters through OnCompleted and keeps the CSV rows in _csvRows and in a log file, where
 * ExportCsvTo reads them until ResetCsvData clears both. Most transactions attach
 * FailureWarningPreprocessor through CreateFailureOptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using QUANOVIO.DivideCeiling.Models;
using Strings = Resources.Strings;

namespace QUANOVIO.DivideCeiling.Events
{
    /// <summary>
    /// Divides the selected ceilings by grid cells or by mass solids, one ceiling per Execute call.
    /// </summary>
    public class ExecuteDivideCeilingHandler : IExternalEventHandler
    {
        /// <summary>
        /// Diagnostic log file under the user's roaming application data folder. Its directory is
        /// created when a run starts, before the first line of that run is logged.
        /// </summary>
        private static readonly string LogFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Strings.cg(), Strings.bsg());

        /// <summary>
        /// Lives in the same folder as LogFilePath. SaveCsvLog rewrites this file with all rows in
        /// _csvRows after every run that produced rows, so a handler with empty _csvRows still sees
        /// earlier rows through HasCsvData and ExportCsvTo.
        /// </summary>
        private static readonly string CsvLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Strings.cg(), Strings.bSM());

        /// <summary>
        /// Read from the source ceiling and written to every new ceiling by
        /// CreateCeilingFromCurveLoops. It is also in CopySkipParameters, so the generic parameter
        /// copy does not write it a second time.
        /// </summary>
        private const BuiltInParameter HeightOffsetParameter = (BuiltInParameter)(-1002300);

        /// <summary>
        /// Parameters that are not copied from the source ceiling to the new pieces.
        /// </summary>
        private static readonly HashSet<BuiltInParameter> CopySkipParameters = new HashSet<BuiltInParameter>
        {
            (BuiltInParameter)(-1002050),
            (BuiltInParameter)(-1001952),
            (BuiltInParameter)(-1001352),
            HeightOffsetParameter,
            (BuiltInParameter)(-1001954),
            BuiltInParameter.PHASE_CREATED,
            BuiltInParameter.PHASE_DEMOLISHED,
            (BuiltInParameter)(-1002100)
        };

        /// <summary>
        /// A null _queue is the idle state. DoExecute sets up a run only then, and both Finish and
        /// the error path in Execute put it back to null. During a run it holds the ceiling ids
        /// still to handle, including pieces that DivideOne enqueues.
        /// </summary>
        private Queue<ElementId> _queue;
        /// <summary>
        /// Cutting solids for the current run. They are chosen once when the run starts and shared
        /// by every ceiling in it.
        /// </summary>
        private List<Solid> _solids;
        /// <summary>
        /// Rows from the current run only; Finish appends them to _csvRows.
        /// </summary>
        private List<CsvRow> _dividedInfo;
        /// <summary>
        /// Ceilings replaced by pieces. A ceiling counts once, whether DivideOne or the solid cut
        /// split it.
        /// </summary>
        private int _divided;
        /// <summary>
        /// Ceilings that DivideOneByIntersectingSolids left unchanged because it returned 0.
        /// </summary>
        private int _skipped;
        /// <summary>
        /// Ids that no longer resolve to a Ceiling, negative return codes and exceptions while
        /// dividing.
        /// </summary>
        private int _errors;
        /// <summary>
        /// Total number of ids the run has queued. It starts at the number of target ceilings and
        /// grows by one for each piece DivideOne enqueues, so progress is measured against a total
        /// that can rise during the run.
        /// </summary>
        private int _totalDone;

        /// <summary>
        /// Rows kept across runs of this handler; only ResetCsvData replaces the list.
        /// </summary>
        private List<CsvRow> _csvRows = new List<CsvRow>();

        /// <summary>
        /// Appends one timestamped line to LogFilePath, and only when DiagLog.Enabled is true. IO
        /// failures are swallowed, so logging never interrupts a division.
        /// </summary>
        private static void Log(string e)
        {
            if (!DiagLog.Enabled) { return; }
            try
            {
                string f = $"{Strings.r()}{DateTime.Now.ToString(Strings.bDC())}{Strings.XQ()}{e}";
                File.AppendAllText(LogFilePath, f + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// When an exception is given, its type name and message are appended to the text before it
        /// is logged with an extra prefix.
        /// </summary>
        private static void LogError(string e, Exception f = null)
        {
            string g = f == null ? e : $"{e}{Strings.aUM()}{f.GetType().Name}{Strings.oZ()}{f.Message}";
            Log(Strings.bDc() + g);
        }

        public List<CeilingData> TargetCeilings { get; set; }

        public LinkInstanceData TargetLink { get; set; }

        public List<Solid> ProvidedSolids { get; set; }

        public List<Curve> SourceGridCurves { get; set; }

        public Action<string> OnCompleted { get; set; }

        public Action<string> OnError { get; set; }

        public Action<string> OnProgress { get; set; }

        public ExternalEvent SelfEvent { get; set; }

        public bool ExportCsv { get; set; } = false;

        public string CsvExportPath { get; set; } = Strings.p();

        /// <summary>
        /// True when rows from this or an earlier run are in memory, or when the CSV log file
        /// written by SaveCsvLog exists on disk.
        /// </summary>
        public bool HasCsvData => (_csvRows != null && _csvRows.Count > 0) ||
                                   File.Exists(CsvLogPath);

        /// <summary>
        /// Clears the in-memory rows and deletes the CSV log file; a failed delete is ignored.
        /// </summary>
        public void ResetCsvData()
        {
            _csvRows = new List<CsvRow>();
            try
            {
                if (File.Exists(CsvLogPath))
                    File.Delete(CsvLogPath);
            }
            catch { }
        }

        /// <summary>
        /// Rows in memory are written to a new timestamped CSV in folder. With none in memory, the
        /// saved log file is copied instead. Either path goes to DivideCsvExport.ToXlsx, which
        /// receives null when there is also no log file.
        /// </summary>
        public string ExportCsvTo(string folder)
        {
            if (_csvRows != null && _csvRows.Count > 0)
                return DivideCsvExport.ToXlsx(WriteCsv(_csvRows, folder));
            return DivideCsvExport.ToXlsx(BackupCsvLog(folder));
        }

        /// <summary>
        /// Copies CsvLogPath to a timestamped file in folder, overwriting a file of the same name.
        /// A blank or missing folder falls back to the desktop, unlike WriteCsv, which falls back
        /// to the application data folder. Returns null when no log file exists.
        /// </summary>
        private string BackupCsvLog(string folder)
        {
            if (!File.Exists(CsvLogPath)) return null;
            string dir = folder?.Trim();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            Directory.CreateDirectory(dir);
            string dst = Path.Combine(
                dir, $"{Strings.bSl()}{DateTime.Now.ToString(Strings.adB())}{Strings.Xl()}");
            File.Copy(CsvLogPath, dst, true);
            return dst;
        }

        /// <summary>
        /// Rewrites CsvLogPath with every accumulated row. A null folder makes WriteCsv use the
        /// application data folder, and the fixed file name is the one CsvLogPath is built from.
        /// Write failures are ignored.
        /// </summary>
        private void SaveCsvLog()
        {
            try
            {
                if (_csvRows == null || _csvRows.Count == 0) return;
                WriteCsv(_csvRows, null, Strings.bSM());
            }
            catch { }
        }

        /// <summary>
        /// Entry point of the external event. Any exception escaping DoExecute ends the run: the
        /// state is reset so the next Execute starts a new run, and OnError is called. An exception
        /// thrown by that callback is swallowed.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try { DoExecute(app); }
            catch (Exception ex)
            {
                try
                {
                    _queue = null;
                    _solids = null; _dividedInfo = null;
                    ProvidedSolids = null; SourceGridCurves = null;
                    OnError?.Invoke(Lang.T(Strings.bQl() + ex.Message, Strings.bDF() + ex.Message));
                }
                catch { }
            }
        }

        /// <summary>
        /// Performs one step of a run and needs an active document. The setup block below runs only
        /// while _queue is null, so changes to TargetCeilings or to the solid sources made during a
        /// run take effect only when the next run starts.
        /// </summary>
        private void DoExecute(UIApplication uiApp)
        {
            var doc = uiApp.ActiveUIDocument?.Document;
            if (doc == null)
            {
                OnError?.Invoke(Lang.T(Strings.bDf(), Strings.UO()));
                return;
            }

            if (_queue == null)
            {
                // A missing or empty target list stops before any state is set, so the next call
                // starts from the beginning again.
                if (TargetCeilings == null || TargetCeilings.Count == 0)
                {
                    OnError?.Invoke(Lang.T(Strings.bSm(), Strings.bSN()));
                    return;
                }

                // Solid sources are tried in this order: ProvidedSolids, then grid curves, then
                // the linked masses. The first non-empty source is used.
                if (ProvidedSolids != null && ProvidedSolids.Count > 0)
                {
                    _solids = ProvidedSolids;
                }
                else if (SourceGridCurves != null && SourceGridCurves.Count > 0)
                {
                    // The grid solids span the combined extent of all target ceilings. If no
                    // extent is found, the run does not start.
                    var gridBB = GridCellSolids.CombinedExtent(doc,
                        TargetCeilings.Select(t => t.Id));
                    if (gridBB == null)
                    {
                        OnError?.Invoke(Lang.T(Strings.bSn(), Strings.bSO()));
                        return;
                    }
                    // Cells are extruded from 1000 units below to 1000 units above that extent, so
                    // every target ceiling lies inside them vertically. For an extent with Z from
                    // 9 to 10, the solids run from -991 to 1010.
                    _solids = GridCellSolids.Build(SourceGridCurves,
                        gridBB, gridBB.Min.Z - 1000.0, gridBB.Max.Z + 1000.0,
                        out int areaCount);
                    Log($"{Strings.bDs()}{_solids.Count}{Strings.bDT()}{areaCount}{Strings.BjV()}");
                    if (_solids.Count == 0)
                    {
                        OnError?.Invoke(Lang.T(Strings.bDt(), Strings.bDU())); return;
                    }
                }
                else
                {
                    // Without provided solids or grid curves, the solids come from the masses of
                    // TargetLink. Each missing link in that chain reports its own error and leaves
                    // the run unstarted.
                    if (TargetLink == null)
                    {
                        OnError?.Invoke(Lang.T(Strings.bDu(), Strings.bDV())); return;
                    }
                    var li = doc.GetElement(TargetLink.Id) as RevitLinkInstance;
                    if (li == null)
                    {
                        OnError?.Invoke(Lang.T(Strings.bDv(), Strings.bDW())); return;
                    }
                    var lDoc = li.GetLinkDocument();
                    if (lDoc == null)
                    {
                        OnError?.Invoke(Lang.T(Strings.bDw(), Strings.bDX())); return;
                    }
                    // The total transform maps link coordinates into host coordinates, so the mass
                    // solids line up with the host ceilings.
                    Transform tr = li.GetTotalTransform();
                    _solids = BuildUniqueIntersectingSolids(lDoc, tr);
                    if (_solids.Count == 0)
                    {
                        OnError?.Invoke(Lang.T(Strings.bDx(), Strings.bDY())); return;
                    }
                }

                // A run starts only once solids exist. From here on, its state survives across
                // Execute calls until Finish or an exception.
                _queue = new Queue<ElementId>(TargetCeilings.Select(t => t.Id));
                _dividedInfo = new List<CsvRow>();
                _divided = _skipped = _errors = 0;
                _totalDone = _queue.Count;

                try
                {
                    // The log folder is created once per run so that Log can append to it; a
                    // failure here is ignored.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                }
                catch { }
                Log($"{Strings.bSo()}{_totalDone}{Strings.bDZ()}{_solids.Count}{Strings.bDz()}");
            }

            // An empty queue at this point ends the run without handling a ceiling.
            if (_queue.Count == 0)
            {
                Finish();
                return;
            }

            // Process exactly one ceiling per Execute call.
            ElementId id = _queue.Dequeue();
            // Counted after the dequeue, so the ceiling being handled now is included. With three
            // ceilings queued, the first call shows 1 of 3; if that ceiling splits into two, the
            // next call shows 2 of 5.
            int doneAlready = _totalDone - _queue.Count;
            OnProgress?.Invoke(Lang.T(
                $"{Strings.bdM()}{doneAlready}{Strings.aGN()}{_totalDone}{Strings.bdm()}{id}{Strings.S()}",
                $"{Strings.bdN()}{doneAlready}{Strings.aGN()}{_totalDone}{Strings.bdm()}{id}{Strings.S()}"));

            // An id that no longer resolves to a Ceiling is logged and counted as an error, and it
            // is not retried.
            var ceil = doc.GetElement(id) as Ceiling;
            if (ceil == null)
            {
                Log($"{Strings.r()}{id}{Strings.bdn()}"); _errors++;
            }
            else
            {
                try
                {
                    // DivideOne runs first. A ceiling whose sketch has several separate outlines
                    // is replaced by one ceiling per outline, and those ceilings are queued so the
                    // solids cut each of them in a later call. The solid cut runs on this ceiling
                    // only when DivideOne returns null or an empty list.
                    List<ElementId> sub = DivideOne(doc, ceil);
                    if (sub != null && sub.Count > 0)
                    {
                        Log($"{Strings.r()}{id}{Strings.bSP()}{sub.Count}{Strings.bSp()}");
                        foreach (var cid in sub)
                        {
                            // Each new ceiling goes to the back of the queue, after the ceilings
                            // still waiting, and is added to the total.
                            _queue.Enqueue(cid);
                            _totalDone++;
                        }
                        _divided++;
                    }
                    else
                    {
                        // A return of 1 means replaced, 0 means left unchanged, and a negative
                        // value means an error.
                        int rc = DivideOneByIntersectingSolids(doc, ceil, _solids, _dividedInfo);
                        if (rc > 0) { _divided++; }
                        else if (rc == 0) { _skipped++; }
                        else { _errors++; }
                    }
                }
                catch (Exception ex)
                {
                    // An exception from either division counts as an error for this ceiling only;
                    // the run goes on with the next id.
                    Log($"{Strings.r()}{id}{Strings.bdO()}{ex.Message}"); _errors++;
                }
            }

            // While ids remain, the handler passes its own SelfEvent to SafeEvent.RaiseQueued so
            // the next ceiling is handled in a later Execute call, which finds _queue non-null and
            // skips the setup. Otherwise the run ends here.
            if (_queue.Count > 0)
                SafeEvent.RaiseQueued(SelfEvent);
            else
                Finish();
        }

        /// <summary>
        /// Builds the summary from the nonzero counters and moves this run's rows into _csvRows and
        /// the log file. It then resets the run state, so the next Execute starts a new run, and
        /// only after that calls OnCompleted.
        /// </summary>
        private void Finish()
        {
            var parts = new List<string>();
            // Only nonzero counts appear in the message; with all counts at zero the message is
            // just the leading text.
            if (_divided > 0) parts.Add(Lang.T($"{Strings.bES()}{_divided}{Strings.Tb()}", $"{Strings.bEs()}{_divided}"));
            if (_skipped > 0) parts.Add(Lang.T($"{Strings.bET()}{_skipped}{Strings.Tb()}", $"{Strings.bEt()}{_skipped}"));
            if (_errors > 0) parts.Add(Lang.T($"{Strings.bEU()}{_errors}{Strings.Tb()}", $"{Strings.qg()}{_errors}"));

            string msg = Lang.T(Strings.bEv(), Strings.bEW()) + string.Join(Strings.eP(), parts);

            if (_dividedInfo != null && _dividedInfo.Count > 0)
            {
                // Rows are appended before saving, so after a successful save the log file holds
                // every row gathered since the last ResetCsvData.
                _csvRows.AddRange(_dividedInfo);
                SaveCsvLog();
            }

            // ProvidedSolids and SourceGridCurves are cleared as well. The caller must set a solid
            // source again before the next run; with neither set, that run falls back to
            // TargetLink.
            _queue = null;
            _solids = null;
            _dividedInfo = null;
            ProvidedSolids = null;
            SourceGridCurves = null;
            OnCompleted?.Invoke(msg);
        }

        /// <summary>
        /// Quote a CSV field — wrap in double quotes, double the inner quotes.
        /// </summary>
        private static string Q(string s)
        {
            return Strings.aF() + (s ?? Strings.p()).Replace(Strings.aF(), Strings.rO()) + Strings.aF();
        }

        /// <summary>
        /// Writes a header and then one line per row into folder, or into the application data
        /// folder when folder is blank or missing. An existing file is overwritten, and the path
        /// written is returned. Ids and TargetCount are written bare; the text fields go through Q.
        /// </summary>
        private string WriteCsv(List<CsvRow> rows, string folder = "",
                                 string fileName = null)
        {
            string dir = folder?.Trim();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                   Strings.cg());
            Directory.CreateDirectory(dir);
            // Unless fileName is given, the name embeds the current time, so exports made at
            // different times go to different files.
            string name = fileName ?? $"{Strings.bSl()}{DateTime.Now.ToString(Strings.adB())}{Strings.Xl()}";
            string path = Path.Combine(dir, name);

            // Encoding.UTF8 already writes the byte order mark.
            using (var writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                writer.WriteLine(Strings.bEZ());
                foreach (var r in rows)
                {
                    writer.WriteLine(
                        $"{r.SourceId}{Strings.T()}{Q(r.SourceCategory)}{Strings.T()}{Q(r.SourceTypeName)}{Strings.T()}" +
                        $"{r.TargetId}{Strings.T()}{Q(r.TargetCategory)}{Strings.T()}{Q(r.TargetTypeName)}{Strings.T()}{r.TargetCount}");
                }
            }
            Log(Strings.bSQ() + path);
            return path;
        }

        /// <summary>
        /// Name reported to Revit for this external event handler.
        /// </summary>
        public string GetName() => Strings.bSq();

        /// <summary>
        /// Collects the solids of all mass elements in the linked document, transformed into host coordinates.
        /// </summary>
        private List<Solid> BuildUniqueIntersectingSolids(Document doc, Transform tr)
        {
            // Each mass instance of the linked document adds every one of its solids separately,
            // so one mass can give several cutting solids. Solids that end up null or without
            // volume after the transform are left out.
            var result = new List<Solid>();
            var opts = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };

            var elems = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Mass).WhereElementIsNotElementType().ToElements();

            foreach (var e in elems)
            {
                foreach (Solid su in ExtractAllSolids(e.get_Geometry(opts)))
                {
                    Solid s = SolidUtils.CreateTransformed(su, tr);
                    if (s == null || s.Volume <= 1e-9) continue;
                    result.Add(s);
                }
            }
            return result;
        }

        /// <summary>
        /// Collects every solid above 1e-9 volume and recurses into geometry instances so nested
        /// geometry is included. A null geometry gives an empty list.
        /// </summary>
        private List<Solid> ExtractAllSolids(GeometryElement ge)
        {
            var result = new List<Solid>();
            if (ge == null) return result;
            foreach (GeometryObject go in ge)
            {
                // A solid is taken as it is; only geometry instances are opened further.
                if (go is Solid s && s.Volume > 1e-9) { result.Add(s); continue; }
                if (go is GeometryInstance gi) result.AddRange(ExtractAllSolids(gi.GetInstanceGeometry()));
            }
            return result;
        }

        /// <summary>
        /// Cuts one ceiling by every solid in turn: the intersection becomes a piece, the difference
        /// is carried on to the next solid. Returns 1 when divided, 0 when skipped, -1 on error.
        /// </summary>
        private int DivideOneByIntersectingSolids(
            Document doc, Ceiling ceil,
            List<Solid> solids, List<CsvRow> rows = null)
        {
            // These locals are shared with the two local functions below, which read them only
            // after the main body has filled them in. createdIds collects every ceiling either
            // function creates.
            string id = ceil.Id.ToString();
            CeilingType ceilingType = null;
            Level level = null;
            double heightOffset = 0;
            double top = 0;
            double thickness = 0;
            List<CurveLoop> holes = new List<CurveLoop>();
            List<ElementId> createdIds = new List<ElementId>();

            // Creates one ceiling from loops and returns its id, or null. The largest loop by area
            // becomes the boundary. When the multi-loop creation method exists and there are
            // several loops, all of them go into one ceiling in a single transaction. Otherwise
            // the ceiling is made from the largest loop alone and the other loops are cut as
            // openings; allowOpeningFallback false forbids that path whenever extra loops exist.
            ElementId CreateCeilingFromLoops(string suffix, List<CurveLoop> loops, bool allowOpeningFallback = true)
            {
                if (loops == null || loops.Count == 0) return null;

                // Sorting by area decides which loop is the boundary. The others, whether holes or
                // further outlines, follow in descending area.
                var sortedLoops = loops.OrderByDescending(CalculateLoopArea).ToList();
                var mainLoop = new List<CurveLoop> { sortedLoops[0] };
                var remainingLoops = sortedLoops.Skip(1).ToList();

                // A reflection check for a public static Ceiling method named by Strings.BPz()
                // that has four parameters, the second of them enumerable. It decides whether the
                // all-loops attempt below runs at all.
                bool multiLoopApi = typeof(Ceiling).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Any(m => m.Name == Strings.BPz() && m.GetParameters().Length == 4
                              && typeof(IEnumerable).IsAssignableFrom(m.GetParameters()[1].ParameterType));

                // A failed or uncommitted attempt falls through to the single-boundary path below
                // instead of returning.
                if (multiLoopApi && sortedLoops.Count > 1)
                {
                    using (Transaction tx = new Transaction(doc, $"{Strings.cfV()}{id}{Strings.cfv()}{suffix}{Strings.S()}"))
                    {
                        try
                        {
                            tx.Start();
                            tx.SetFailureHandlingOptions(CreateFailureOptions(tx));

                            // Every loop goes into this one call, and the source ceiling is passed
                            // along so its parameters are copied.
                            var newCeilingId = CreateCeilingFromCurveLoops(doc, sortedLoops, ceilingType, level, heightOffset, ceil);

                            if (newCeilingId != null && newCeilingId != ElementId.InvalidElementId)
                            {
                                TransactionStatus tst = tx.Commit();
                                Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.chn()}{tst}");
                                if (tst == TransactionStatus.Committed)
                                {
                                    return newCeilingId;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.chO()}{ex.Message}");
                        }
                        finally
                        {
                            // Only a transaction that is still started needs rolling back; a
                            // committed one is left alone.
                            if (tx.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(tx);
                        }
                    }
                }

                // A caller that needs every loop in one ceiling gets null here instead.
                if (!allowOpeningFallback && remainingLoops.Count > 0)
                    return null;

                if (remainingLoops.Count > 0)
                    Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.cho()}{Strings.chP()}");

                // Second path: the largest loop alone becomes a ceiling and is committed on its
                // own before any opening is tried, so that ceiling survives even if every opening
                // fails.
                ElementId originalId = null;

                using (Transaction txAlt = new Transaction(doc, $"{Strings.cfV()}{id}{Strings.cfv()}{suffix}{Strings.S()}"))
                {
                    try
                    {
                        txAlt.Start();
                        txAlt.SetFailureHandlingOptions(CreateFailureOptions(txAlt));

                        originalId = CreateCeilingFromCurveLoops(doc, mainLoop, ceilingType, level, heightOffset, ceil);

                        if (originalId != null && originalId != ElementId.InvalidElementId)
                        {
                            TransactionStatus tst = txAlt.Commit();
                            Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.chp()}{tst}");
                            // A creation whose commit does not succeed counts as no ceiling at
                            // all.
                            if (tst != TransactionStatus.Committed)
                            {
                                originalId = null;
                            }
                            else
                            {
                                LogCreatedElement(doc, originalId, id + Strings.cfv() + suffix);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.cfX()}{ex.Message}");
                    }
                    finally
                    {
                        if (txAlt.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(txAlt);
                    }
                }

                if (originalId == null || originalId == ElementId.InvalidElementId)
                    return null;

                if (remainingLoops.Count == 0)
                    return originalId;

                // If the new id does not resolve to a Ceiling, no openings can be hosted, so the
                // bare ceiling is returned.
                Ceiling originalCeilingObj = doc.GetElement(originalId) as Ceiling;
                if (originalCeilingObj == null)
                {
                    LogCreatedElement(doc, originalId, id + Strings.cfv() + suffix + Strings.chQ());
                    return originalId;
                }

                bool requiredOpenings = false;

                // All openings in one transaction first.
                using (Transaction txOpening = new Transaction(doc, $"{Strings.chq()}{id}{Strings.cfv()}{suffix}{Strings.S()}"))
                {
                    try
                    {
                        txOpening.Start();
                        txOpening.SetFailureHandlingOptions(CreateFailureOptions(txOpening));
                        foreach (var rLoop in remainingLoops)
                        {
                            // CheckProjections only logs how large the opening is relative to the
                            // boundary; it does not change any geometry.
                            CheckProjections(id + Strings.cfv() + suffix, rLoop, mainLoop[0], originalId);

                            CurveArray curveArr = new CurveArray();
                            foreach (Curve c in rLoop) curveArr.Append(c);
                            doc.Create.NewOpening(originalCeilingObj, curveArr, false);
                        }
                        TransactionStatus opSt = txOpening.Commit();
                        Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.chR()}{opSt}");
                        // A failed batch leaves requiredOpenings false. Because its rollback undid
                        // every opening in it, the retry below attempts all of them again from
                        // scratch.
                        requiredOpenings = opSt == TransactionStatus.Committed;
                    }
                    catch (Exception ex)
                    {
                        Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.chr()}{ex.Message}");
                    }
                    finally
                    {
                        if (txOpening.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(txOpening);
                    }
                }

                // Fall back to one transaction per opening.
                if (!requiredOpenings)
                {
                    Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.chS()}");
                    int openingIdx = 0;
                    int successCount = 0;
                    foreach (var rLoop in remainingLoops)
                    {
                        openingIdx++;
                        CheckProjections(id + Strings.cfv() + suffix, rLoop, mainLoop[0], originalId);

                        using (Transaction txSingleOpening = new Transaction(doc, $"{Strings.chs()}{id}{Strings.cfv()}{suffix}{Strings.chT()}{openingIdx}"))
                        {
                            try
                            {
                                txSingleOpening.Start();
                                txSingleOpening.SetFailureHandlingOptions(CreateFailureOptions(txSingleOpening));
                                CurveArray curveArr = new CurveArray();
                                foreach (Curve c in rLoop) curveArr.Append(c);
                                doc.Create.NewOpening(originalCeilingObj, curveArr, false);
                                TransactionStatus iSt = txSingleOpening.Commit();
                                Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.cht()}{openingIdx}{Strings.oZ()}{iSt}");
                                if (iSt == TransactionStatus.Committed) successCount++;
                            }
                            catch (Exception ex)
                            {
                                Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.cht()}{openingIdx}{Strings.chU()}{ex.Message}");
                                if (txSingleOpening.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(txSingleOpening);
                            }
                        }
                    }
                    // A shortfall in openings is only logged; the ceiling is still returned.
                    if (successCount < remainingLoops.Count)
                        Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.chu()}{remainingLoops.Count - successCount}{Strings.chV()}{Strings.Cb()}{successCount}{Strings.aGN()}{remainingLoops.Count}{Strings.chv()}");
                }

                return originalId;
            }

            // Turns one cut solid into ceilings. The loops of its highest upward faces are
            // flattened to the source top and grouped by containment. The source holes are added
            // when the solid lacks them, and each result is created through
            // CreateCeilingFromLoops. Created ids go into createdIds; nothing is returned, so a
            // piece that yields no ceiling shows only in the log.
            void BuildCeilingsFromSolid(string suffix, Solid solid, bool hasHoles = false)
            {
                Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.cfy()}");
                List<CurveLoop> topLoops = GetTopFaceLoops(solid);
                // A cut solid without an upward planar face yields no ceiling and is only logged.
                if (topLoops == null || topLoops.Count == 0)
                {
                    Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.cfZ()}");
                    return;
                }

                // Loops that cannot be flattened are dropped by ProjectLoopsToZ, so the count can
                // shrink at this step.
                List<CurveLoop> projected = ProjectLoopsToZ(topLoops, top);
                if (projected == null || projected.Count == 0)
                {
                    Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.cfz()}");
                    return;
                }
                Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.cGA()}{projected.Count}");

                // Each group is one outline plus the loops inside it. More than one group means
                // the piece consists of disconnected parts.
                List<List<CurveLoop>> groups = GroupCurveLoopsForBoundaries(projected);
                Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.cGa()}{groups.Count}{Strings.Tb()}");

                // Re-apply the source ceiling's holes that fall inside the pieces.
                if (!hasHoles && holes.Count > 0)
                {
                    // The outer loop of each group is its largest loop. Each hole is matched by
                    // its vertex-average point to the outer loops that strictly contain it, and
                    // when several contain it the one with the smallest area wins.
                    List<CurveLoop> outers = groups.Select(g => g.OrderByDescending(CalculateLoopArea).First()).ToList();
                    List<double> outerAreas = outers.Select(CalculateLoopArea).ToList();
                    int added = 0;
                    int unplaced = 0;
                    int emptyIntersections = 0;
                    int duplicates = 0;

                    foreach (CurveLoop hole in holes)
                    {
                        List<CurveLoop> projectedHole = ProjectLoopsToZ(new List<CurveLoop> { hole }, top);
                        // Holes that cannot be flattened, have no centre or fall inside no piece
                        // are counted as unplaced. All of these counts are only logged.
                        if (projectedHole.Count == 0) { unplaced++; continue; }

                        CurveLoop holeLoop = projectedHole[0];
                        XYZ holeCentroid = GetLoopCentroid(holeLoop);
                        if (holeCentroid == null) { unplaced++; continue; }

                        int best = -1;
                        double bestArea = double.MaxValue;
                        for (int k = 0; k < outers.Count; k++)
                        {
                            if (outerAreas[k] < bestArea && IsPointStrictlyInsideLoop(holeCentroid, outers[k]))
                            {
                                bestArea = outerAreas[k];
                                best = k;
                            }
                        }
                        if (best < 0) { unplaced++; continue; }

                        // The hole is clipped to that outer loop, so a hole that crosses a cut
                        // contributes only the part lying inside this piece. A hole with no
                        // overlap is skipped.
                        List<CurveLoop> clipped = IntersectLoopWithRegion(holeLoop, outers[best], top, thickness);
                        if (clipped.Count == 0) { emptyIntersections++; continue; }

                        foreach (CurveLoop piece in clipped)
                        {
                            XYZ point = GetLoopCentroid(piece);
                            // A clipped loop counts as already present when some loop in the group
                            // has an area within 1.0 of its area and a vertex-average point within
                            // 0.1 of its own. For example, a loop of area 4.0 at (2, 3) matches an
                            // existing loop of area 4.5 at (2.05, 3) and is not added again.
                            bool exists = groups[best].Any(existing =>
                            {
                                if (Math.Abs(CalculateLoopArea(existing) - CalculateLoopArea(piece)) < 1.0)
                                {
                                    XYZ existingCentroid = GetLoopCentroid(existing);
                                    if (existingCentroid != null && point != null)
                                        return existingCentroid.DistanceTo(point) < 0.1;
                                }
                                return false;
                            });
                            if (exists)
                            {
                                duplicates++;
                                continue;
                            }

                            // The clipped hole joins the group as an extra inner loop. It later
                            // becomes either part of the same ceiling or an opening in it.
                            groups[best].Add(piece);
                            if (point != null)
                                Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.cGC()}{best}{Strings.cGb()}{point.X.ToString(Strings.beF())}{Strings.T()}{point.Y.ToString(Strings.beF())}{Strings.bA()}");
                            added++;
                        }
                    }

                    Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.cGc()}{added}{Strings.T()}{Strings.cGD()}{duplicates}{Strings.cGd()}{unplaced}{Strings.T()}{Strings.cGE()}{emptyIntersections}");
                }

                // With several groups, one ceiling holding all of them is tried first, with the
                // opening fallback turned off, because that fallback would turn the outlines of
                // the other groups into openings. If this fails, each group becomes a ceiling of
                // its own.
                if (groups.Count > 1)
                {
                    var combined = new List<CurveLoop>();
                    foreach (var group in groups)
                        combined.AddRange(InvertLoopsForCreateIfNeeded(group));

                    Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.cGe()}{combined.Count}{Strings.cGF()}");
                    ElementId combinedId = CreateCeilingFromLoops(suffix + Strings.cGf(), combined, false);
                    if (combinedId != null && combinedId != ElementId.InvalidElementId)
                    {
                        Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.chW()}{combinedId}");
                        createdIds.Add(combinedId);
                        return;
                    }

                    Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.cGH()}");
                    foreach (var group in groups)
                    {
                        List<CurveLoop> oriented = InvertLoopsForCreateIfNeeded(group);
                        ElementId groupId = CreateCeilingFromLoops(suffix + Strings.cGh(), oriented);
                        if (groupId != null && groupId != ElementId.InvalidElementId)
                        {
                            Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.chw()}{groupId}");
                            createdIds.Add(groupId);
                        }
                    }
                }
                else
                {
                    // With one group, that group becomes one ceiling. If creation fails, nothing
                    // is added to createdIds.
                    foreach (var group in groups)
                    {
                        List<CurveLoop> oriented = InvertLoopsForCreateIfNeeded(group);
                        Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.chX()}{group.Count}{Strings.cGJ()}");
                        ElementId groupId = CreateCeilingFromLoops(suffix, oriented);
                        if (groupId != null && groupId != ElementId.InvalidElementId)
                        {
                            Log($"{Strings.r()}{id}{Strings.cfW()}{suffix}{Strings.chx()}{groupId}");
                            createdIds.Add(groupId);
                        }
                    }
                }
            }

            try
            {
                var ceilOpts = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
                // The largest solid of the ceiling's own geometry gives the height range.
                Solid oSolid = ExtractSolid(ceil.get_Geometry(ceilOpts));
                if (oSolid == null || oSolid.Volume < 1e-9)
                {
                    // A ceiling without a usable solid counts as an error before anything in the
                    // model is changed.
                    Log($"{Strings.r()}{id}{Strings.bea()}"); return -1;
                }

                // A missing level is an error, because every new ceiling needs a level id.
                ceilingType = ceil.Document.GetElement(ceil.GetTypeId()) as CeilingType;
                level = doc.GetElement(ceil.LevelId) as Level;

                if (level == null)
                {
                    Log($"{Strings.r()}{id}{Strings.beB()}"); return -1;
                }

                // A missing height offset parameter reads as 0.
                heightOffset = ceil.get_Parameter(HeightOffsetParameter)?.AsDouble() ?? 0;
                // top and thickness come from the solid's box. For a box from Z 9.8 to 10.0, top
                // is 10.0 and thickness is 0.2. Every loop below is flattened to top.
                top = oSolid.GetBoundingBox().Max.Z;
                double botZ = oSolid.GetBoundingBox().Min.Z;
                thickness = top - botZ;

                Log($"{Strings.r()}{id}{Strings.beb()}{level.Elevation.ToString(Strings.Bmr())}{Strings.beC()}{heightOffset.ToString(Strings.Bmr())}{Strings.bec()}{top.ToString(Strings.Bmr())}{Strings.beD()}{thickness.ToString(Strings.Bmr())}");

                // The outer boundary and the holes are read at the top height. holes is the shared
                // local that BuildCeilingsFromSolid uses later.
                CurveLoop outerLoop;
                (outerLoop, holes) = ExtractOuterAndInnerLoops(ceil, top);
                Log($"{Strings.r()}{id}{Strings.bed()}{outerLoop != null}{Strings.beE()}{holes.Count}{Strings.Tb()}");

                // The same reflection check as in CreateCeilingFromLoops; the rebuild with holes
                // below is tried only when that method exists.
                bool hasCeilingProfileApi = typeof(Ceiling).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Any(m => m.Name == Strings.BPz() && m.GetParameters().Length == 4
                              && typeof(IEnumerable).IsAssignableFrom(m.GetParameters()[1].ParameterType));

                // ceilingHasHoles records whether the solid being cut already contains the holes.
                // It is passed to BuildCeilingsFromSolid so the holes are not added a second time.
                bool ceilingHasHoles = false;
                Solid finalOSolid = null;

                // Without an outer loop, finalOSolid stays null and the ceiling's own solid is cut
                // instead.
                if (outerLoop != null)
                {
                    if (hasCeilingProfileApi && holes.Count > 0)
                    {
                        Solid solidWithHoles = BuildCeilingSolid(outerLoop, top, thickness, holes);
                        Solid solidWithoutHoles = BuildCeilingSolid(outerLoop, top, thickness, null);

                        // Holes count as cut into the solid only when they remove more than 1% of
                        // its volume. Against 10.0 without holes, a holed volume of 9.5 qualifies
                        // because 9.5 < 9.9. A holed volume of 9.95 does not, so the holed solid
                        // is still used but the holes are added to the pieces again later.
                        if (solidWithHoles != null && solidWithoutHoles != null && solidWithHoles.Volume < solidWithoutHoles.Volume * 0.99)
                        {
                            finalOSolid = solidWithHoles;
                            ceilingHasHoles = true;
                        }
                        else
                        {
                            finalOSolid = solidWithHoles ?? solidWithoutHoles;
                        }
                    }
                    else
                    {
                        // Without the method, or without holes, the plain extrusion of the outer
                        // loop is cut, and any holes are added to each piece afterwards.
                        finalOSolid = BuildCeilingSolid(outerLoop, top, thickness, null);
                    }
                }

                if (finalOSolid != null)
                {
                    Log($"{Strings.r()}{id}{Strings.bee()}{finalOSolid.Volume.ToString(Strings.beF())}");
                }
                else
                {
                    Log($"{Strings.r()}{id}{Strings.bef()}");
                }

                var divided = new List<Solid>();
                // The rebuilt extrusion takes precedence; the ceiling's own solid is used only
                // when no outer loop or extrusion was found.
                Solid remaining = finalOSolid ?? oSolid;
                int sIdx = 0;

                // The ceiling's model bounding box, used to reject distant cutting solids before
                // any Boolean operation is run.
                BoundingBoxXYZ ceilBB = ceil.get_BoundingBox(null);

                // Each solid takes its share of what is still left, so an area covered by two
                // overlapping solids goes to the earlier one in the list, and the pieces do not
                // overlap.
                foreach (Solid rawGS in solids)
                {
                    sIdx++;
                    if (remaining == null || remaining.Volume < 1e-9) break;

                    // Skip solids whose bounding box does not reach the ceiling.
                    if (ceilBB != null)
                    {
                        var gb = rawGS.GetBoundingBox();
                        if (gb != null)
                        {
                            // The solid's box can carry a transform, so all eight corners are
                            // mapped and their extremes taken. The solid is skipped when the two
                            // boxes are more than 0.01 apart on any axis.
                            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                            foreach (double x in new[] { gb.Min.X, gb.Max.X })
                            foreach (double y in new[] { gb.Min.Y, gb.Max.Y })
                            foreach (double z in new[] { gb.Min.Z, gb.Max.Z })
                            {
                                var pt = gb.Transform.OfPoint(new XYZ(x, y, z));
                                if (pt.X < minX) minX = pt.X;
                                if (pt.X > maxX) maxX = pt.X;
                                if (pt.Y < minY) minY = pt.Y;
                                if (pt.Y > maxY) maxY = pt.Y;
                                if (pt.Z < minZ) minZ = pt.Z;
                                if (pt.Z > maxZ) maxZ = pt.Z;
                            }
                            if (ceilBB.Max.X + 0.01 < minX || ceilBB.Min.X - 0.01 > maxX ||
                                ceilBB.Max.Y + 0.01 < minY || ceilBB.Min.Y - 0.01 > maxY ||
                                ceilBB.Max.Z + 0.01 < minZ || ceilBB.Min.Z - 0.01 > maxZ)
                            {
                                Log($"{Strings.r()}{id}{Strings.beG()}{sIdx}{Strings.beg()}");
                                continue;
                            }
                        }
                    }

                    // ExecuteBoolean returns null for a failed or empty intersection, and that
                    // solid is then skipped.
                    Solid piece = ExecuteBoolean(remaining, rawGS, BooleanOperationsType.Intersect);
                    if (piece == null) { Log($"{Strings.r()}{id}{Strings.beG()}{sIdx}{Strings.beH()}"); continue; }

                    // Slivers under 0.1% of the ceiling volume are ignored. For a ceiling of
                    // volume 2.0, any intersection below 0.002 is not a piece, and that solid does
                    // not cut the remainder.
                    double ceilVol = (finalOSolid ?? oSolid).Volume;
                    if (piece.Volume < 1e-9 || (ceilVol > 1e-9 && piece.Volume / ceilVol < 0.001))
                    {
                        Log($"{Strings.r()}{id}{Strings.beG()}{sIdx}{Strings.beh()}{piece.Volume.ToString(Strings.Bmr())}{Strings.bSR()}");
                        continue;
                    }

                    Log($"{Strings.r()}{id}{Strings.beG()}{sIdx}{Strings.beJ()}{piece.Volume.ToString(Strings.beF())}");
                    // Only accepted pieces are subtracted from what is left; skipped slivers stay
                    // in the remainder.
                    divided.Add(piece);

                    Solid remainder;
                    try { remainder = BooleanOperationsUtils.ExecuteBooleanOperation(remaining, rawGS, BooleanOperationsType.Difference); }
                    catch (Exception ex) { Log($"[{id}] difference failed: {ex.Message}"); return -1; }

                    // A difference that leaves almost no volume ends the loop at the check above;
                    // a failed one gives up on this ceiling, which stays whole.
                    remaining = (remainder != null && remainder.Volume > 1e-9) ? remainder : null;
                    Log($"{Strings.r()}{id}{Strings.beG()}{sIdx}{Strings.bej()}{remaining?.Volume.ToString(Strings.beF()) ?? Strings.lG()}");
                }

                Solid resolvedRemaining = remaining != null && remaining.Volume > 1e-9 ? remaining : null;

                Log($"{Strings.r()}{id}{Strings.bek()}{divided.Count}{Strings.beL()}{(resolvedRemaining != null ? Strings.bel() : Strings.afZ())}");

                // No piece means no solid touched the ceiling, while one piece with nothing left
                // means a single solid holds the whole ceiling. In both cases the ceiling is
                // skipped unchanged.
                if (divided.Count == 0)
                {
                    Log($"{Strings.r()}{id}{Strings.beM()}");
                    return 0;
                }
                if (divided.Count == 1 && resolvedRemaining == null)
                {
                    Log($"{Strings.r()}{id}{Strings.bem()}");
                    return 0;
                }

                // Drop a remainder smaller than 0.1% of the ceiling.
                if (resolvedRemaining != null)
                {
                    // For a ceiling of volume 2.0, a remainder of 0.0015 is dropped, and no new
                    // ceiling covers its area.
                    double ceilVol = (finalOSolid ?? oSolid).Volume;
                    if (ceilVol > 1e-9 && resolvedRemaining.Volume / ceilVol < 0.001)
                    {
                        Log($"{Strings.r()}{id}{Strings.bSr()}{resolvedRemaining.Volume.ToString(Strings.Bmr())}{Strings.bSS()}");
                        resolvedRemaining = null;
                    }
                }

                // createdIds is reset before any piece is built. Pieces are numbered from 1 in
                // their suffix, and the remainder, if any, is built last.
                createdIds = new List<ElementId>();
                for (int i = 0; i < divided.Count; i++)
                    BuildCeilingsFromSolid($"{Strings.beo()}{i + 1}", divided[i], ceilingHasHoles);
                if (resolvedRemaining != null && resolvedRemaining.Volume > 1e-9)
                    BuildCeilingsFromSolid(Strings.beP(), resolvedRemaining, ceilingHasHoles);

                Log($"{Strings.r()}{id}{Strings.bep()}{createdIds.Count}");
                if (createdIds.Count > 0)
                {
                    // Source and piece details are read while ceil is still valid, before it is
                    // deleted. A piece without a category or type name takes the source's.
                    int sourceId = ToIntId(ceil.Id);
                    string categoryName = ceil.Category?.Name ?? Strings.p();
                    string typeName = ceil.Document?.GetElement(ceil.GetTypeId())?.Name ?? ceil.Name ?? Strings.p();
                    var newRows = createdIds
                        .Select(nid => doc.GetElement(nid) as Ceiling)
                        .Where(nc => nc != null)
                        .Select(nc => (Id: ToIntId(nc.Id), Category: nc.Category?.Name ?? categoryName, Type: nc.Document?.GetElement(nc.GetTypeId())?.Name ?? nc.Name ?? typeName))
                        .ToList();
                    Log($"{Strings.r()}{id}{Strings.beQ()}");

                    bool replaced = false;
                    // The source is deleted only once all pieces exist, in a transaction of its
                    // own. If that deletion does not commit, the pieces are removed again and -1
                    // is returned, which leaves the source as the only ceiling.
                    using (var tx = new Transaction(doc, $"{Strings.beq()}{id}{Strings.S()}"))
                    {
                        try
                        {
                            tx.Start();
                            tx.SetFailureHandlingOptions(CreateFailureOptions(tx));
                            doc.Delete(ceil.Id);
                            TransactionStatus st = tx.Commit();
                            Log($"{Strings.r()}{id}{Strings.bet()}{st}");
                            replaced = (st == TransactionStatus.Committed);
                        }
                        catch (Exception ex)
                        {
                            Log($"{Strings.r()}{id}{Strings.bdy()}{ex.Message}");
                            if (tx.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(tx);
                        }
                    }

                    if (replaced)
                    {
                        Log($"{Strings.r()}{id}{Strings.beU()}");
                        // CSV rows are written only after a committed replacement: one row per
                        // piece, each carrying the total number of pieces.
                        if (rows != null && newRows.Count > 0)
                            foreach (var nr in newRows)
                                rows.Add(new CsvRow
                                {
                                    SourceId = sourceId, SourceCategory = categoryName, SourceTypeName = typeName,
                                    TargetId = nr.Id, TargetCategory = nr.Category, TargetTypeName = nr.Type,
                                    TargetCount = newRows.Count
                                });
                        return 1;
                    }

                    Log($"{Strings.r()}{id}{Strings.beu()}{createdIds.Count}{Strings.beV()}");
                    // This cleanup transaction has no failure preprocessor, and any failure inside
                    // it is ignored.
                    using (var txP = new Transaction(doc, $"{Strings.bev()}{id}{Strings.S()}"))
                    {
                        try
                        {
                            txP.Start();
                            foreach (ElementId n in createdIds)
                                if (doc.GetElement(n) != null) doc.Delete(n);
                            TxCheck.CommitOrThrow(txP);
                        }
                        catch { if (txP.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(txP); }
                    }
                    return -1;
                }
                // Pieces were cut but none became a ceiling, so the source is kept and counted as
                // skipped.
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception in the steps above makes this ceiling an error. Its type, message
                // and inner message are logged.
                Log($"{Strings.r()}{id}{Strings.beW()}{ex.GetType().Name}{Strings.oZ()}{ex.Message}");
                if (ex.InnerException != null)
                    Log($"{Strings.r()}{id}{Strings.bew()}{ex.InnerException.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Returns the outer boundary and the hole loops of a ceiling, projected to the given height.
        /// </summary>
        private (CurveLoop Outer, List<CurveLoop> Inner) ExtractOuterAndInnerLoops(Ceiling ceiling, double topZ)
        {
            // The sketch profile is tried first: its largest loop by area is the outer boundary
            // and the rest are holes. When the profile has no holes, the openings hosted by the
            // ceiling serve as holes instead.
            var loops = GetProfileCurveLoops(ceiling);
            if (loops != null && loops.Count > 0)
            {
                // Areas are measured on the sketch loops before flattening; CalculateLoopArea
                // reads only X and Y.
                var sorted = loops.Select(l => (Loop: l, Area: CalculateLoopArea(l))).OrderByDescending(x => x.Area).ToList();
                CurveLoop outer = ProjectLoopsToZ(new List<CurveLoop> { sorted[0].Loop }, topZ).FirstOrDefault();
                var inners = ProjectLoopsToZ(sorted.Skip(1).Select(x => x.Loop).ToList(), topZ);
                if (outer != null)
                {
                    if (inners.Count == 0)
                    {
                        var openings = GetOpeningLoops(ceiling, topZ);
                        if (openings.Count > 0)
                        {
                            Log($"{Strings.bSs()}{openings.Count}{Strings.bex()}");
                            return (outer, openings);
                        }
                    }
                    Log($"{Strings.bST()}{inners.Count}{Strings.bex()}");
                    return (outer, inners);
                }
            }

            // Fallback when no sketch profile or outer loop was found. The loops of all upward
            // planar faces of the ceiling's solids are used, the largest as the outer loop and the
            // others as holes, and hosted openings again replace an empty hole list.
            var opts = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
            var faceLoops = new List<(CurveLoop Loop, double Area)>();
            foreach (var s in ExtractAllSolids(ceiling.get_Geometry(opts)))
            {
                foreach (Face face in s.Faces)
                {
                    var pf = face as PlanarFace;
                    // A face counts as upward when the Z of its normal is within 0.01 of 1.
                    if (pf == null || Math.Abs(pf.FaceNormal.Z - 1.0) > 0.01) continue;
                    var lls = pf.GetEdgesAsCurveLoops()?.ToList();
                    if (lls != null)
                    {
                        foreach (var cl in lls) faceLoops.Add((cl, CalculateLoopArea(cl)));
                    }
                }
            }

            if (faceLoops.Count > 0)
            {
                var sortedFaces = faceLoops.OrderByDescending(x => x.Area).ToList();
                CurveLoop faceOuter = ProjectLoopsToZ(new List<CurveLoop> { sortedFaces[0].Loop }, topZ).FirstOrDefault();
                var faceInners = ProjectLoopsToZ(sortedFaces.Skip(1).Select(x => x.Loop).ToList(), topZ);
                if (faceOuter != null && faceInners.Count == 0)
                {
                    var openings = GetOpeningLoops(ceiling, topZ);
                    if (openings.Count > 0)
                    {
                        Log($"{Strings.bSt()}{openings.Count}{Strings.bex()}");
                        return (faceOuter, openings);
                    }
                }
                if (faceOuter != null)
                {
                    Log($"{Strings.bSU()}{faceInners.Count}{Strings.bex()}");
                    return (faceOuter, faceInners);
                }
            }

            // Neither source gave an outer loop, so the caller then cuts the ceiling's own solid.
            Log(Strings.bSu());
            return (null, new List<CurveLoop>());
        }

        /// <summary>
        /// Boundary loops of the openings hosted by the ceiling, projected to the given height.
        /// </summary>
        private List<CurveLoop> GetOpeningLoops(Ceiling ceiling, double z)
        {
            // Each Opening that depends on the ceiling becomes a loop of straight lines between
            // the end points of its curves, at height z, so curved edges turn into chords. An
            // opening with an edge shorter than 0.003, an edge that cannot be appended, an open
            // loop or an area of 0.01 or less is left out. Failures are logged per opening and
            // never thrown.
            var result = new List<CurveLoop>();
            try
            {
                // Openings are found as elements that depend on the ceiling; ids that do not
                // resolve to an Opening are dropped.
                List<Opening> openings = ceiling.GetDependentElements(new ElementClassFilter(typeof(Opening)))
                    .Select(oid => ceiling.Document.GetElement(oid) as Opening)
                    .Where(o => o != null)
                    .ToList();
                Log($"{Strings.bSV()}{openings.Count}{Strings.bFa()}{ceiling.Id}{Strings.bA()}");

                foreach (Opening opening in openings)
                {
                    try
                    {
                        CurveArray boundary = opening.BoundaryCurves;
                        if (boundary == null || boundary.IsEmpty) continue;

                        var loop = new CurveLoop();
                        bool ok = true;
                        foreach (Curve c in boundary)
                        {
                            var p0 = new XYZ(c.GetEndPoint(0).X, c.GetEndPoint(0).Y, z);
                            var p1 = new XYZ(c.GetEndPoint(1).X, c.GetEndPoint(1).Y, z);
                            // A degenerate edge rejects the whole opening, not just that edge.
                            if (p0.DistanceTo(p1) < 0.003)
                            {
                                ok = false;
                                break;
                            }
                            try { loop.Append(Line.CreateBound(p0, p1)); }
                            catch { ok = false; break; }
                        }
                        if (ok && !loop.IsOpen() && CalculateLoopArea(loop) > 0.01)
                        {
                            result.Add(loop);
                            Log($"{Strings.bSv()}{opening.Id}{Strings.bFb()}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"{Strings.bSv()}{opening.Id}{Strings.bFC()}{ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log(Strings.bSW() + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Finds the ceiling's Sketch in three ways, in turn, each failure being swallowed: a
        /// public instance property named by Strings.bFD() that holds an element id, then the first
        /// dependent Sketch element, then a public parameterless method named by Strings.bFd(). The
        /// Profile's curve arrays become closed CurveLoops, and arrays that fail to append or stay
        /// open are dropped. Returns null when no loop remains or an unguarded step throws.
        /// </summary>
        private List<CurveLoop> GetProfileCurveLoops(Ceiling ceiling)
        {
            try
            {
                Sketch sketch = null;
                try
                {
                    var prop = typeof(Ceiling).GetProperty(Strings.bFD(), BindingFlags.Public | BindingFlags.Instance);
                    if (prop != null)
                    {
                        var elementId = prop.GetValue(ceiling) as ElementId;
                        if (elementId != null && elementId != ElementId.InvalidElementId)
                            sketch = ceiling.Document.GetElement(elementId) as Sketch;
                    }
                }
                catch { }

                if (sketch == null)
                {
                    try
                    {
                        var deps = ceiling.GetDependentElements(new ElementClassFilter(typeof(Sketch)));
                        if (deps != null && deps.Count > 0)
                            sketch = ceiling.Document.GetElement(deps.First()) as Sketch;
                    }
                    catch { }
                }

                if (sketch == null)
                {
                    try
                    {
                        var m = typeof(Ceiling).GetMethod(Strings.bFd(), BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                        if (m != null) sketch = m.Invoke(ceiling, null) as Sketch;
                    }
                    catch { }
                }

                CurveArrArray ca = sketch?.Profile;
                if (ca == null) return null;

                var result = new List<CurveLoop>();
                foreach (CurveArray arr in ca)
                {
                    if (arr == null) continue;
                    var cl = new CurveLoop();
                    bool ok = true;
                    foreach (Curve c in arr)
                    {
                        try { cl.Append(c); }
                        catch { ok = false; break; }
                    }
                    if (ok && !cl.IsOpen()) result.Add(cl);
                }
                return result.Count > 0 ? result : null;
            }
            catch (Exception ex)
            {
                Log($"{Strings.bSw()}{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Copies the phase parameters from the source ceiling to the new one.
        /// </summary>
        private void CopyCeilingProperties(Ceiling sourceCeiling, Ceiling targetCeiling)
        {
            // Called after SetCeilingProperties. Both phase parameters are in CopySkipParameters,
            // so this is the only place they are copied. Only writable ElementId values are set,
            // and a failure for one phase is logged without stopping the other.
            foreach (var pid in new[]
            {
                BuiltInParameter.PHASE_CREATED,
                BuiltInParameter.PHASE_DEMOLISHED
            })
            {
                try
                {
                    Parameter sourceParam = sourceCeiling.get_Parameter(pid);
                    Parameter targetParam = targetCeiling.get_Parameter(pid);
                    if (sourceParam != null && targetParam != null && !targetParam.IsReadOnly
                        && sourceParam.StorageType == StorageType.ElementId)
                    {
                        var val = sourceParam.AsElementId();
                        if (val != null) targetParam.Set(val);
                    }
                }
                catch (Exception ex)
                {
                    Log($"{Strings.bSX()}{pid}{Strings.bFh()}{ex.Message}");
                }
            }
        }

        /// <summary>
        /// Copies every writable instance parameter except the ones in the skip set.
        /// </summary>
        private void SetCeilingProperties(Ceiling sourceCeiling, Ceiling targetCeiling)
        {
            // Walks the source's parameters and looks each one up on the target by its definition.
            // Read-only, valueless and skip-set parameters are passed over, and null strings and
            // invalid element ids are not written. A failure on one parameter is swallowed so that
            // the rest still copy.
            foreach (Parameter sp in sourceCeiling.Parameters)
            {
                try
                {
                    if (sp.IsReadOnly) continue;
                    if (sp.StorageType == StorageType.None) continue;
                    // The skip set is checked only for built-in parameters; any other writable
                    // parameter is copied.
                    if (sp.Definition is InternalDefinition def && CopySkipParameters.Contains(def.BuiltInParameter))
                        continue;

                    var tp = targetCeiling.get_Parameter(sp.Definition);
                    if (tp == null || tp.IsReadOnly) continue;

                    switch (sp.StorageType)
                    {
                        case StorageType.Double:
                            tp.Set(sp.AsDouble());
                            break;
                        case StorageType.Integer:
                            tp.Set(sp.AsInteger());
                            break;
                        case StorageType.String:
                            var sv = sp.AsString();
                            if (sv != null) tp.Set(sv);
                            break;
                        case StorageType.ElementId:
                            var ev = sp.AsElementId();
                            if (ev != null && ev != ElementId.InvalidElementId) tp.Set(ev);
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Groups loops by containment: each group starts with an outer loop followed by the loops inside it.
        /// </summary>
        private List<List<CurveLoop>> GroupCurveLoopsForBoundaries(List<CurveLoop> loops)
        {
            // A single loop is returned as its own group. Otherwise the loops are sorted largest
            // first, and each loop not yet claimed opens a group that claims every later, smaller
            // loop whose vertex-average point lies strictly inside it. For A (area 100), C (50)
            // and B (20), with B's point inside A, the result is [A, B] and [C].
            if (loops.Count == 1)
                return new List<List<CurveLoop>> { loops };

            var loopsWithArea = loops.Select(l => (Loop: l, Area: CalculateLoopArea(l))).OrderByDescending(x => x.Area).ToList();
            var groupedLoops = new List<List<CurveLoop>>();
            var handled = new bool[loopsWithArea.Count];

            for (int i = 0; i < loopsWithArea.Count; i++)
            {
                if (handled[i]) continue;

                var group = new List<CurveLoop> { loopsWithArea[i].Loop };
                handled[i] = true;

                for (int j = i + 1; j < loopsWithArea.Count; j++)
                {
                    if (handled[j]) continue;

                    var centroidJ = GetLoopCentroid(loopsWithArea[j].Loop);
                    // Only the loop that opened the group is tested, never a loop already added to
                    // it.
                    if (centroidJ != null && IsPointStrictlyInsideLoop(centroidJ, loopsWithArea[i].Loop))
                    {
                        group.Add(loopsWithArea[j].Loop);
                        handled[j] = true;
                        Log($"{Strings.bSx()}{j + 1}{Strings.bFi()}{loopsWithArea[j].Area.ToString(Strings.aee())}{Strings.bFj()}{i + 1}{Strings.bFK()}");
                    }
                    else
                    {
                        Log($"{Strings.bSx()}{j + 1}{Strings.bFi()}{loopsWithArea[j].Area.ToString(Strings.aee())}{Strings.bFJ()}");
                    }
                }

                groupedLoops.Add(group);
            }
            return groupedLoops;
        }

        /// <summary>
        /// Counts the crossings of a ray from pt toward +X with the straight segment between each
        /// curve's end points, in XY only; an odd count means inside. The half-open test on Y
        /// counts a vertex on the ray once. For the square from (0,0) to (10,10) and pt (5,5), only
        /// the right edge at x 10 is crossed, so the count is 1 and the point is inside. Null input
        /// or an exception gives false.
        /// </summary>
        private bool IsPointStrictlyInsideLoop(XYZ pt, CurveLoop loop)
        {
            if (loop == null || pt == null) return false;

            try
            {
                // Ray casting in XY.
                int intersections = 0;
                foreach (Curve c in loop)
                {
                    var p0 = c.GetEndPoint(0);
                    var p1 = c.GetEndPoint(1);

                    if ((p0.Y <= pt.Y && p1.Y > pt.Y) || (p1.Y <= pt.Y && p0.Y > pt.Y))
                    {
                        double t = (pt.Y - p0.Y) / (p1.Y - p0.Y);
                        double ix = p0.X + t * (p1.X - p0.X);
                        if (pt.X < ix)
                        {
                            intersections++;
                        }
                    }
                }

                return (intersections % 2 == 1);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Drops very short edges and merges collinear neighbouring lines.
        /// </summary>
        private CurveLoop RepairPlanarFaceLoop(CurveLoop loop, double tolerance = 0.003)
        {
            // Edges shorter than tolerance are dropped, and when this leaves a gap longer than
            // tolerance between the previous kept edge and the next edge, a bridging line is
            // added. Adjacent lines with the same direction that meet end to start are then merged
            // one pair at a time, restarting the scan after each merge. The input loop comes back
            // unchanged when fewer than three edges remain, the rebuilt loop does not close, or
            // anything throws.
            if (loop == null) return null;
            try
            {
                var curves = new List<Curve>();
                foreach (Curve c in loop) curves.Add(c);
                if (curves.Count < 3) return loop;

                var filtered = new List<Curve>();
                for (int i = 0; i < curves.Count; i++)
                {
                    if (curves[i].Length >= tolerance)
                    {
                        filtered.Add(curves[i]);
                    }
                    else if (filtered.Count > 0)
                    {
                        var prevEnd = filtered[filtered.Count - 1].GetEndPoint(1);
                        var nextStart = curves[(i + 1) % curves.Count].GetEndPoint(0);
                        if (prevEnd.DistanceTo(nextStart) > tolerance)
                        {
                            try { filtered.Add(Line.CreateBound(prevEnd, nextStart)); }
                            catch { }
                        }
                    }
                }
                if (filtered.Count < 3) return loop;

                bool changed = true;
                // Merging stops at three edges, so a loop is never reduced below a triangle.
                while (changed && filtered.Count > 3)
                {
                    changed = false;
                    for (int i = 0; i < filtered.Count; i++)
                    {
                        var li = filtered[i] as Line;
                        int j = (i + 1) % filtered.Count;
                        var lj = filtered[j] as Line;
                        if (li == null || lj == null) continue;

                        var dir1 = li.Direction;
                        var dir2 = lj.Direction;
                        if (Math.Abs(dir1.DotProduct(dir2) - 1.0) < 0.0001
                            && li.GetEndPoint(1).DistanceTo(lj.GetEndPoint(0)) < 0.000001)
                        {
                            try
                            {
                                var merged = Line.CreateBound(li.GetEndPoint(0), lj.GetEndPoint(1));
                                filtered[i] = merged;
                                filtered.RemoveAt(j);
                                if (j == 0)
                                {
                                    i = -1;
                                }
                                changed = true;
                                break;
                            }
                            catch { }
                        }
                    }
                }

                if (filtered.Count < 3) return loop;

                var repaired = new CurveLoop();
                foreach (var c in filtered)
                {
                    try { repaired.Append(c); }
                    catch { return loop; }
                }
                return repaired.IsOpen() ? loop : repaired;
            }
            catch
            {
                return loop;
            }
        }

        /// <summary>
        /// Splits a ceiling whose sketch holds several separate outer boundaries into one ceiling per boundary.
        /// Returns the new ceiling ids, or null when nothing was split.
        /// </summary>
        private List<ElementId> DivideOne(Document doc, Ceiling ceil)
        {
            // A single profile loop, or loops forming one containment group such as an outline
            // with holes, gives null so that the caller cuts the ceiling by the solids instead.
            try
            {
                string id = ceil.Id.ToString();
                List<CurveLoop> profile = GetProfileCurveLoops(ceil);
                Log($"{Strings.r()}{id}{Strings.bFk()}{profile?.Count.ToString() ?? Strings.lG()}{Strings.Tb()}");
                if (profile == null || profile.Count <= 1) return null;

                var opts = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
                // The profile is flattened to the top of the ceiling's largest solid, falling back
                // to the level elevation and then to 0.
                double? solidTop = ExtractSolid(ceil.get_Geometry(opts))?.GetBoundingBox()?.Max.Z;
                double topZ = solidTop ?? ((doc.GetElement(ceil.LevelId) as Level)?.Elevation ?? 0.0);

                List<CurveLoop> projected = ProjectLoopsToZ(profile, topZ);
                List<List<CurveLoop>> groups = GroupCurveLoopsForBoundaries(projected);
                Log($"{Strings.r()}{id}{Strings.bFL()}{groups.Count}{Strings.Tb()}");
                if (groups.Count <= 1) return null;

                return SplitCeilingByGroups(doc, ceil, groups, id);
            }
            catch (Exception ex)
            {
                Log($"{Strings.r()}{ceil.Id}{Strings.bFl()}{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// All or nothing. One ceiling is created per non-empty group, each in its own transaction.
        /// If any of them fails, the created ones are deleted and null is returned with the source
        /// untouched. The source is deleted only when every group succeeded, and if that deletion
        /// does not commit, the new ceilings are deleted as well. The ids are returned only once
        /// the source is gone.
        /// </summary>
        private List<ElementId> SplitCeilingByGroups(Document doc, Ceiling ceil, List<List<CurveLoop>> groups, string id)
        {
            var ceilingType = ceil.Document.GetElement(ceil.GetTypeId()) as CeilingType;
            var level = doc.GetElement(ceil.LevelId) as Level;
            double heightOffset = ceil.get_Parameter(HeightOffsetParameter)?.AsDouble() ?? 0;
            // A missing level returns null before anything is created.
            if (level == null) return null;

            // Empty groups are skipped and do not count toward expected.
            int expected = groups.Count(g => g.Count > 0);
            Log($"{Strings.r()}{id}{Strings.bFM()}{expected}{Strings.bSY()}");

            var created = new List<ElementId>();
            foreach (var group in groups)
            {
                if (group.Count == 0) continue;
                using (var tx = new Transaction(doc, $"{Strings.bFN()}{id}{Strings.S()}"))
                {
                    try
                    {
                        tx.Start();
                        tx.SetFailureHandlingOptions(CreateFailureOptions(tx));
                        // The group loops are passed in their projected order and direction,
                        // without InvertLoopsForCreateIfNeeded.
                        ElementId newId = CreateCeilingFromCurveLoops(doc, new List<CurveLoop>(group), ceilingType, level, heightOffset, ceil);
                        // The commit runs only when creation gave a valid id, because && stops at
                        // the first false operand; otherwise the still open transaction is rolled
                        // back.
                        if (newId != null && newId != ElementId.InvalidElementId && tx.Commit() == TransactionStatus.Committed)
                        {
                            created.Add(newId);
                            Log($"{Strings.r()}{id}{Strings.bSy()}{newId}");
                        }
                        else if (tx.GetStatus() == TransactionStatus.Started)
                        {
                            TxCheck.RollBackIfOpen(tx);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"{Strings.r()}{id}{Strings.bdY()}{ex.Message}");
                        if (tx.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(tx);
                    }
                }
            }

            if (created.Count != expected)
            {
                Log($"{Strings.r()}{id}{Strings.bSZ()}{created.Count}{Strings.aGN()}{expected}{Strings.bSz()}");
                if (created.Count > 0)
                {
                    using (var tx = new Transaction(doc, $"{Strings.bsA()}{id}{Strings.S()}"))
                    {
                        try
                        {
                            tx.Start();
                            foreach (ElementId cid in created) doc.Delete(cid);
                            TxCheck.CommitOrThrow(tx);
                        }
                        catch { if (tx.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(tx); }
                    }
                }
                return null;
            }

            bool deleted = false;
            using (var tx = new Transaction(doc, $"{Strings.bsa()}{id}{Strings.S()}"))
            {
                try
                {
                    tx.Start();
                    var options = tx.GetFailureHandlingOptions();
                    // This deletion uses the failure preprocessor but not the clear-after-rollback
                    // setting that CreateFailureOptions adds.
                    options.SetFailuresPreprocessor(new FailureWarningPreprocessor());
                    tx.SetFailureHandlingOptions(options);
                    doc.Delete(ceil.Id);
                    deleted = tx.Commit() == TransactionStatus.Committed;
                    Log($"{Strings.r()}{id}{Strings.bsB()}{(deleted ? Strings.aT() : Strings.bsb())}");
                }
                catch (Exception ex)
                {
                    Log($"{Strings.r()}{id}{Strings.bdy()}{ex.Message}");
                    if (tx.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(tx);
                }
            }

            if (!deleted)
            {
                using (var tx = new Transaction(doc, $"{Strings.bsA()}{id}{Strings.S()}"))
                {
                    try
                    {
                        tx.Start();
                        foreach (ElementId cid in created)
                        {
                            try { doc.Delete(cid); }
                            catch { }
                        }
                        TxCheck.CommitOrThrow(tx);
                    }
                    catch { if (tx.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(tx); }
                }
                return null;
            }
            return created;
        }

        /// <summary>
        /// Logs the category and type of a newly created element. A non-ceiling element reports its
        /// .NET type name in place of a Revit type name. A second line is logged when the category
        /// matches none of the compared strings. Nothing here changes the model.
        /// </summary>
        private void LogCreatedElement(Document doc, ElementId elementId, string context)
        {
            if (elementId == null || elementId == ElementId.InvalidElementId) return;
            try
            {
                Element element = doc.GetElement(elementId);
                string category = element?.Category?.Name ?? Strings.lG();
                string typeName = element is Ceiling
                    ? element.Document?.GetElement(element.GetTypeId())?.Name
                    : element?.GetType().Name ?? Strings.cm();
                Log($"{Strings.bFq()}{context}{Strings.bFR()}{elementId}{Strings.bFr()}{category}{Strings.bFS()}{typeName}");

                if (category != Strings.nm() && category != Strings.bsC()
                    && category.IndexOf(Strings.aEc(), StringComparison.OrdinalIgnoreCase) < 0
                    && category.IndexOf(Strings.nm(), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    Log($"{Strings.bFq()}{context}{Strings.bsc()}{category}{Strings.bFt()}");
                }
            }
            catch (Exception ex)
            {
                Log(Strings.bFq() + context + Strings.bFU() + ex.Message);
            }
        }

        /// <summary>
        /// Logs the area of an opening loop against the main boundary, plus a second line when the
        /// ratio exceeds 0.85. An opening of 90 in a boundary of 100 gives 0.9 and triggers it. A
        /// boundary area of zero gives ratio 0. Exceptions are swallowed.
        /// </summary>
        private void CheckProjections(string context, CurveLoop rloop, CurveLoop mainLoop, ElementId originalId)
        {
            try
            {
                double rArea = CalculateLoopArea(rloop);
                double mArea = CalculateLoopArea(mainLoop);
                double ratio = mArea > 1e-9 ? rArea / mArea : 0;

                Log($"{Strings.bFq()}{context}{Strings.bFu()}{Strings.bFV()}{rArea.ToString(Strings.beF())}{Strings.bFv()}{mArea.ToString(Strings.beF())}{Strings.BJY()}{ratio.ToString(Strings.bFW())}");

                if (ratio > 0.85)
                {
                    Log($"{Strings.bFq()}{context}{Strings.bFw()}{ratio.ToString(Strings.amt())}{Strings.Cu()}{Strings.bFX()}{originalId}");
                }
            }
            catch { }
        }

        /// <summary>
        /// Narrows the element id's 64-bit Value to an int for the CSV rows.
        /// </summary>
        private static int ToIntId(ElementId id)
        {
            return (int)id.Value;
        }

        /// <summary>
        /// Treats two loops as touching when an end point of a lies within search of an end point
        /// of b, or when the midpoint of a curve of a, at normalized parameter 0.5, lies within
        /// search of a curve of b. Null loops or an exception give false.
        /// </summary>
        private bool CheckLoopsIntersect(CurveLoop a, CurveLoop b, double search = 0.02)
        {
            if (a == null || b == null) return false;
            try
            {
                var ptsB = new List<XYZ>();
                foreach (Curve cb in b)
                {
                    ptsB.Add(cb.GetEndPoint(0));
                    ptsB.Add(cb.GetEndPoint(1));
                }
                foreach (Curve ca in a)
                {
                    var pa0 = ca.GetEndPoint(0);
                    var pa1 = ca.GetEndPoint(1);
                    foreach (var pt in ptsB)
                    {
                        if (pa0.DistanceTo(pt) < search || pa1.DistanceTo(pt) < search)
                            return true;
                    }
                }
                foreach (Curve ca in a)
                {
                    var mid = ca.Evaluate(0.5, true);
                    foreach (Curve cb in b)
                    {
                        if (cb.Distance(mid) < search) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// XY extent of the start points of the loop's curves. An empty loop yields MaxValue minima
        /// and MinValue maxima.
        /// </summary>
        private (double MinX, double MinY, double MaxX, double MaxY) GetLoopBoundingBox(CurveLoop loop)
        {
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (Curve c in loop)
            {
                var pt = c.GetEndPoint(0);
                if (pt.X < minX) minX = pt.X;
                if (pt.Y < minY) minY = pt.Y;
                if (pt.X > maxX) maxX = pt.X;
                if (pt.Y > maxY) maxY = pt.Y;
            }
            return (minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Box containment with 0.01 slack on each side: an inner box reaching 10.005 still fits an
        /// outer box that ends at 10.0.
        /// </summary>
        private bool LoopFitsInsideOuter(
            (double MinX, double MinY, double MaxX, double MaxY) inner,
            (double MinX, double MinY, double MaxX, double MaxY) outer)
        {
            const double tolerance = 0.01;
            return inner.MinX >= outer.MinX - tolerance
                && inner.MinY >= outer.MinY - tolerance
                && inner.MaxX <= outer.MaxX + tolerance
                && inner.MaxY <= outer.MaxY + tolerance;
        }

        /// <summary>
        /// Averages the start points of the curves in X and Y and takes Z from the first point; the
        /// containment tests use this vertex average. An empty loop gives null. For the square with
        /// corners (0,0), (4,0), (4,4) and (0,4), it returns (2,2).
        /// </summary>
        private XYZ GetLoopCentroid(CurveLoop loop)
        {
            var pts = loop.Select(c => c.GetEndPoint(0)).ToList();
            if (pts.Count == 0) return null;
            double avgX = pts.Average(p => p.X);
            double avgY = pts.Average(p => p.Y);
            double avgZ = pts[0].Z;
            return new XYZ(avgX, avgY, avgZ);
        }

        /// <summary>
        /// The tolerance widens the box on every side, so points on an edge or just outside it
        /// count as inside.
        /// </summary>
        private bool IsPointInsideBBox(XYZ pt, (double MinX, double MinY, double MaxX, double MaxY) bb, double tolerance = 0.01)
        {
            return pt.X >= bb.MinX - tolerance && pt.X <= bb.MaxX + tolerance &&
                   pt.Y >= bb.MinY - tolerance && pt.Y <= bb.MaxY + tolerance;
        }

        /// <summary>
        /// Clips a hole loop to a region by intersecting their extrusions, returning the top loops at topZ.
        /// </summary>
        private List<CurveLoop> IntersectLoopWithRegion(CurveLoop hole, CurveLoop region, double topZ, double thickness)
        {
            // Both loops are made counter-clockwise and extruded from baseZ up to topZ. The two
            // extrusions are intersected, and the top faces of the common solid give the clipped
            // loops at topZ. The height is at least 0.1, so a thickness of 0.05 still uses 0.1. A
            // failed step gives an empty list, while an exception returns the whole hole flattened
            // to topZ, unclipped.
            double height = Math.Max(thickness, 0.1);
            double baseZ = topZ - height;
            try
            {
                List<CurveLoop> holeAtBase = ProjectLoopsToZ(new List<CurveLoop> { hole }, baseZ);
                if (holeAtBase.Count == 0) return new List<CurveLoop>();

                CurveLoop holeLoop = holeAtBase[0];
                try
                {
                    // A failing direction test leaves the loop as it was.
                    if (!holeLoop.IsCounterclockwise(XYZ.BasisZ))
                        holeLoop = InvertLoopDirection(holeLoop);
                }
                catch { }

                Solid holeSolid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { holeLoop }, XYZ.BasisZ, height);
                if (holeSolid == null) return new List<CurveLoop>();

                List<CurveLoop> regionAtBase = ProjectLoopsToZ(new List<CurveLoop> { region }, baseZ);
                if (regionAtBase.Count == 0) return new List<CurveLoop>();

                CurveLoop regionLoop = regionAtBase[0];
                try
                {
                    if (!regionLoop.IsCounterclockwise(XYZ.BasisZ))
                        regionLoop = InvertLoopDirection(regionLoop);
                }
                catch { }

                Solid regionSolid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { regionLoop }, XYZ.BasisZ, height);
                if (regionSolid == null) return new List<CurveLoop>();

                // ExecuteBoolean returns null when the two extrusions do not overlap, which leads
                // to an empty list.
                Solid common = ExecuteBoolean(holeSolid, regionSolid, BooleanOperationsType.Intersect);
                if (common == null) return new List<CurveLoop>();

                List<CurveLoop> topLoops = GetTopFaceLoops(common);
                if (topLoops == null || topLoops.Count == 0) return new List<CurveLoop>();

                List<CurveLoop> result = ProjectLoopsToZ(topLoops, topZ);
                Log($"{Strings.bsD()}{result.Count}{Strings.bFY()}");
                return result;
            }
            catch (Exception ex)
            {
                Log(Strings.bsd() + ex.Message);
                return ProjectLoopsToZ(new List<CurveLoop> { hole }, topZ);
            }
        }

        /// <summary>
        /// Extrudes the outer loop (with optional holes) from topZ - thickness up to topZ.
        /// </summary>
        private Solid BuildCeilingSolid(CurveLoop outer, double topZ, double thickness, List<CurveLoop> holes = null)
        {
            // Returns null for a missing outer loop or a thickness under 1e-6. The outer loop is
            // made counter-clockwise and the holes clockwise, and the solid spans from topZ minus
            // thickness up to topZ.
            if (outer == null || thickness < 1e-6) return null;

            double baseZ = topZ - thickness;
            var loops = new List<CurveLoop>();
            List<CurveLoop> projectedOuter = ProjectLoopsToZ(new List<CurveLoop> { outer }, baseZ);
            if (projectedOuter.Count == 0) return null;

            CurveLoop outerLoop = projectedOuter[0];
            try
            {
                if (!outerLoop.IsCounterclockwise(XYZ.BasisZ))
                    outerLoop = InvertLoopDirection(outerLoop);
            }
            catch { }
            loops.Add(outerLoop);

            if (holes != null && holes.Count > 0)
            {
                foreach (CurveLoop hole in ProjectLoopsToZ(holes, baseZ))
                {
                    CurveLoop holeLoop = hole;
                    try
                    {
                        if (holeLoop.IsCounterclockwise(XYZ.BasisZ))
                            holeLoop = InvertLoopDirection(holeLoop);
                    }
                    catch { }
                    loops.Add(holeLoop);
                }
            }

            try
            {
                Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, thickness);
                if (solid != null && solid.Volume > 1e-9) return solid;
            }
            catch (Exception ex)
            {
                Log(Strings.bsE() + ex.Message);
            }

            // If the extrusion with holes fails or is empty, the outer loop alone is tried, so the
            // caller still gets a solid, only without holes.
            if (holes != null && holes.Count > 0)
            {
                try
                {
                    Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loops[0] }, XYZ.BasisZ, thickness);
                    if (solid != null && solid.Volume > 1e-9)
                    {
                        Log(Strings.bse());
                        return solid;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Edge loops of the highest upward-facing planar faces of a solid.
        /// </summary>
        private List<CurveLoop> GetTopFaceLoops(Solid solid)
        {
            // Works in two passes. The first finds the highest origin Z among planar faces whose
            // normal is within 0.01 of +Z; the second collects the edge loops of those faces lying
            // within 0.01 of that height. A solid with a stepped top gives only the loops of its
            // highest level, and a solid without an upward planar face gives an empty list.
            double maxZ = double.MinValue;
            foreach (Face face in solid.Faces)
            {
                var pf = face as PlanarFace;
                if (pf == null || Math.Abs(pf.FaceNormal.Z - 1.0) > 0.01) continue;
                if (pf.Origin.Z > maxZ) maxZ = pf.Origin.Z;
            }
            if (maxZ == double.MinValue) return new List<CurveLoop>();

            var result = new List<CurveLoop>();
            foreach (Face face in solid.Faces)
            {
                var pf = face as PlanarFace;
                if (pf == null || Math.Abs(pf.FaceNormal.Z - 1.0) > 0.01 || Math.Abs(pf.Origin.Z - maxZ) > 0.01) continue;
                var lls = pf.GetEdgesAsCurveLoops()?.ToList();
                if (lls != null && lls.Count > 0) result.AddRange(lls);
            }
            return result;
        }

        /// <summary>
        /// Flattens loops to the given Z; arcs stay arcs, other curves become lines.
        /// </summary>
        private List<CurveLoop> ProjectLoopsToZ(List<CurveLoop> loops, double z)
        {
            // Each arc is rebuilt through its flattened end points and midpoint, and every other
            // curve becomes a straight line between its flattened end points. A non-arc curve
            // whose end points are closer than 0.00328, a failed append or an open result drops
            // the whole loop, so the output can hold fewer loops than the input and callers check
            // the count.
            var result = new List<CurveLoop>();
            foreach (CurveLoop loop in loops)
            {
                var projected = new CurveLoop();
                bool ok = true;
                foreach (Curve c in loop)
                {
                    try
                    {
                        if (c is Arc arc)
                        {
                            XYZ a0 = arc.GetEndPoint(0);
                            XYZ a1 = arc.GetEndPoint(1);
                            XYZ am = arc.Evaluate(0.5, true);
                            projected.Append(Arc.Create(new XYZ(a0.X, a0.Y, z), new XYZ(a1.X, a1.Y, z), new XYZ(am.X, am.Y, z)));
                        }
                        else
                        {
                            XYZ p0 = c.GetEndPoint(0);
                            XYZ p1 = c.GetEndPoint(1);
                            if (p0.DistanceTo(p1) < 0.00328)
                            {
                                ok = false;
                                break;
                            }
                            projected.Append(Line.CreateBound(new XYZ(p0.X, p0.Y, z), new XYZ(p1.X, p1.Y, z)));
                        }
                    }
                    catch
                    {
                        ok = false;
                        break;
                    }
                }
                if (ok && !projected.IsOpen()) result.Add(projected);
            }
            return result;
        }

        /// <summary>
        /// Orders loops by area; the largest becomes counter-clockwise, the others clockwise.
        /// </summary>
        private List<CurveLoop> InvertLoopsForCreateIfNeeded(List<CurveLoop> loops)
        {
            // Loops are sorted by area, largest first. The first is made counter-clockwise about
            // +Z and the others clockwise, inverting only the loops that run the wrong way. Null
            // or empty input is returned as it is.
            if (loops == null || loops.Count == 0) return loops;

            var sorted = loops.Select(l => (Loop: l, Area: CalculateLoopArea(l))).OrderByDescending(x => x.Area).ToList();
            var result = new List<CurveLoop>();
            for (int i = 0; i < sorted.Count; i++)
            {
                CurveLoop loop = sorted[i].Loop;
                bool isOuter = i == 0;
                bool ccw = loop.IsCounterclockwise(XYZ.BasisZ);
                if (isOuter && !ccw) loop = InvertLoopDirection(loop);
                if (!isOuter && ccw) loop = InvertLoopDirection(loop);
                result.Add(loop);
            }
            return result;
        }

        /// <summary>
        /// Reverses both the order of the curves and each curve itself, so the loop stays connected
        /// end to start.
        /// </summary>
        private CurveLoop InvertLoopDirection(CurveLoop loop)
        {
            var curves = new List<Curve>();
            foreach (Curve c in loop) curves.Add(c);
            curves.Reverse();

            var invertedLoop = new CurveLoop();
            foreach (Curve c in curves)
            {
                invertedLoop.Append(c.CreateReversed());
            }
            return invertedLoop;
        }

        /// <summary>
        /// Shoelace formula over the start points of the curves in XY, so each curve counts as the
        /// straight chord to the next start point. Taking the absolute value makes the result
        /// independent of direction; a 10 by 10 square gives 100.
        /// </summary>
        private double CalculateLoopArea(CurveLoop loop)
        {
            var pts = loop.Select(c => c.GetEndPoint(0)).ToList();
            double sum = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p1 = pts[i];
                // The modulo wraps the last point back to the first, which closes the polygon.
                var p2 = pts[(i + 1) % pts.Count];
                sum += p1.X * p2.Y - p2.X * p1.Y;
            }
            return Math.Abs(sum) / 2.0;
        }

        /// <summary>
        /// Must run inside an open transaction. Creates the ceiling from the loops with the given
        /// type and level; any exception, including one caused by a null ceilingType or level, is
        /// logged and gives null. After creation the height offset is set, then the generic copy
        /// and the phase copy run when a source is given. Later failures are swallowed or logged,
        /// so the returned id can belong to a ceiling with only some values copied.
        /// </summary>
        private ElementId CreateCeilingFromCurveLoops(Document doc, List<CurveLoop> loops,
                                                       CeilingType ceilingType, Level level,
                                                       double heightOffset, Ceiling sourceCeiling = null)
        {
            Ceiling newCeiling = null;
            try
            {
                newCeiling = Ceiling.Create(
                    doc,
                    loops,
                    ceilingType.Id,
                    level.Id);
                Log(Strings.bsF() + (newCeiling != null ? Strings.bfa() + newCeiling.Id : Strings.lG()));
            }
            catch (TargetInvocationException tie)
            {
                // When present, the inner exception is logged instead of the wrapper.
                Exception inner = tie.InnerException ?? tie;
                Log($"{Strings.bsf()}{inner.GetType().Name}{Strings.oZ()}{inner.Message}");
                return null;
            }
            catch (Exception ex2)
            {
                Log($"{Strings.bsf()}{ex2.GetType().Name}{Strings.oZ()}{ex2.Message}");
                return null;
            }

            if (newCeiling == null) return null;

            try
            {
                // A failure to set the offset is ignored.
                newCeiling.get_Parameter(HeightOffsetParameter)?.Set(heightOffset);
            }
            catch { }

            if (sourceCeiling != null)
            {
                try
                {
                    // The generic copy runs first. If it throws, the exception is logged and the
                    // phase copy still runs.
                    SetCeilingProperties(sourceCeiling, newCeiling);
                }
                catch (Exception ex)
                {
                    Log(Strings.bsG() + ex.Message);
                }
                CopyCeilingProperties(sourceCeiling, newCeiling);
            }

            return newCeiling.Id;
        }

        /// <summary>
        /// Returns the largest solid of the geometry, looking into instances.
        /// </summary>
        private Solid ExtractSolid(GeometryElement ge)
        {
            // Keeps the solid with the largest volume and searches geometry instances recursively.
            // Geometry without a positive-volume solid gives null.
            if (ge == null) return null;
            Solid best = null;
            double bestV = 0;
            foreach (GeometryObject go in ge)
            {
                if (go is Solid s && s.Volume > bestV) { bestV = s.Volume; best = s; }
                else if (go is GeometryInstance gi)
                {
                    Solid sub = ExtractSolid(gi.GetInstanceGeometry());
                    if (sub != null && sub.Volume > bestV) { bestV = sub.Volume; best = sub; }
                }
            }
            return best;
        }

        private Solid ExecuteBoolean(Solid s1, Solid s2, BooleanOperationsType opType)
        {
            // An exception, a null result or a volume of 1e-9 or less all give null, so callers
            // only need to test for null.
            try
            {
                Solid r = BooleanOperationsUtils.ExecuteBooleanOperation(s1, s2, opType);
                return (r != null && r.Volume > 1e-9) ? r : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Failure options used by most transactions in this handler: failures go to
        /// FailureWarningPreprocessor and are cleared after a rollback.
        /// </summary>
        internal static FailureHandlingOptions CreateFailureOptions(Transaction t)
        {
            var o = t.GetFailureHandlingOptions();
            o.SetFailuresPreprocessor(new FailureWarningPreprocessor());
            o.SetClearAfterRollback(true);
            return o;
        }

        /// <summary>
        /// One output line, pairing a source ceiling with one ceiling that replaced it. TargetCount
        /// is the number of pieces made from the same source, so it repeats on each of that
        /// source's rows.
        /// </summary>
        private class CsvRow
        {
            public int SourceId;
            public string SourceCategory;
            public string SourceTypeName;
            public int TargetId;
            public string TargetCategory;
            public string TargetTypeName;
            public int TargetCount;
        }

        /// <summary>
        /// Deletes warnings, resolves errors where possible and rolls back otherwise.
        /// </summary>
        private class FailureWarningPreprocessor : IFailuresPreprocessor
        {
            /// <summary>
            /// Every failure is logged. Warnings are deleted, and other failures that offer the
            /// resolution type numbered 4 have it applied. A failure without that resolution, or
            /// one whose resolution throws, makes the method return the cast value 2 instead of
            /// Continue.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                bool found = false;
                foreach (FailureMessageAccessor f in accessor.GetFailureMessages())
                {
                    FailureSeverity sev = f.GetSeverity();
                    Log($"{Strings.chl()}{sev}{Strings.cfT()}{f.GetDescriptionText()}");

                    if (sev == FailureSeverity.Warning)
                    {
                        accessor.DeleteWarning(f);
                    }
                    else
                    {
                        try
                        {
                            if (f.HasResolutionOfType((FailureResolutionType)4))
                            {
                                f.SetCurrentResolutionType((FailureResolutionType)4);
                                accessor.ResolveFailure(f);
                                Log(Strings.chM());
                            }
                            else
                            {
                                found = true;
                                Log(Strings.chm());
                            }
                        }
                        catch (Exception ex)
                        {
                            found = true;
                            Log(Strings.chN() + ex.Message);
                        }
                    }
                }

                if (!found) return FailureProcessingResult.Continue;
                return (FailureProcessingResult)2;
            }
        }
    }
}

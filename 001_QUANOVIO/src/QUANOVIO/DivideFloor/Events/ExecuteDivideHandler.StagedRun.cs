/*
 * Runs the floor-division job as a staged state machine. Each call performs one stage, re-raises
 * SelfEvent through SafeEvent.RaiseQueued and returns, so the next stage runs on a later
 * external-event call. The stage is chosen from shared fields in this order: a null QueuedFloorIds
 * means setup, then a non-empty QueuedFloorIds, QueuedLinkIds or QueuedOpeningIds, then the
 * isRunning and isCancelled flags. Setup builds SolidCache, and classification splits slabs into a
 * risky and a safe queue while recording their joins and void cuts. Risky slabs get openings cut
 * in batches, each queued slab is then divided one per call, and cut jobs are committed 25 at a
 * time. Joins and void cuts are then restored on the pieces, and the run ends by deleting matched
 * slabs, saving and reporting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.DivideFloor.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.DivideFloor.Events
{
    public partial class ExecuteDivideHandler : Autodesk.Revit.UI.IExternalEventHandler
    {
        /// <summary>
        /// Each stage that still has work ends with SafeEvent.RaiseQueued and return. A call that
        /// passes every queue stage with both flags already set goes straight to the delete, save
        /// and report steps at the bottom. Early error returns leave the staged fields as they are,
        /// except the link-validation failure, which calls ResetState.
        /// </summary>
        private void Execute2(UIApplication app)
        {
            // The document field takes precedence over the active UI document. With neither
            // available, the run stops before any staged state is touched.
            Document doc = document ?? app.ActiveUIDocument?.Document;
            if( doc == null)
            {
                OnError?.Invoke(Lang.T("เอกสาร Revit ไม่พร้อม — บันทึก/รีสตาร์ท Revit แล้วลอง Undo อีกครั้ง","Revit document is not available — save or restart Revit and try Undo again"));
                return;
            }

            // A null QueuedFloorIds marks a fresh run. This block builds the cutting solids and
            // recreates every queue, map and counter. It then falls straight through into
            // classification in the same call, because the new queue holds at least one slab id.
            if( QueuedFloorIds ==null)
            {
                // A null or empty TargetFloors stops the run before any solids are built.
                if (TargetFloors == null || TargetFloors.Count == 0)
                {
                    OnError?.Invoke(Lang.T("ไม่มีพื้นเป้าหมาย — เลือกพื้นหรือปักหมุดบนพื้นในโมเดล Revit","No target slabs — select slabs or use pin mode on slabs in the Revit model"));
                    return;
                }

                // Linked slabs need their link documents validated and loaded first. On failure
                // ResetState is called before returning.
                if (TargetFloors.Any(f => f.IsLinked))
                {
                    if (!ValidateAndLoadLinks(app, out string linkError))
                    {
                        OnError?.Invoke(linkError);
                        ResetState();
                        return;
                    }

                    // doc is re-read from the document field after link validation succeeds, so
                    // later steps use whatever that field holds at this point rather than the
                    // active-document fallback.
                    doc = document;
                }

                // The solid source is picked in priority order: ProvidedSolids, then CAD loops
                // with at least one outer loop, then grid curves, then the linked model in
                // TargetLink. Only the first available source is used.
                BoundingBoxXYZ extent;
                if (ProvidedSolids != null && ProvidedSolids.Count > 0)
                {
                    SolidCache = ProvidedSolids;
                }
                else if (SourceCadLoops != null && SourceCadLoops.Outers.Count > 0)
                {
                    // extent is the combined bounding box of all target slabs. A null result is
                    // diagnosed below by counting slabs that no longer resolve and slabs whose
                    // bounding box is null or throws.
                    extent = GridCellSolids.CombinedExtent(doc, TargetFloors.Select(f => f.Id));
                    if (extent == null)
                    {
                        var miss = 0; var noBb = 0;
                        foreach (FloorData fd in TargetFloors)
                        {
                            Element e = doc.GetElement(fd.Id);
                            if (e == null) { miss++; continue; }
                            // Exceptions from get_BoundingBox are swallowed, so one bad element
                            // only raises the noBb count instead of aborting the diagnosis.
                            BoundingBoxXYZ bb = null; try { bb = e.get_BoundingBox(null); } catch {}
                            if (bb == null) noBb++;
                        }
                        OnError?.Invoke(Lang.T($"หาขอบเขตพื้น {TargetFloors.Count} แผ่น (หาย:{miss} ไม่มีขอบ:{noBb})", $"Cannot get bounds for {TargetFloors.Count} slabs (missing:{miss} no bounds:{noBb})"));
                        return;
                    }
                    // The solids cover the slab extent in plan and reach 1000 feet (Revit internal
                    // units) below the lowest slab and above the highest, so every slab's
                    // thickness lies inside them. For an extent with Z from 0 to 0.5, the solids
                    // run from -1000 to 1000.5.
                    SolidCache = CadLoopService.BuildSolids(SourceCadLoops, extent,
                        extent.Min.Z - 1000, extent.Max.Z + 1000, out int overflow2, out string cadReport);
                    WriteLog("CAD loaded: " + cadReport.Replace("ตัด", "cut"));
                    // Extents are stored in feet, and multiplying by 304.8 logs them in
                    // millimetres; a Min.X of 10 feet prints as 3048.
                    WriteLog($"Bounds: X[{extent.Min.X*304.8:0.##},{extent.Max.X*304.8:0.##}] Y[{extent.Min.Y*304.8:0.##},{extent.Max.Y*304.8:0.##}] Z[{extent.Min.Z*304.8:0.##},{extent.Max.Z*304.8:0.##}]mm");
                    WriteLog($"CAD origin: {SourceCadLoops.RawExtentText}");
                    WriteLog($"Revit slabs: {SourceCadLoops.HostExtentText}");
                    // A null ColorSurvey logs a placeholder. The survey text is split on newlines
                    // so each line becomes its own log entry.
                    string[] svy = (SourceCadLoops.ColorSurvey ?? "(color survey pending)").Split('\n');
                    foreach (string ln in svy) WriteLog(ln);
                    if (!string.IsNullOrEmpty(SourceCadLoops.SkippedTypes)) WriteLog($"Skipped CAD entities (not closed/insufficient points): {SourceCadLoops.SkippedTypes}");
                    if (!string.IsNullOrEmpty(SourceCadLoops.WhereIsIt)) WriteLog($"Layer scan: {SourceCadLoops.WhereIsIt}");
                    // Per-loop detail lines are read from CadLoopService itself, not from the
                    // SourceCadLoops object.
                    foreach (string ln in CadLoopService.LoopDetail) WriteLog($"Loop: {ln}");
                    OnProgress?.Invoke(cadReport.Replace("ตัด", "cut"));
                    // CadBuildReport keeps the report text without the Replace applied for logging
                    // and progress.
                    CadBuildReport = cadReport;
                    // Zero solids ends the run here, before any queue is created, so
                    // QueuedFloorIds stays null.
                    if (SolidCache.Count == 0) { OnError?.Invoke(Lang.T("CAD ไม่ตัดพื้น (โซลิด 0): ", "CAD slabs not cut (0 solids): ") + cadReport); return; }
                }
                else if (SourceGridCurves != null && SourceGridCurves.Count > 0)
                {
                    extent = GridCellSolids.CombinedExtent(doc, TargetFloors.Select(f => f.Id));
                    if (extent == null) { OnError?.Invoke(Lang.T("หาขอบเขตพื้นไม่ได้","Cannot get slab bounds")); return; }
                    // The grid path uses the same 1000-foot vertical margin as the CAD path. Its
                    // overflow2 value only appears in the log next to the solid count.
                    SolidCache = GridCellSolids.Build(SourceGridCurves, extent,
                        extent.Min.Z - 1000, extent.Max.Z + 1000, out int overflow2);
                    WriteLog($"Grid shape built {SolidCache.Count}/{overflow2} pieces");
                    if (SolidCache.Count == 0) { OnError?.Invoke(Lang.T("กริดไม่ตัดพื้น","Grid didn't cut slabs")); return; }
                }
                else
                {
                    // With no provided solids, CAD loops or grid, a link instance is required. Its
                    // solids are collected with the link's total transform, which places them in
                    // host coordinates.
                    if (TargetLink == null)
                    {
                        OnError?.Invoke(Lang.T("ไม่มี CAD/กริด/Link — เลือก Link หรือ Import CAD หรือวาดกริด ก่อนกด Undo อีกครั้ง","No CAD/Grid/Link — pick a Link or Import CAD or draw Grid"));
                        return;
                    }

                    RevitLinkInstance li = doc.GetElement(TargetLink.Id) as RevitLinkInstance;
                    if (li == null)
                    {
                        OnError?.Invoke(Lang.T("ไม่พบ Link — เลือก/โหลดใหม่แล้วลอง Undo อีกครั้ง","Link not found — pick/reload a Link and retry"));
                        return;
                    }

                    // GetLinkDocument gives null for a link whose document is not loaded, and the
                    // run then stops with a reload message.
                    Document linkDoc = li.GetLinkDocument();
                    if (linkDoc == null)
                    {
                        OnError?.Invoke(Lang.T("โหลด Link เอกสารไม่ได้ — โหลด Link ใหม่แล้วลอง Undo อีกครั้ง","Cannot load linked doc — reload the Link and retry"));
                        return;
                    }

                    SolidCache = CollectSolidsFromDocument(linkDoc, li.GetTotalTransform());
                    // An empty solid list from the link ends the run here, as it does on the CAD
                    // and grid paths.
                    if (SolidCache.Count == 0)
                    {
                        OnError?.Invoke(Lang.T("พร้อมตัดแบบกสพช0 — Link ว่าง/โครงสร้างเปลือย แต่ง Layer ให้เห็น","Link comes out empty/no framing — check layer visibility"));
                        return;
                    }
                }

                // Every target slab is queued for classification, and all per-run queues and maps
                // are recreated so nothing from an earlier run carries over. elementMap is the one
                // exception: it is cleared in place rather than replaced.
                QueuedFloorIds = new Queue<ElementId>(TargetFloors.Select(f => f.Id));
                QueuedLinkIds = new Queue<ElementId>();
                QueuedOpeningIds = new Queue<ElementId>();
                QueuedRemovalIds = new Queue<ElementId>();
                PendingFloorResults = new List<CsvRecord>();
                loopsByElement = new Dictionary<ElementId, List<CurveLoop>>();
                ComputedFloorLoops = new Dictionary<ElementId, List<CurveLoop>>();
                FloorIdsByLink = new Dictionary<ElementId, List<ElementId>>();
                elementMap.Clear();
                FloorTypeMap = new Dictionary<ElementId, ElementId>();
                flagsByElement = new Dictionary<ElementId, List<(ElementId Id, bool IsCutting)>>();
                LinkedFloorIds = new Dictionary<ElementId, List<ElementId>>();
                // isRunning false means the opening-commit stage is still pending. isCancelled
                // false means joins and void cuts have not yet been restored. Both become true in
                // later stages.
                isRunning = false;
                isCancelled = false;
                missingHostCount = invalidCurveCount = loopsDone = 0;
                // floorsDone holds the number of queued slabs and is used as the count in progress
                // messages. floorsTotal counts slabs actually dequeued during classification.
                floorsDone = QueuedFloorIds.Count;
                floorsTotal = retryCount = failedCount = skippedCount = createdCount = loopsTotal = 0;
                // Creates the folder for appDataPath. Any failure is ignored and logging continues
                // regardless.
                try { Directory.CreateDirectory(Path.GetDirectoryName(appDataPath)); } catch { }
                WriteLog($"Slabs found {floorsDone} slabs with {SolidCache.Count} pieces");
            }

            // Classification drains the whole queue in a single call, and no transaction is opened
            // in this stage.
            if (QueuedFloorIds.Count > 0)
            {
                OnProgress?.Invoke(Lang.T($"จำแนกผลลัพธ์ไคลเพิส {floorsDone} แผ่น", $"Classifying clip results {floorsDone} slabs"));
                while (QueuedFloorIds.Count > 0)
                {
                    ElementId floorId = QueuedFloorIds.Dequeue();
                    floorsTotal++;
                    // Ids that no longer resolve to a Floor are dropped here and are not queued
                    // for any later stage.
                    Floor floor = doc.GetElement(floorId) as Floor;
                    if (floor != null)
                    {
                        // With sketch loops, the largest-area loop is taken as the outer boundary
                        // and the rest as inner loops. The inner loops, plus any loops from
                        // GetFloorLoops, are kept in ComputedFloorLoops.
                        List<CurveLoop> profileLoops = GetSketchProfileLoops(floor);
                        if (profileLoops != null && profileLoops.Count > 0)
                        {
                            loopsByElement[floorId] = profileLoops;
                            // Sorting by area descending puts the largest loop first. For example,
                            // loops with areas 120, 4 and 2 make the 120 loop the outer boundary
                            // and the other two inner loops.
                            List<CurveLoop> sortedLoops = profileLoops.OrderByDescending(c => GetCachedArea(c)).ToList();
                            List<CurveLoop> innerLoops = sortedLoops.Skip(1).ToList();
                            List<CurveLoop> floorLoops = GetFloorLoops(floor);
                            if (floorLoops?.Count > 0)
                            {
                                innerLoops.AddRange(floorLoops);
                            }

                            if (innerLoops.Count > 0)
                            {
                                ComputedFloorLoops[floorId] = innerLoops;
                            }

                            // A slab is risky when any non-largest loop's bounds are not inside
                            // the largest loop's bounds; for example, a second region lying beside
                            // the main one rather than inside it. Risky slabs go to QueuedLinkIds
                            // and all others to QueuedOpeningIds, so a single-loop slab is always
                            // queued as safe.
                            bool hasOutsideLoop = false;
                            if (profileLoops.Count > 1)
                            {
                                var outerBounds = GetCachedBounds(sortedLoops[0]);
                                hasOutsideLoop = sortedLoops.Skip(1).Any(loop => !IsBoundsInside(GetCachedBounds(loop), outerBounds));
                            }

                            if (hasOutsideLoop)
                            {
                                QueuedLinkIds.Enqueue(floorId);
                            }
                            else
                            {
                                QueuedOpeningIds.Enqueue(floorId);
                            }
                        }
                        else
                        {
                            // Without sketch loops, the slab is treated as safe and only its
                            // GetFloorLoops result is kept.
                            List<CurveLoop> floorLoops = GetFloorLoops(floor);
                            if (floorLoops?.Count > 0)
                            {
                                ComputedFloorLoops[floorId] = floorLoops;
                            }

                            QueuedOpeningIds.Enqueue(floorId);
                        }

                        // Existing joins are captured before the slab is divided, together with
                        // whether each joined element cuts this slab, so the restore stage can
                        // rejoin the pieces in the same order. An exception here only loses the
                        // join record for this slab.
                        try
                        {
                            ICollection<ElementId> joinedIds = JoinGeometryUtils.GetJoinedElements(doc, floor);
                            if (joinedIds != null && joinedIds.Count > 0)
                            {
                                List<(ElementId Id, bool IsCutting)> joins = new List<(ElementId, bool)>();
                                foreach (ElementId joinedId in joinedIds)
                                {
                                    Element e = doc.GetElement(joinedId);
                                    if (e != null)
                                    {
                                        // If the join order cannot be read, the element is
                                        // recorded as not cutting.
                                        bool isCutting = false;
                                        try
                                        {
                                            isCutting = JoinGeometryUtils.IsCuttingElementInJoin(doc, e, floor);
                                        }
                                        catch
                                        {
                                        }

                                        joins.Add((joinedId, isCutting));
                                    }
                                }

                                if (joins.Count > 0)
                                {
                                    flagsByElement[floorId] = joins;
                                }
                            }
                        }
                        catch
                        {
                        }

                        // Void instances that cut the slab are recorded in LinkedFloorIds under
                        // the slab id, so the restore stage can apply them to the pieces. Errors
                        // only skip the record.
                        try
                        {
                            if (InstanceVoidCutUtils.CanBeCutWithVoid(floor))
                            {
                                ICollection<ElementId> voidIds = InstanceVoidCutUtils.GetCuttingVoidInstances(floor);
                                if (voidIds != null && voidIds.Count > 0)
                                {
                                    LinkedFloorIds[floorId] = voidIds.ToList();
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // Risky slabs are reordered by ascending CountLoops. failedCount is set to the
                // number of risky slabs; it is the denominator of path-1 progress, with retryCount
                // as the numerator.
                List<ElementId> orderedRisky = QueuedLinkIds.OrderBy(CountLoops).ToList();
                QueuedLinkIds = new Queue<ElementId>(orderedRisky);
                failedCount = QueuedLinkIds.Count;
                int safeCount = QueuedOpeningIds.Count;
                WriteLog($"Classify: safe {safeCount}" + $"/risky {failedCount}" + $", legacy interior cutouts listed {ComputedFloorLoops.Count}" + $", mixed-op {flagsByElement.Count}" + $", voids {LinkedFloorIds.Count}" + " slabs");
                // With no risky slabs, the message announces building the safe slabs; otherwise it
                // announces path 1 with the risky count.
                if (failedCount <= 0)
                {
                    OnProgress?.Invoke(Lang.T($"กำลังสร้าง {QueuedOpeningIds.Count} แผ่น...", $"Building {QueuedOpeningIds.Count} host(s)..."));
                }
                else
                {
                    OnProgress?.Invoke(Lang.T($"ตัจแบบที่ 1/โหมดรู: [{failedCount}] แผ่น...", $"Path 1 / cutouts stage: [{failedCount}] host(s)..."));
                }

                // Classification always ends the call here. The next call starts on the risky
                // queue, or on the safe queue if the risky queue is empty.
                SafeEvent.RaiseQueued(SelfEvent);
                return;
            }

            // Path 1 handles risky slabs: a large slab is processed alone in its own call, and
            // smaller ones are cut together in one batch transaction.
            if (QueuedLinkIds.Count > 0)
            {
                OnProgress?.Invoke(Lang.T($"ตัจแบบที่ 1/โหมดรู: ตัดเร่ง {retryCount}/{failedCount}", $"Path 1 / cutouts stage: {retryCount}/{failedCount}"));
                // The head slab's curve count is the total number of curves in its recorded sketch
                // profile loops, or 0 if none were recorded. At 100 or more, the slab goes to
                // ProcessFloor alone and the call returns.
                int curveCount = loopsByElement.TryGetValue(QueuedLinkIds.Peek(), out List<CurveLoop> peekLoops) ? peekLoops.Sum(c => c.NumberOfCurves()) : 0;
                if (curveCount >= 100)
                {
                    ElementId bigId = QueuedLinkIds.Dequeue();
                    retryCount++;
                    Floor bigFloor = doc.GetElement(bigId) as Floor;
                    if (bigFloor != null)
                    {
                        // Pieces returned by ProcessFloor join the safe queue, and FloorTypeMap
                        // points each piece back to the original slab. If no pieces came back, the
                        // slab itself goes to the safe queue for normal division.
                        List<ElementId> pieceIds = ProcessFloor(doc, bigFloor, bigId);
                        if (pieceIds?.Count > 0)
                        {
                            WriteLog("[big->schemeA] " + $"{bigId} spans {curveCount}" + $" px-scale -> {pieceIds.Count} piece(s).");
                            foreach (ElementId pieceId in pieceIds)
                            {
                                QueuedOpeningIds.Enqueue(pieceId);
                                FloorTypeMap[pieceId] = bigId;
                            }
                        }
                        else
                        {
                            QueuedOpeningIds.Enqueue(bigId);
                        }
                    }

                    SafeEvent.RaiseQueued(SelfEvent);
                    return;
                }

                // Smaller slabs are gathered up to 30 per batch. Gathering stops early when the
                // next head reaches 100 curves, so that slab is handled alone on the next call. A
                // slab whose BuildFloorLoopGroups result is null goes straight to the safe queue.
                List<(Floor Floor, ElementId Id, List<List<CurveLoop>> PrecomputedLoops)> batch = new List<(Floor, ElementId, List<List<CurveLoop>>)>();
                while (QueuedLinkIds.Count > 0 && batch.Count < 30)
                {
                    // The same 100-curve test is applied to each new head, with missing loop
                    // records counting as 0 curves.
                    if ((loopsByElement.TryGetValue(QueuedLinkIds.Peek(), out List<CurveLoop> nextLoops) ? nextLoops.Sum(c => c.NumberOfCurves()) : 0) >= 100)
                    {
                        break;
                    }

                    ElementId batchId = QueuedLinkIds.Dequeue();
                    retryCount++;
                    Floor batchFloor = doc.GetElement(batchId) as Floor;
                    if (batchFloor != null)
                    {
                        List<List<CurveLoop>> loopGroups = BuildFloorLoopGroups(doc, batchFloor, batchId);
                        if (loopGroups != null)
                        {
                            batch.Add((batchFloor, batchId, loopGroups));
                        }
                        else
                        {
                            QueuedOpeningIds.Enqueue(batchId);
                        }
                    }
                }

                // All openings in the batch are created in one transaction that has the failure
                // preprocessor attached and clears failures after rollback. The using declaration
                // disposes the transaction when this block ends.
                if (batch.Count > 0)
                {
                    using Transaction tx = new Transaction(doc, $"แบ่งพื้น — ตัดรู {batch.Count}" + " แผ่น (ตัววัดความยาก)");
                    try
                    {
                        tx.Start();
                        FailureHandlingOptions options = tx.GetFailureHandlingOptions();
                        options.SetFailuresPreprocessor(new FailurePreprocessor());
                        options.SetClearAfterRollback(true);
                        tx.SetFailureHandlingOptions(options);
                        List<(ElementId HostId, List<ElementId> PieceIds)> results = new List<(ElementId, List<ElementId>)>();
                        foreach ((Floor batchFloor, ElementId hostId, List<List<CurveLoop>> loopGroups) in batch)
                        {
                            results.Add((hostId, CreateOpeningsFromLoops(doc, batchFloor, loopGroups, hostId.ToString())));
                        }

                        // Pieces are queued only after a successful commit. On a failed commit or
                        // an exception, every slab in the batch is queued whole, so the safe stage
                        // still divides it.
                        if (tx.Commit() == TransactionStatus.Committed)
                        {
                            foreach ((ElementId hostId, List<ElementId> pieceIds) in results)
                            {
                                if (pieceIds?.Count > 0)
                                {
                                    foreach (ElementId pieceId in pieceIds)
                                    {
                                        QueuedOpeningIds.Enqueue(pieceId);
                                        FloorTypeMap[pieceId] = hostId;
                                    }
                                }
                                else
                                {
                                    QueuedOpeningIds.Enqueue(hostId);
                                }
                            }

                            WriteLog($"Path1-huge / YARD-combined cutout-edit OK: {batch.Count}" + " host(s) — cutout tail continues");
                        }
                        else
                        {
                            WriteLog("→TxGroup cutout transaction failed → begin per-host grind path");
                            foreach ((Floor _, ElementId hostId, List<List<CurveLoop>> _) in batch)
                            {
                                QueuedOpeningIds.Enqueue(hostId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog("Combined cutout-edit transaction failed → fallback grind: " + ex.Message);
                        // Rollback is attempted only while the transaction is still started, for
                        // example when the exception came from inside the loop before Commit.
                        if (tx.GetStatus() == TransactionStatus.Started)
                        {
                            TxCheck.RollBackIfOpen(tx);
                        }

                        foreach ((Floor _, ElementId hostId, List<List<CurveLoop>> _) in batch)
                        {
                            QueuedOpeningIds.Enqueue(hostId);
                        }
                    }
                }

                // Path 1 repeats on later calls until the risky queue is empty. Only then is the
                // safe queue sorted by ascending CountCurves and its size stored in loopsTotal for
                // progress.
                if (QueuedLinkIds.Count > 0)
                {
                    SafeEvent.RaiseQueued(SelfEvent);
                    return;
                }

                List<ElementId> orderedIds = QueuedOpeningIds.OrderBy(CountCurves).ToList();
                QueuedOpeningIds = new Queue<ElementId>(orderedIds);
                loopsTotal = QueuedOpeningIds.Count;
                WriteLog($"Slabs on height=0: {loopsTotal}");
                OnProgress?.Invoke(Lang.T($"พร้อจำกัดโหมดแกรนท์ [{loopsTotal}] แผ่น...", $"Preparing to reset grind stage for [{loopsTotal}] host(s)..."));
                SafeEvent.RaiseQueued(SelfEvent);
                return;
            }

            if (QueuedOpeningIds.Count > 0)
            {
                ElementId currentId = QueuedOpeningIds.Dequeue();
                // position counts the slabs taken so far. With loopsTotal 10 and 7 left after
                // Dequeue, it reports 3/10.
                int position = loopsTotal - QueuedOpeningIds.Count;
                OnProgress?.Invoke(Lang.T($"[-1] {position}/{loopsTotal}: {currentId}", $"[-1] {position}/{loopsTotal}: {currentId}"));
                Floor currentFloor = doc.GetElement(currentId) as Floor;
                if (currentFloor == null)
                {
                    // A dequeued id that no longer resolves to a Floor is logged and counted in
                    // loopsDone.
                    WriteLog($"{currentId}: not a slab, skipping");
                    loopsDone++;
                }
                else
                {
                    try
                    {
                        // One slab is divided per call, against the shared SolidCache, with
                        // PendingFloorResults and FloorIdsByLink passed in. A positive result adds
                        // to missingHostCount, zero adds to invalidCurveCount and a negative
                        // result adds to loopsDone. An exception is logged and counted in
                        // loopsDone, so the run continues.
                        int result = DivideFloor(doc, currentFloor, SolidCache, PendingFloorResults, false, currentId, FloorIdsByLink);
                        if (result > 0)
                        {
                            missingHostCount++;
                        }
                        else if (result == 0)
                        {
                            invalidCurveCount++;
                        }
                        else
                        {
                            loopsDone++;
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog($"{currentId}: SoftGrind-LITE stage failed soft: {ex.Message}");
                        loopsDone++;
                    }
                }

                // The call returns while slabs remain. The steps below run only in the call that
                // divides the last slab.
                if (QueuedOpeningIds.Count > 0)
                {
                    SafeEvent.RaiseQueued(SelfEvent);
                    return;
                }

                // elementMap is rebuilt as the inverse of FloorIdsByLink, mapping each piece id to
                // the key it was listed under. If a piece appears under several keys, the first
                // key enumerated wins.
                elementMap.Clear();
                foreach (KeyValuePair<ElementId, List<ElementId>> kvp in FloorIdsByLink)
                {
                    foreach (ElementId pid in kvp.Value)
                    {
                        if (!elementMap.ContainsKey(pid))
                        {
                            elementMap[pid] = kvp.Key;
                        }
                    }
                }

                // OpeningRequests is not filled in this file. Its count becomes createdCount, the
                // total for the commit stage, and skippedCount is reset so it can count committed
                // jobs.
                WriteLog($"Cut requests queued: {OpeningRequests.Count} item(s)");
                createdCount = OpeningRequests.Count;
                skippedCount = 0;
                if (createdCount > 0)
                {
                    OnProgress?.Invoke(Lang.T($"กำลังตัดช่อง {createdCount} รายการ...", $"Cutting openings for {createdCount} item(s)..."));
                }

                SafeEvent.RaiseQueued(SelfEvent);
                return;
            }

            // isRunning false means queued cut jobs remain to be committed. An empty request list
            // flips the flag at once and re-raises, so the restore stage runs on the next call.
            if (!isRunning)
            {
                if (OpeningRequests.Count == 0)
                {
                    isRunning = true;
                    SafeEvent.RaiseQueued(SelfEvent);
                    return;
                }

                // Jobs are taken from the front in chunks of at most 25; 60 requests are committed
                // as 25, 25 and 10 over three calls. skippedCount grows by each chunk size and
                // drives the progress fraction.
                int take = Math.Min(25, OpeningRequests.Count);
                List<CutJob> chunk = OpeningRequests.GetRange(0, take);
                OpeningRequests.RemoveRange(0, take);
                CommitOpenings(doc, chunk);
                skippedCount += take;
                OnProgress?.Invoke(Lang.T($"กำลังตัดช่อง {skippedCount}/{createdCount}...", $"Cutting openings {skippedCount}/{createdCount}..."));
                if (OpeningRequests.Count > 0)
                {
                    SafeEvent.RaiseQueued(SelfEvent);
                    return;
                }

                WriteLog("Openings done");
                isRunning = true;
                SafeEvent.RaiseQueued(SelfEvent);
                return;
            }

            // This stage runs once, because isCancelled is set first and a later call then skips
            // straight to the final steps. It applies the joins and void cuts recorded during
            // classification to the pieces of each original slab.
            if (isRunning && !isCancelled)
            {
                isCancelled = true;
                if (flagsByElement.Count > 0)
                {
                    WriteLog("Restoring joins on pieces...");
                    int joinedCount = 0;
                    int joinFailedCount = 0;
                    using (Transaction joinTx = new Transaction(doc, "DivideFloor — restore joins"))
                    {
                        try
                        {
                            joinTx.Start();
                            FailureHandlingOptions options = joinTx.GetFailureHandlingOptions();
                            options.SetFailuresPreprocessor(new FailurePreprocessor());
                            joinTx.SetFailureHandlingOptions(options);
                            foreach (KeyValuePair<ElementId, List<(ElementId Id, bool IsCutting)>> entry in flagsByElement)
                            {
                                ElementId hostId = entry.Key;
                                // A slab's pieces are those listed directly under its id in
                                // FloorIdsByLink, plus those listed under any path-1 piece whose
                                // FloorTypeMap parent is this slab. This covers slabs that were
                                // split in two steps.
                                List<ElementId> pieceIds = new List<ElementId>();
                                if (FloorIdsByLink.TryGetValue(hostId, out List<ElementId> directPieces))
                                {
                                    pieceIds.AddRange(directPieces);
                                }

                                foreach (KeyValuePair<ElementId, List<ElementId>> link in FloorIdsByLink)
                                {
                                    if (FloorTypeMap.TryGetValue(link.Key, out ElementId parentId) && parentId == hostId)
                                    {
                                        pieceIds.AddRange(link.Value);
                                    }
                                }

                                // Slabs with no pieces on record are skipped, so their recorded
                                // joins are not applied.
                                if (pieceIds.Count == 0)
                                {
                                    continue;
                                }

                                foreach ((ElementId joinedId, bool isCutting) in entry.Value)
                                {
                                    Element joinedElement = doc.GetElement(joinedId);
                                    if (joinedElement == null)
                                    {
                                        continue;
                                    }

                                    // A null bounding box on the joined element disables the
                                    // distance test below, so every piece is tried.
                                    BoundingBoxXYZ joinedBox = joinedElement.get_BoundingBox(null);
                                    foreach (ElementId pieceId in pieceIds)
                                    {
                                        Floor piece = doc.GetElement(pieceId) as Floor;
                                        if (piece == null)
                                        {
                                            continue;
                                        }

                                        if (joinedBox != null)
                                        {
                                            BoundingBoxXYZ pieceBox = piece.get_BoundingBox(null);
                                            // A piece is skipped only when the boxes are more than
                                            // 0.1 foot apart in X or Y. A joined Max.X of 10.0
                                            // against a piece Min.X of 10.05 is kept, and against
                                            // 10.2 it is skipped. Z is not compared.
                                            if (pieceBox != null && (joinedBox.Max.X + 0.1 < pieceBox.Min.X || joinedBox.Min.X - 0.1 > pieceBox.Max.X || joinedBox.Max.Y + 0.1 < pieceBox.Min.Y || joinedBox.Min.Y - 0.1 > pieceBox.Max.Y))
                                            {
                                                continue;
                                            }
                                        }

                                        try
                                        {
                                            // Only pieces not already joined are joined. After
                                            // joining, the order is switched if it differs from
                                            // what was recorded for the original slab. A failed
                                            // join adds to joinFailedCount and the loop goes on.
                                            if (!JoinGeometryUtils.AreElementsJoined(doc, piece, joinedElement))
                                            {
                                                JoinGeometryUtils.JoinGeometry(doc, piece, joinedElement);
                                                joinedCount++;
                                                try
                                                {
                                                    if (JoinGeometryUtils.IsCuttingElementInJoin(doc, joinedElement, piece) != isCutting)
                                                    {
                                                        JoinGeometryUtils.SwitchJoinOrder(doc, joinedElement, piece);
                                                        WriteLog($"{pieceId}: join order switched, cutting={isCutting}");
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            joinFailedCount++;
                                        }
                                    }
                                }
                            }

                            // Failures caught per piece still let the whole transaction commit. An
                            // exception from CommitOrThrow or from outside the per-piece handlers
                            // goes to the catch below, which rolls back while the transaction is
                            // still started.
                            TxCheck.CommitOrThrow(joinTx);
                        }
                        catch (Exception ex)
                        {
                            WriteLog("Restore joins failed: " + ex.Message);
                            if (joinTx.GetStatus() == TransactionStatus.Started)
                            {
                                TxCheck.RollBackIfOpen(joinTx);
                            }
                        }
                    }

                    WriteLog($"Joins restored: {joinedCount}, failed: {joinFailedCount}");
                }

                // Void cuts are restored the same way, with the same piece lookup and the same
                // 0.1-foot box test.
                if (LinkedFloorIds.Count > 0)
                {
                    WriteLog("Restoring void cuts on pieces...");
                    int cutCount = 0;
                    int cutFailedCount = 0;
                    using (Transaction voidTx = new Transaction(doc, "DivideFloor — restore void cuts"))
                    {
                        try
                        {
                            voidTx.Start();
                            FailureHandlingOptions options = voidTx.GetFailureHandlingOptions();
                            options.SetFailuresPreprocessor(new FailurePreprocessor());
                            voidTx.SetFailureHandlingOptions(options);
                            foreach (KeyValuePair<ElementId, List<ElementId>> entry in LinkedFloorIds)
                            {
                                ElementId hostId = entry.Key;
                                List<ElementId> pieceIds = new List<ElementId>();
                                if (FloorIdsByLink.TryGetValue(hostId, out List<ElementId> directPieces))
                                {
                                    pieceIds.AddRange(directPieces);
                                }

                                foreach (KeyValuePair<ElementId, List<ElementId>> link in FloorIdsByLink)
                                {
                                    if (FloorTypeMap.TryGetValue(link.Key, out ElementId parentId) && parentId == hostId)
                                    {
                                        pieceIds.AddRange(link.Value);
                                    }
                                }

                                if (pieceIds.Count == 0)
                                {
                                    continue;
                                }

                                // Void elements that no longer exist are skipped.
                                foreach (ElementId voidId in entry.Value)
                                {
                                    Element voidElement = doc.GetElement(voidId);
                                    if (voidElement == null)
                                    {
                                        continue;
                                    }

                                    BoundingBoxXYZ voidBox = voidElement.get_BoundingBox(null);
                                    foreach (ElementId pieceId in pieceIds)
                                    {
                                        Floor piece = doc.GetElement(pieceId) as Floor;
                                        if (piece == null)
                                        {
                                            continue;
                                        }

                                        if (voidBox != null)
                                        {
                                            BoundingBoxXYZ pieceBox = piece.get_BoundingBox(null);
                                            if (pieceBox != null && (voidBox.Max.X + 0.1 < pieceBox.Min.X || voidBox.Min.X - 0.1 > pieceBox.Max.X || voidBox.Max.Y + 0.1 < pieceBox.Min.Y || voidBox.Min.Y - 0.1 > pieceBox.Max.Y))
                                            {
                                                continue;
                                            }
                                        }

                                        try
                                        {
                                            // A cut is added only when the piece accepts void cuts
                                            // and the void is not already listed as cutting it.
                                            if (InstanceVoidCutUtils.CanBeCutWithVoid(piece) && !InstanceVoidCutUtils.GetElementsBeingCut(voidElement).Contains(piece.Id))
                                            {
                                                InstanceVoidCutUtils.AddInstanceVoidCut(doc, piece, voidElement);
                                                cutCount++;
                                            }
                                        }
                                        catch
                                        {
                                            cutFailedCount++;
                                        }
                                    }
                                }
                            }

                            // hasWarnings is set when the commit does not report Committed, when
                            // any single cut failed, or when an exception sent the transaction to
                            // rollback. The join restore never sets it.
                            if (voidTx.Commit() != TransactionStatus.Committed || cutFailedCount > 0)
                            {
                                hasWarnings = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog("Restore void cuts failed: " + ex.Message);
                            if (voidTx.GetStatus() == TransactionStatus.Started)
                            {
                                TxCheck.RollBackIfOpen(voidTx);
                            }

                            hasWarnings = true;
                        }
                    }

                    WriteLog($"Void cuts restored: {cutCount}, failed: {cutFailedCount}");
                }
            }

            // Deletion, saving and reporting run whenever a call reaches this point, whether or
            // not the restore steps succeeded. Their exceptions are logged and do not prevent
            // ReportCompletion.
            try
            {
                ProcessedCount = DeleteMatchedFloors(doc);
            }
            catch (Exception ex)
            {
                LogException("Delete original slabs failed", ex);
            }

            try
            {
                SaveAndCloseDocument(app);
            }
            catch (Exception ex)
            {
                LogException("Save document failed", ex);
            }

            ReportCompletion();
        }
    }
}

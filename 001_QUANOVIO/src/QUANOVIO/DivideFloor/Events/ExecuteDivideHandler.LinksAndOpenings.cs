/*
 * Divides Revit floors and cuts openings in them, as part of an external event handler, working
 * against a linked model that is opened for editing and saved back. ValidateAndLoadLinks must run
 * first: it checks the selection, unloads the matching link types in the host, opens the linked
 * file into the shared document field and maps SourceCadLoops into that model's coordinates. The
 * floor, deletion and opening methods then work on that document. SaveAndCloseDocument ends the
 * run by saving, closing and reloading the recorded links, and ResetState clears the per-run
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using QUANOVIO.DivideFloor.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.DivideFloor.Events
{
    public partial class ExecuteDivideHandler : IExternalEventHandler
    {
        /// <summary>
        /// Returns grouped loops only when the floor's profile holds more than one separate region,
        /// and null when there is nothing to divide or an error was logged. Loops come from the
        /// per-element cache first and from the sketch profile otherwise.
        /// </summary>
        private List<List<CurveLoop>> BuildFloorLoopGroups(Document h, Floor i, ElementId j)
        {
            try
            {
                if (!loopsByElement.TryGetValue(j, out List<CurveLoop> loops) || loops == null)
                {
                    loops = GetSketchProfileLoops(i);
                }
                if (loops == null || loops.Count <= 1) return null;
                // Sorting by area puts the largest loop at index 0, and that loop serves as the
                // reference outline.
                var ordered = loops.OrderByDescending(this.GetCachedArea).ToList();
                var first = GetCachedBounds(ordered[0]);
                // If every other loop's bounds fall inside the largest loop's bounds, the loops
                // are read as holes in one region. For example, a 10x10 outline with a 2x2 loop
                // inside gives null, while two 5x5 loops side by side go on to be split.
                if (ordered.Skip(1).All(l => IsBoundsInside(GetCachedBounds(l), first))) return null;
                var rvtOpts = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
                // The groups are placed at the top Z of the largest solid's bounding box. If there
                // is no solid, the level elevation is used, and 0 if there is no level.
                double d = FindLargestSolid(i.get_Geometry(rvtOpts))
                    ?.GetBoundingBox()?.Max.Z ?? ((h.GetElement(i.LevelId) as Level)?.Elevation ?? 0.0);
                var split = OffsetLoopsToHeight(loops, d);
                var nested = GroupNestedLoops(split);
                // A single group after nesting means nothing would be split, so null is returned
                // as well.
                return nested.Count > 1 ? nested : null;
            }
            catch (Exception ex) { WriteLog(Resources.Strings.r() + j + Resources.Strings.bdx() + ex.Message); return null; }
        }

        /// <summary>
        /// Recreates one floor per loop group with the source floor's type, level and height
        /// offset. Returns null when the level is missing, and an empty list when nothing was
        /// created or the partial result was undone.
        /// </summary>
        private List<ElementId> CreateOpeningsFromLoops(Document h, Floor i, List<List<CurveLoop>> j, string k)
        {
            var ft = i.FloorType;
            var lvl = h.GetElement(i.LevelId) as Level;
            double d = i.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0.0;
            if (lvl == null) return null;
            var outIds = new List<ElementId>();
            int attempted = 0;
            foreach (var grp in j)
            {
                if (grp.Count == 0) continue;
                // Only non-empty groups are counted, so an empty group does not stop the original
                // from being deleted.
                attempted++;
                try
                {
                    var nid = CreateFloor(h, new List<CurveLoop>(grp), ft, lvl, d, i);
                    if (nid != null && nid != ElementId.InvalidElementId)
                        outIds.Add(nid);
                }
                catch (Exception ex) { WriteLog(Resources.Strings.r() + k + Resources.Strings.bdY() + ex.Message); }
            }
            // The original floor is deleted only after every group produced a replacement. If
            // any group fails, the created replacements are removed and the original stays.
            if (outIds.Count > 0 && outIds.Count == attempted)
            {
                try { h.Delete(i.Id); }
                catch (Exception ex) { WriteLog(Resources.Strings.r() + k + Resources.Strings.bdy() + ex.Message); }
            }
            else if (outIds.Count > 0)
            {
                try { h.Delete(outIds); }
                catch (Exception ex) { WriteLog(Resources.Strings.r() + k + Resources.Strings.bdy() + ex.Message); }
                // The list is cleared after the rollback delete, so callers see an empty list for
                // a floor that was left unchanged.
                outIds.Clear();
            }
            return outIds;
        }

        /// <summary>
        /// Returns null when the floor needs no division or when an exception was logged.
        /// </summary>
        private List<ElementId> ProcessFloor(Document h, Floor i, ElementId j)
        {
            try
            {
                var nested = BuildFloorLoopGroups(h, i, j);
                if (nested == null) return null;
                return CreateDividedFloors(h, i, nested, j.ToString());
            }
            catch (Exception ex) { WriteLog(Resources.Strings.r() + j + Resources.Strings.bdZ() + ex.Message); return null; }
        }

        /// <summary>
        /// Returns false with a user message in the out parameter on any failure. Every failure
        /// after link types have been unloaded reloads them before returning.
        /// </summary>
        private bool ValidateAndLoadLinks(UIApplication h, out string i)
        {
            i = null;
            var hostDoc = h.ActiveUIDocument.Document;
            var linkPaths = TargetFloors
                .Where(f => f.IsLinked)
                .Select(f => f.LinkPath)
                .Where(p => !string.IsNullOrEmpty(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A single non-linked floor in the selection rejects the whole run.
            if (TargetFloors.Any(f => !f.IsLinked))
            {
                i = Lang.T(Resources.Strings.bdz(), Resources.Strings.bEA());
                return false;
            }
            // Floors taken from two different linked files give a count of 2 and are rejected;
            // exactly one distinct path, compared case-insensitively, is required.
            if (linkPaths.Count != 1)
            {
                i = Lang.T(Resources.Strings.aOa() + linkPaths.Count + Resources.Strings.bEa(),
                           Resources.Strings.bEB() + linkPaths.Count + Resources.Strings.bEb());
                return false;
            }
            LocalModelPath = linkPaths[0];
            if (!File.Exists(LocalModelPath))
            {
                i = Lang.T(Resources.Strings.bEC() + LocalModelPath, Resources.Strings.bEc() + LocalModelPath);
                return false;
            }
            LoadedLinkIds = new List<ElementId>();
            try
            {
                // Each link type whose absolute path matches the target file is unloaded, and its
                // id is recorded so ReloadLinks can restore it later.
                foreach (var linkType in new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
                {
                    string linkPath = null;
                    try
                    {
                        if (!linkType.IsExternalFileReference()) continue;
                        var modelPath = linkType.GetExternalFileReference().GetAbsolutePath();
                        if (modelPath == null || modelPath.Empty) continue;
                        linkPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
                    }
                    catch { }
                    if (!string.IsNullOrEmpty(linkPath) && linkPath.Equals(LocalModelPath, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            linkType.Unload(null);
                            LoadedLinkIds.Add(linkType.Id);
                        }
                        catch (Exception ex) { LogException(Resources.Strings.bED() + linkType.Id, ex); }
                    }
                }
            }
            catch (Exception ex) { LogException(Resources.Strings.bEd(), ex); }

            try
            {
                ModelPathUtils.ConvertUserVisiblePathToModelPath(LocalModelPath);
                var openOpts = new OpenOptions();
                // If the workset configuration cannot be set, the open goes ahead with the default
                // options.
                try { openOpts.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets)); }
                catch { }
                CentralSession = CentralLocal.Open(h.Application, LocalModelPath, openOpts, null, false);
                document = CentralSession.Doc;
            }
            catch (Exception ex)
            {
                LogException(Resources.Strings.bEE(), ex);
                // Links are reloaded before reporting, so the host is not left with unloaded
                // links.
                ReloadLinks(hostDoc);
                string fileName = Path.GetFileName(LocalModelPath);
                i = Lang.T(Resources.Strings.bEe() + fileName + Resources.Strings.gz() + ex.Message + Resources.Strings.gz() + Resources.Strings.bEF(),
                           Resources.Strings.bEf() + fileName + Resources.Strings.gz() + ex.Message + Resources.Strings.gz() + Resources.Strings.bEG());
                return false;
            }
            if (document == null)
            {
                ReloadLinks(hostDoc);
                i = Lang.T(Resources.Strings.bEg(), Resources.Strings.bEH());
                return false;
            }
            // All linked floors share one path, checked above, so the first floor's transform
            // stands for all of them.
            var linkTransform = TargetFloors.First(f => f.IsLinked).LinkTransform;
            if (SourceCadLoops != null && linkTransform != null && !linkTransform.IsIdentity)
            {
                // Points are mapped from host coordinates into link coordinates through the
                // inverse transform, with Z flattened to 0 for plan comparison. The lists are
                // overwritten in place.
                var inverse = linkTransform.Inverse;
                foreach (var outer in SourceCadLoops.Outers)
                {
                    for (int n = 0; n < outer.Count; n++)
                    {
                        var pt = inverse.OfPoint(outer[n]);
                        outer[n] = new XYZ(pt.X, pt.Y, 0.0);
                    }
                }
                for (int n = 0; n < SourceCadLoops.Marks.Count; n++)
                {
                    var mark = inverse.OfPoint(SourceCadLoops.Marks[n]);
                    SourceCadLoops.Marks[n] = new XYZ(mark.X, mark.Y, 0.0);
                }
            }
            WriteLog(Resources.Strings.bEh() + LocalModelPath + Resources.Strings.bEI() + LoadedLinkIds.Count + Resources.Strings.air());
            return true;
        }

        /// <summary>
        /// Each step has its own try block, so a failed save still lets the document close, the
        /// session end and the links reload.
        /// </summary>
        private void SaveAndCloseDocument(UIApplication h)
        {
            if (document == null) return;
            // The host document is captured up front, because links are reloaded into it at the
            // end.
            var currentDoc = h?.ActiveUIDocument?.Document;
            string centralName = Resources.Strings.p();
            try { centralName = Path.GetFileName(LocalModelPath ?? Resources.Strings.p()); } catch { }
            try
            {
                CentralLocal.SaveBack(document, CentralSession != null && CentralSession.IsCentral, Resources.Strings.bEi());
                ResultMessage = Lang.T(Resources.Strings.bEJ() + centralName, Resources.Strings.bEj() + centralName);
                WriteLog(Resources.Strings.bEK() + LocalModelPath);
            }
            catch (Exception ex)
            {
                LogException(Resources.Strings.bEk(), ex);
                ResultMessage = Lang.T(Resources.Strings.bEL() + centralName + Resources.Strings.aC() + ex.Message,
                             Resources.Strings.bEl() + centralName + Resources.Strings.aC() + ex.Message);
            }
            try { document.Close(false); }
            catch (Exception ex) { LogException(Resources.Strings.bEM(), ex); }
            if (CentralSession != null) { CentralSession.Close(); CentralSession = null; }
            document = null;
            // Reloading runs last, after the linked file's document and session have been closed.
            ReloadLinks(currentDoc);
        }

        /// <summary>
        /// The id list is set to null after the pass, so a second call does nothing.
        /// </summary>
        private void ReloadLinks(Document h)
        {
            if (h == null || LoadedLinkIds == null) return;
            foreach (var id in LoadedLinkIds)
            {
                try
                {
                    if (h.GetElement(id) is RevitLinkType rt) rt.Reload();
                }
                catch (Exception ex) { LogException(Resources.Strings.bEm() + id, ex); }
            }
            LoadedLinkIds = null;
        }

        private void ResetState()
        {
            QueuedFloorIds = null; QueuedLinkIds = null; QueuedOpeningIds = null; QueuedRemovalIds = null;
            SolidCache = null; PendingFloorResults = null; loopsByElement = null; ComputedFloorLoops = null; FloorIdsByLink = null; FloorTypeMap = null; flagsByElement = null; LinkedFloorIds = null;
            isRunning = false; isCancelled = false;
            // OpeningRequests is cleared rather than set to null, so it stays usable for the next
            // run.
            ProcessedCount = 0; hasWarnings = false; OpeningRequests.Clear(); PendingCount = 0; SkippedCount = 0;
            ProvidedSolids = null; SourceGridCurves = null;
            SourceCadLoops = null;
            document = null; LocalModelPath = null; LoadedLinkIds = null;
        }

        /// <summary>
        /// Each mark point picks the smallest-area floor that contains it, and the picked floors
        /// are deleted in one transaction. Returns the number actually deleted.
        /// </summary>
        private int DeleteMatchedFloors(Document h)
        {
            var marks = SourceCadLoops?.Marks;
            if (marks == null || marks.Count == 0) return 0;
            if (FloorIdsByLink == null || FloorIdsByLink.Count == 0) return 0;
            var loops = new List<(ElementId fid, CurveLoop outer, List<CurveLoop> inners, double area)>();
            foreach (var pg in FloorIdsByLink)
                foreach (var fid in pg.Value)
                {
                    if (!(h.GetElement(fid) is Floor f)) continue;
                    List<CurveLoop> ol = null;
                    try { ol = GetSketchProfileLoops(f); } catch { }
                    if (ol == null || ol.Count == 0) continue;
                    // The largest loop is the outline. The remaining sketch loops plus the floor's
                    // existing openings act as holes.
                    var outers = ol.OrderByDescending(this.GetCachedArea).ToList();
                    var outerLoop = outers[0];
                    var innersList = outers.Skip(1).ToList();

                    try
                    {
                        var existingOpenings = GetFloorLoops(f);
                        if (existingOpenings != null && existingOpenings.Count > 0)
                            innersList.AddRange(existingOpenings);
                    }
                    catch { }

                    loops.Add((fid, outerLoop, innersList, Math.Abs(GetCachedArea(outerLoop))));
                }
            var targetIds = new List<ElementId>();
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var m in marks)
            {
                ElementId bf = null;
                double ba = double.MaxValue;
                foreach (var g in loops)
                {
                    // A mark inside both a 100-area floor and a 20-area floor nested in it picks
                    // the 20-area floor. A mark lying in a hole does not count for that floor.
                    if (IsPointInLoop(m, g.outer) && !g.inners.Any(il => IsPointInLoop(m, il)) && g.area < ba)
                    {
                        ba = g.area; bf = g.fid;
                    }
                }
                // Ids are deduplicated by their string form, so two marks in the same floor delete
                // it only once.
                if (bf != null && seenIds.Add(bf.ToString()))
                    targetIds.Add(bf);
            }
            if (targetIds.Count == 0) return 0;
            int cnt = 0;
            using (var t = new Transaction(h, Resources.Strings.bEN()))
            {
                var opts = t.GetFailureHandlingOptions();
                opts.SetFailuresPreprocessor(new FailurePreprocessor());
                t.SetFailureHandlingOptions(opts);
                t.Start();
                foreach (var id in targetIds)
                {
                    // A failed delete is logged and not counted, and the remaining deletions go
                    // on.
                    try { h.Delete(id); cnt++; }
                    catch (Exception ex) { LogException(Resources.Strings.bEn() + id, ex); }
                }
                TxCheck.CommitOrThrow(t);
            }
            WriteLog(Resources.Strings.bEO() + cnt + Resources.Strings.bEo() + marks.Count + Resources.Strings.air());
            return cnt;
        }
        /// <summary>
        /// All jobs share one transaction, and each loop becomes one opening on its job's floor. A
        /// failed opening is counted and logged without stopping the rest, and any failure or
        /// non-committed status sets hasWarnings.
        /// </summary>
        private void CommitOpenings(Document h, List<CutJob> i)
{
    if (i == null || i.Count == 0) return;
    int b = 0;
    int c = 0;
    using (var j = new Transaction(h, Resources.Strings.bEP() + i.Count))
    {
        try
        {
            j.Start();
            var k = j.GetFailureHandlingOptions();
            k.SetFailuresPreprocessor(new FailurePreprocessor());
            k.SetClearAfterRollback(true);
            j.SetFailureHandlingOptions(k);
            foreach (var l in i)
            {
                var m = h.GetElement(l.GroupElementId) as Floor;
                // Jobs whose floor no longer exists are skipped without counting as failures.
                if (m == null) continue;
                foreach (var n in l.groupLoops)
                {
                    try
                    {
                        var o = new CurveArray();
                        foreach (var p in n) o.Append(p);
                        h.Create.NewOpening(m, o, false);
                        b++;
                    }
                    catch (Exception ex)
                    {
                        c++;
                        WriteLog(Resources.Strings.r() + l.groupName + Resources.Strings.bEp() + ex.Message);
                    }
                }
            }
            // The commit status is logged together with the success and failure counts.
            var q = j.Commit();
            WriteLog(Resources.Strings.bEQ() + q + Resources.Strings.bEq() + b + Resources.Strings.bER() + c + Resources.Strings.bA());
            if (q != TransactionStatus.Committed) hasWarnings = true;
        }
        catch (Exception ex)
        {
            WriteLog(Resources.Strings.bEr() + ex.Message);
            hasWarnings = true;
        }
        finally
        {
            // If an exception left the transaction started, it is rolled back here.
            if (j.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(j);
        }
    }
    if (c > 0) hasWarnings = true;
}
    }
}

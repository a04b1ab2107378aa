/*
 * Compares walls that carry a stored WallRecord against a fresh trace of the linked CAD file and
 * turns the differences into review rows. ApplyRevisions checks the link, collects recorded walls
 * and filters them through RevisionUtilities.FilterBySource. It then traces each wall kind once
 * and pairs walls with traced segments level by level, first by a strict test and then by a loose
 * one. Paired walls go to BuildRevisionRow, which either returns a change row or queues a quiet
 * record update in pendingUpdates; unpaired traces and unpaired walls become rows of their own.
 * The results land in RevisionRows and RevisionSummary before onCompleted fires, and cadFilePath
 * is set only for the length of the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CheckBoxSelection;
using QUANOVIO.Column;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoWall
{
    public partial class WallEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Reports problems only through errorCallback and never lets an exception escape.
        /// onCompleted is raised only when the run reaches its end, not on any early return.
        /// </summary>
        private void ApplyRevisions(Document doc)
        {
            try
            {
                // Without a link source the run stops here, before MatchedCount, RevisionRows or
                // pendingUpdates are touched.
                if (cadLinkSource == null)
                {
                    errorCallback?.Invoke(Lang.T(Resources.Strings.CHp(), Resources.Strings.CHQ()));
                    return;
                }
                if (!System.IO.File.Exists(cadLinkSource.FilePath))
                {
                    errorCallback?.Invoke(Lang.T(Resources.Strings.amI(), Resources.Strings.ami()));
                    return;
                }
                // The finally block resets cadFilePath to null on every exit, including the early
                // returns below, so the path is valid only while this call runs.
                cadFilePath = cadLinkSource.FilePath;
                // Computed once per run from the link type and handed to the inDrawing predicate
                // below.
                cachedMmPerUnit = QUANOVIO.Shared.CadUnits.MmPerUnit(doc, cadLinkSource.TypeId);
                // Walls whose WallRecord.LoadFrom yields null, or whose location is not a curve,
                // are dropped here and can never appear in any row.
                var walls = new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>()
                    .Select(w => new RevisionSourceInfo { wall = w, record = WallRecord.LoadFrom(w) })
                    .Where(w => w.record != null && w.wall.Location is LocationCurve)
                    .ToList();
                // Reset before filtering so that a null or empty filter result leaves the count at
                // 0 rather than at the previous run's value.
                MatchedCount = 0;
                // Stacked wall members are excluded. The source key is record.wallTypeName, which
                // BuildRevisionRow later overwrites with the CAD file path, so that field holds
                // the source path rather than a type name.
                var moves = RevisionUtilities.FilterBySource(
                    walls.Where(w => !w.wall.IsStackedWallMember).ToList(),
                    w => w.record.wallTypeName,
                    cadLinkSource.FilePath, applyMode, contextName, Resources.Strings.hD());
                // A null result ends the run silently, with no error callback and no onCompleted.
                if (moves == null) return;
                MatchedCount = moves.Count;
                // With no matches, only the default applyMode reports an error; any other mode
                // returns quietly.
                if (moves.Count == 0)
                {
                    if (applyMode != default) return;
                    errorCallback?.Invoke(
                        Lang.T(Resources.Strings.ciH(), Resources.Strings.cih()));
                    return;
                }
                // pendingUpdates is replaced on every run that gets this far, so updates queued by
                // an earlier run are discarded.
                var rows = new List<ColumnRevisionRow>();
                pendingUpdates = new List<KeyValuePair<
                    ElementId, WallRecord>>();
                // Used only for unmatched walls further down, to skip those whose recorded
                // endpoints fall outside the drawing.
                var inDrawing = QUANOVIO.Shared.CadUnits.InDrawing(cadLinkSource.FilePath, cachedMmPerUnit, 500d);
                int skipped = 0;
                var warnings = new List<string>();
                // TraceWalls runs once per wall kind. The first record's kind and parameters drive
                // the trace, and the other records in the group contribute only their segments.
                foreach (var grp in moves.GroupBy(m => m.record.wallKind.ToString()))
                {
                    var pick = grp.First().record;
                    var sim = TraceWalls(doc, pick.wallKind, pick.parameters,
                        out string warn, grp.Select(
                            m => m.record.ToSegment()).ToList());
                    // When a trace fails, the whole group is skipped: none of its walls produce
                    // rows or pending updates, and only the warning count reaches the summary.
                    if (sim == null)
                    {
                        warnings.Add(warn);
                        continue;
                    }
                    WriteDebugLog(
                        Resources.Strings.ciI() +
                        DateTime.Now.ToString(Resources.Strings.ch()) +
                        Resources.Strings.cii() + pick.wallKind.ToString());
                    foreach (var m in grp)
                    {
                        WriteDebugLog($"{Resources.Strings.ciJ()}{ElementIdHelper.GetValue(m.wall.Id)}{Resources.Strings.gI()}{m.wall.WallType.Name}{Resources.Strings.cij()}{m.record.layerName}{Resources.Strings.BTE()}{m.record.startX.ToString(Resources.Strings.aqy())}{Resources.Strings.T()}{m.record.startY.ToString(Resources.Strings.aqy())}{Resources.Strings.ciK()}{m.record.endX.ToString(Resources.Strings.aqy())}{Resources.Strings.T()}{m.record.endY.ToString(Resources.Strings.aqy())}{Resources.Strings.cik()}{m.record.wallHeight.ToString(Resources.Strings.aqy())}");
                    }
                    foreach (var t in sim)
                    {
                        WriteDebugLog($"{Resources.Strings.ciL()}{t.wallType?.Name ?? Resources.Strings.gs()}{Resources.Strings.cij()}{t.segment.NameFilter}{Resources.Strings.BTE()}{t.segment.X1.ToString(Resources.Strings.aqy())}{Resources.Strings.T()}{t.segment.Y1.ToString(Resources.Strings.aqy())}{Resources.Strings.ciK()}{t.segment.X2.ToString(Resources.Strings.aqy())}{Resources.Strings.T()}{t.segment.Y2.ToString(Resources.Strings.aqy())}{Resources.Strings.cik()}{t.segment.Thickness.ToString(Resources.Strings.aqy())}{Resources.Strings.gI()}{t.label}");
                    }
                    // Matching is confined to one level. Each level starts from a full copy of
                    // sim, so a traced segment can pair with a wall on every level, and an unused
                    // segment yields a new-wall row on every level.
                    foreach (var bk in grp.GroupBy(
                        m => m.wall.LevelId))
                    {
                        var levelName = doc.GetElement(bk.Key)
                            ?.Name ?? Resources.Strings.p();
                        var items = bk.ToList();
                        var pool = new List<TraceResult>(sim);
                        var paired = new List<
                          Tuple<RevisionSourceInfo, TraceResult, bool>>();
                        // The loop walks a snapshot, so removing from items inside it is allowed.
                        // A candidate must share the layer name and have a Thickness within 1.0 of
                        // the recorded wallHeight, and the nearest endpoint distance wins. The
                        // pairing is greedy in item order, so an earlier wall can take a segment
                        // that would fit a later one better.
                        foreach (var item in items.ToList())
                        {
                            var segment = item.record.ToSegment();
                            var best = pool.Select(
                                    q => new { trace = q, distance = MinEndpointDistance(segment, q.segment) })
                                .Where(p => NamesEqual(p.trace.segment.NameFilter, item.record.layerName)
                                    && Math.Abs(p.trace.segment.Thickness - item.record.wallHeight) <= 1.0)
                                .OrderBy(p => p.distance)
                                .Select(p => p.trace)
                                .FirstOrDefault();
                            // Removing the pair from both lists lets each wall and each traced
                            // segment pair at most once.
                            if (best != null)
                            {
                                paired.Add(
                                    Tuple.Create(
                                        item, best, false));
                                items.Remove(item);
                                pool.Remove(best);
                            }
                        }
                        // The loose pass builds every remaining pair that is nearly parallel and
                        // whose midpoints lie within GetMaxJoinGap of the wall's segment, sorted
                        // by distance across all pairs.
                        var looseMatches = (from item in items
                                            from trace in pool
                                            let segment = item.record.ToSegment()
                                            where AreNearlyParallel(segment, trace.segment)
                                            let distance = MidpointDistance(segment, trace.segment)
                                            where distance <= GetMaxJoinGap(segment)
                                            orderby distance
                                            select new { item, trace }).ToList();
                        // The sorted pairs are assigned greedily. For example, if wall A is 5 from
                        // T1 and 8 from T2 and wall B is 6 from T1, A–T1 is taken first, then B–T1
                        // and A–T2 are both skipped, so B stays unmatched and T2 stays in the
                        // pool.
                        foreach (var kitem in looseMatches)
                        {
                            if (items.Contains(kitem.item) && pool.Contains(kitem.trace))
                            {
                                paired.Add(Tuple.Create(kitem.item, kitem.trace, true));
                                items.Remove(kitem.item);
                                pool.Remove(kitem.trace);
                            }
                        }
                        // The third tuple item marks a loose pair. A null result means no visible
                        // change, possibly with a queued record update, and such walls are counted
                        // as skipped.
                        foreach (var pri in paired)
                        {
                            var mv = BuildRevisionRow(pri.Item1, pri.Item2, pri.Item3,
                                levelName, pick.wallKind);
                            if (mv != null)
                                rows.Add(mv);
                            else skipped++;
                        }
                        // New rows point at the level's first wall as a reference, since they have
                        // no wall of their own.
                        var ly = bk.First().wall;
                        // Leftover traced segments with no resolved wallType are dropped without
                        // adding to skipped. The others become checked, applicable rows whose
                        // record carries only the group's kind and parameters.
                        foreach (var o in pool.Where(d => d.wallType != null))
                        {
                            rows.Add(new WallRevisionRow
                            {
                                typeInfo = MatchLevel.LowAlt,
                                segment = o.segment,
                                Level = levelName,
                                Member = Noun,
                                Label = o.segment.NameFilter ?? Resources.Strings.p(),
                                Kind = Lang.T(Resources.Strings.ZW(),
                                    Resources.Strings.Zw()),
                                startPoint = ToModelPoint(o.segment.X1, o.segment.Y1),
                                endPoint = ToModelPoint(o.segment.X2, o.segment.Y2),
                                wallType = o.wallType,
                                SymbolId = bk.Key,
                                wall = ly,
                                record = new WallRecord
                                {
                                    wallKind = pick.wallKind,
                                    parameters = pick.parameters,
                                },
                                IsChecked = true,
                                Applicable = true,
                                Detail = Lang.T(Resources.Strings.cil() +
                                    $"{QUANOVIO.Shared.ProjUnits.LenMm(SegmentLength(o.segment), true)}{Resources.Strings.bj()}{o.wallType.Name}",
                                    Resources.Strings.ciM() +
                                    $"{QUANOVIO.Shared.ProjUnits.LenMm(SegmentLength(o.segment), true)}{Resources.Strings.bj()}{o.wallType.Name}"),
                            });
                        }
                        // Unmatched walls become unchecked rows. A wall with either recorded
                        // endpoint outside the drawing is counted as skipped instead, so walls
                        // outside the drawn area are not reported as missing.
                        foreach (var mv in items)
                        {
                            if (!inDrawing(mv.record.startX, mv.record.startY) ||
                                !inDrawing(mv.record.endX, mv.record.endY))
                            { skipped++; continue; }
                            rows.Add(new WallRevisionRow
                            {
                                typeInfo = MatchLevel.High,
                                TypeId = mv.wall.Id,
                                record = mv.record,
                                Level = levelName,
                                Member = Noun,
                                Label = mv.record.layerName ?? Resources.Strings.p(),
                                Kind = Lang.T(Resources.Strings.Zx(),
                                    Resources.Strings.Cjl()),
                                Detail = Lang.T(
                                    Resources.Strings.cim(),
                                    Resources.Strings.ciN()) +
                                    (NeedsRealignment(mv.wall, mv.record)
                                        ? Lang.T(Resources.Strings.cin(),
                                            Resources.Strings.ciO())
                                        : Resources.Strings.p()),
                                IsChecked = false,
                            });
                        }
                    }
                }
                // Writes every row to the debug log, with its element id when TypeId is set and
                // its traced coordinates when segment is set.
                foreach (var r in rows.OfType<WallRevisionRow>())
                {
                    string text = $"{Resources.Strings.cio()}{r.typeInfo}{Resources.Strings.ciP()}{r.Label}{Resources.Strings.bPV()}{r.Kind}{Resources.Strings.cip()}{r.Detail}";
                    string idText = r.TypeId != null
                        ? $"{Resources.Strings.ciQ()}{ElementIdHelper.GetValue(r.TypeId)}"
                        : Resources.Strings.p();
                    string segmentText = r.segment != null
                        ? $"{Resources.Strings.ciq()}{r.segment.X1.ToString(Resources.Strings.aqy())}{Resources.Strings.T()}{r.segment.Y1.ToString(Resources.Strings.aqy())}{Resources.Strings.ciK()}{r.segment.X2.ToString(Resources.Strings.aqy())}{Resources.Strings.T()}{r.segment.Y2.ToString(Resources.Strings.aqy())}{Resources.Strings.bA()}"
                        : Resources.Strings.p();
                    WriteDebugLog(text + idText + segmentText);
                }
                // Sorts by level name in ordinal order, then by the numeric value of the
                // MatchLevel, then by label in natural order.
                RevisionRows = rows
                    .OrderBy(r => r.Level, StringComparer.Ordinal)
                    .ThenBy(r => (int)r.typeInfo)
                    .ThenBy(r => r.Label,
                        NaturalStringComparer.Instance)
                    .ToList();
                // The counts come from rows, which holds the same set as RevisionRows. Low marks
                // paired walls with changes, LowAlt marks traced segments with no wall, and High
                // marks walls with no traced segment.
                int liveCount = rows.Count(r => r.typeInfo == MatchLevel.Low);
                int createCount = rows.Count(r => r.typeInfo == MatchLevel.LowAlt);
                int orphanCount = rows.Count(r => r.typeInfo == MatchLevel.High);
                RevisionSummary = Lang.T(Resources.Strings.ciR() + liveCount + Resources.Strings.CjQ() + createCount + Resources.Strings.CKO() + orphanCount + Resources.Strings.Cjq() + skipped, Resources.Strings.cir() + liveCount + Resources.Strings.CjT() + createCount + Resources.Strings.CQF() + orphanCount + Resources.Strings.Cju() + skipped);
                // Only the number of failed traces is added to the summary, not their text.
                if (warnings.Count > 0)
                    RevisionSummary += Lang.T(Resources.Strings.ciS(), Resources.Strings.cis()) +
                        warnings.Count;
                onCompleted?.Invoke();
            }
            catch (Exception ex)
            {
                // An exception can leave pendingUpdates partly filled while RevisionRows keeps its
                // earlier value.
                errorCallback?.Invoke(Lang.T(Resources.Strings.ciT() + ex.Message, Resources.Strings.cit() + ex.Message));
            }
            finally { cadFilePath = null; }
        }

        /// <summary>
        /// Returns null when the wall neither moved nor changed type and no traced type is missing;
        /// otherwise it returns a Low row describing the change. The caller counts a null as
        /// skipped.
        /// </summary>
        private WallRevisionRow BuildRevisionRow(RevisionSourceInfo source, TraceResult trace, bool isLooseMatch, string levelName, int wallKind)
        {
            Wall wall = source.wall;
            WallRecord record = source.record;
            WallSegment current = record.ToSegment();
            WallSegment traced = trace.segment;
            // If the trace runs the opposite way, its ends are swapped so that X1/Y1 lines up with
            // the recorded start, both for the offset and for the stored segment and model points.
            if (AreEndpointsCrossed(current, traced))
            {
                traced = new WallSegment
                {
                    X1 = traced.X2,
                    Y1 = traced.Y2,
                    X2 = traced.X1,
                    Y2 = traced.Y1,
                    Thickness = traced.Thickness,
                    NameFilter = traced.NameFilter,
                };
            }
            // The 1.0 thresholds use the segment units. For example, an endpoint offset of 0.6
            // does not count as moved, while 1.4 does.
            double offset = MinEndpointDistance(current, traced);
            bool moved = offset > 1.0;
            bool renamed = !NamesEqual(traced.NameFilter, record.layerName);
            bool thicknessChanged = Math.Abs(traced.Thickness - record.wallHeight) > 1.0;
            bool typeChanged = false;
            string missingType = null;
            // Wall types are compared only when the layer name or thickness differs. A rename that
            // resolves to the wall's current type therefore counts as no type change, and an
            // unresolved type records the trace label instead.
            if (renamed || thicknessChanged)
            {
                if (trace.wallType == null)
                    missingType = trace.label;
                else
                    typeChanged = trace.wallType.Id != wall.WallType.Id;
            }
            // An unchanged wall still gets its record refreshed. The traced segment and the source
            // path are applied to a clone, which is queued only if the path, the layer name or
            // wallHeight (by more than .01) differs; a shift of 1.0 or less alone queues nothing.
            if (!moved && !typeChanged && missingType == null)
            {
                var updated = record.Clone();
                updated.ApplySegment(traced);
                updated.wallTypeName = cadLinkSource.FilePath;
                if (!RevisionUtilities.AreSamePath(updated.wallTypeName, record.wallTypeName)
                  || !NamesEqual(updated.layerName, record.layerName)
                  || Math.Abs(updated.wallHeight - record.wallHeight) > .01)
                {
                    pendingUpdates.Add(new KeyValuePair<ElementId,
                        WallRecord>(wall.Id, updated));
                }
                return null;
            }
            bool needsRealignment = NeedsRealignment(wall, record);
            var details = new List<string>();
            // The midpoint shift and the length change are each reported when over 1.0. If neither
            // is, the endpoint offset is reported instead; for example, a rotation about the
            // midpoint that moves both ends 1.2 gives a shift near 0, a length change near 0 and
            // an offset of 1.2.
            if (moved)
            {
                double shift = MidpointDistance(current, traced);
                double lengthChange = SegmentLength(traced) -
                    SegmentLength(current);
                if (shift > 1.0)
                    details.Add(QUANOVIO.Shared.Lang.T(
                        QUANOVIO.Shared.ProjUnits.LenMm(shift, true) + Resources.Strings.CJO(),
                        Resources.Strings.CJo() +
                        QUANOVIO.Shared.ProjUnits.LenMm(shift, true)));
                if (Math.Abs(lengthChange) > 1.0)
                    details.Add(QUANOVIO.Shared.Lang.T(
                        Resources.Strings.cil() +
                        QUANOVIO.Shared.ProjUnits.LenMmSigned(lengthChange),
                        Resources.Strings.ciM() +
                        QUANOVIO.Shared.ProjUnits.LenMmSigned(lengthChange)));
                if (shift <= 1.0 && Math.Abs(lengthChange) <= 1.0)
                    details.Add(QUANOVIO.Shared.Lang.T(
                        Resources.Strings.ciU() + QUANOVIO.Shared.ProjUnits.LenMm(offset, true) + Resources.Strings.CJO(),
                        Resources.Strings.ciu() + QUANOVIO.Shared.ProjUnits.LenMm(offset, true)));
            }
            if (typeChanged)
                details.Add(wall.WallType.Name +
                    Resources.Strings.bj() +
                    trace.wallType.Name);
            // This case arises only when the name or thickness changed and no wall type was
            // resolved; the extra text is added when the wall also moved.
            if (missingType != null)
                details.Add(Resources.Strings.aXU() + missingType + (moved
                    ? QUANOVIO.Shared.Lang.T(Resources.Strings.ciV(), Resources.Strings.civ()) : Resources.Strings.p()));
            if (needsRealignment)
                details.Add(QUANOVIO.Shared.Lang.T(Resources.Strings.CJr(),
                    Resources.Strings.CJS()));
            // Priority order is a loose match first, then move with type change, move alone, type
            // change alone, and finally the case where only the traced type is missing.
            string kind;
            if (isLooseMatch)
                kind = Lang.T(Resources.Strings.ciW(), Resources.Strings.ciw());
            else if (moved && typeChanged)
                kind = Lang.T(Resources.Strings.ciX(), Resources.Strings.cix());
            else if (moved)
                kind = Lang.T(Resources.Strings.ciY(), Resources.Strings.ciy());
            else if (typeChanged)
                kind = Lang.T(Resources.Strings.ciZ(), Resources.Strings.acR());
            else
                kind = Lang.T(Resources.Strings.ciz(), Resources.Strings.cJA());
            // A row whose only finding is a missing type is not applicable. A row is preselected
            // only when it is applicable, strictly matched and needs no realignment.
            bool applicable = moved || typeChanged;
            string label = record.layerName ?? Resources.Strings.p();
            return new WallRevisionRow
            {
                typeInfo = MatchLevel.Low,
                TypeId = wall.Id,
                record = record,
                segment = traced,
                Level = levelName,
                Member = Noun,
                Label = (renamed
                    ? label + Resources.Strings.bj() + traced.NameFilter
                    : label),
                Kind = kind,
                Detail = string.Join(Resources.Strings.om(), details),
                isMoved = moved,
                IsLocked = typeChanged,
                wallType = trace.wallType,
                startPoint = ToModelPoint(traced.X1, traced.Y1),
                endPoint = ToModelPoint(traced.X2, traced.Y2),
                Applicable = applicable,
                IsChecked = applicable && !isLooseMatch && !needsRealignment
            };
        }
    }
}

/*
 * Builds floors from a solid's top face: its boundary loops are offset, grouped into outer loops
 * with the loops nested inside them, extended with extra loops and opening rings, and then
 * committed through TryCommitFloor. DivideSolid drives this and hands each set of loops to
 * DivideLoops. DivideLoops either commits all loops as one floor or commits only the largest loop
 * and queues the rest in Handler.OpeningRequests as a CutJob. DivideState is passed by ref, so its
 * FloorLoops assignment and its CreatedIds list reach the caller. The small matcher and bounds
 * classes hold values captured for predicates passed to Any or used in bounds checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Strings = Resources.Strings;

namespace QUANOVIO.DivideFloor.Events
{
    public partial class ExecuteDivideHandler : IExternalEventHandler
    {
        private sealed partial class DivideContext
        {
            /// <summary>
            /// Returns the ids of the floors it commits. The list is empty when the input is null
            /// or empty, or when the commit fails.
            /// </summary>
            internal List<ElementId> DivideLoops(string groupName, List<CurveLoop> loops, bool skipOpenings, ref DivideState runCtx)
            {
                var result = new List<ElementId>();
                if (loops == null || loops.Count == 0) return result;

                // Sorting by area puts the largest loop at index 0, so that loop becomes the floor
                // boundary when the other loops are deferred.
                var orderedLoops = loops.OrderByDescending(c => Handler.GetCachedArea(c)).ToList();

                // With a single loop, or when HasFloorCreateApi is true, every loop goes to
                // TryCommitFloor in one call. A null id from that call leaves the result empty.
                if (orderedLoops.Count == 1 || HasFloorCreateApi())
                {
                    var direct = TryCommitFloor(groupName, orderedLoops, ref runCtx);
                    if (direct != null) result.Add(direct);
                    return result;
                }

                // Only the largest loop is committed here; the remaining loops wait for the cut
                // step. For loops of area 100, 10 and 5, the floor uses the 100 loop and the
                // CutJob carries the 10 and 5 loops.
                var deferredLoops = new List<CurveLoop> { orderedLoops[0] };
                var firstLoops = orderedLoops.Skip(1).ToList();

                var firstId = TryCommitFloor(groupName, deferredLoops, ref runCtx);
                // If this commit fails, no CutJob is queued, so the smaller loops are dropped for
                // this call.
                if (firstId == null)
                {
                    return result;
                }

                result.Add(firstId);

                // The job is keyed by the new floor's id, so the deferred loops are cut from that
                // floor later. The queue is shared state on Handler.
                Handler.OpeningRequests.Add(new CutJob
                {
                    GroupElementId = firstId,
                    groupLoops = firstLoops,
                    groupName = SourceName + Strings.cfv() + groupName
                });

                WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cfx() + firstLoops.Count + Strings.cfY());
                return result;
            }

            internal void DivideSolid(string groupName, Solid solid, bool skipOpenings, List<CurveLoop> extraLoops, ref DivideState runCtx)
            {
                // FloorLoops is cleared first, so an early return leaves null rather than loops
                // from an earlier solid.
                runCtx.FloorLoops = null;
                WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cfy());

                List<CurveLoop> topLoops = Handler.GetTopFaceLoops(solid);
                if (topLoops == null || topLoops.Count == 0)
                {
                    WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cfZ());
                    return;
                }

                // FloorLoops is set only when the offset result is non-empty; both empty cases are
                // logged and end the method.
                List<CurveLoop> floorLoops = Handler.OffsetLoopsToHeight(topLoops, runCtx.MinArea);
                if (floorLoops == null || floorLoops.Count == 0)
                {
                    WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cfz());
                    return;
                }

                runCtx.FloorLoops = floorLoops;
                WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cGA() + floorLoops.Count);

                // Each group's largest loop is treated as its outer boundary in the matching code
                // below.
                List<List<CurveLoop>> groups = Handler.GroupNestedLoops(floorLoops);
                WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cGa() + groups.Count + Strings.Tb());

                // Each extra loop goes to the smallest outer loop whose bounds and polygon contain
                // its centroid. For nested outers of area 500 and 80 that both contain the
                // centroid, index 80 wins.
                if (extraLoops != null && extraLoops.Count > 0)
                {
                    // Outer areas and bounds are computed once, outside the per-loop search.
                    var outerLoops = groups.Select(g => GetLargestLoop(g)).ToList();
                    var outerAreas = outerLoops.Select(c => Handler.GetCachedArea(c)).ToList();
                    var outerBounds = outerLoops.Select(c => Handler.GetCachedBounds(c)).ToList();

                    foreach (CurveLoop extraLoop in extraLoops)
                    {
                        // Center and Area are filled in before IsSameLoop runs inside Any below.
                        var matcher = new SameLoopMatcher { Context = this };
                        List<CurveLoop> adjusted = Handler.OffsetLoopsToHeight(new List<CurveLoop> { extraLoop }, runCtx.MinArea);
                        if (adjusted.Count == 0) continue;

                        CurveLoop loop = adjusted[0];
                        matcher.Center = Handler.GetCentroid(loop);
                        if (matcher.Center is null) continue;

                        matcher.Area = Handler.GetCachedArea(loop);
                        int bestIndex = -1;
                        double bestArea = double.MaxValue;
                        for (int idx = 0; idx < outerLoops.Count; idx++)
                        {
                            double area = outerAreas[idx];
                            // bestArea starts at MaxValue, so the first containing outer is always
                            // accepted; after that, an outer no smaller than the current best is
                            // skipped before any containment test.
                            if (area >= bestArea) continue;

                            var bounds = outerBounds[idx];
                            // Bounds tuples are (minX, minY, maxX, maxY). The cheap box test runs
                            // before IsPointInLoop.
                            if (matcher.Center.X >= bounds.Item1 && matcher.Center.X <= bounds.Item3 &&
                                matcher.Center.Y >= bounds.Item2 && matcher.Center.Y <= bounds.Item4 &&
                                Handler.IsPointInLoop(matcher.Center, outerLoops[idx]))
                            {
                                bestArea = area;
                                bestIndex = idx;
                            }
                        }

                        // An extra loop is not added when the group already holds a loop within
                        // 1.0 in area and 0.3 in centroid distance. A loop with no enclosing outer
                        // is dropped.
                        if (bestIndex >= 0 && !groups[bestIndex].Any(matcher.IsSameLoop))
                        {
                            groups[bestIndex].Add(loop);
                            WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cGB() + bestIndex + Strings.cGb() + matcher.Center.X.ToString(Strings.beF()) + Strings.T() + matcher.Center.Y.ToString(Strings.beF()) + Strings.bA());
                        }
                    }
                }

                // Openings are handled only when they are not skipped and at least one opening
                // loop exists.
                if (!skipOpenings && runCtx.OpeningLoops.Count > 0)
                {
                    // Host loops are taken again from the groups, which may now also hold the
                    // extra loops added above.
                    var hostLoops = groups.Select(g => GetFirstLargestLoop(g)).ToList();
                    var hostAreas = hostLoops.Select(c => Handler.GetCachedArea(c)).ToList();
                    var hostBounds = hostLoops.Select(c => Handler.GetCachedBounds(c)).ToList();

                    int addedCount = 0;
                    int skippedCount = 0;
                    int emptyRingCount = 0;
                    int duplicateCount = 0;

                    foreach (CurveLoop openingLoop in runCtx.OpeningLoops)
                    {
                        List<CurveLoop> adjusted = Handler.OffsetLoopsToHeight(new List<CurveLoop> { openingLoop }, runCtx.MinArea);
                        if (adjusted.Count == 0)
                        {
                            skippedCount++;
                            continue;
                        }

                        CurveLoop loop = adjusted[0];
                        XYZ center = Handler.GetCentroid(loop);
                        if (center is null)
                        {
                            skippedCount++;
                            continue;
                        }

                        // This uses the same smallest-containing-loop rule as the extra-loop
                        // search, but here the area test is part of the single condition.
                        int hostIndex = -1;
                        double hostArea = double.MaxValue;
                        for (int idx = 0; idx < hostLoops.Count; idx++)
                        {
                            var bounds = hostBounds[idx];
                            if (center.X >= bounds.Item1 && center.X <= bounds.Item3 &&
                                center.Y >= bounds.Item2 && center.Y <= bounds.Item4 &&
                                hostAreas[idx] < hostArea &&
                                Handler.IsPointInLoop(center, hostLoops[idx]))
                            {
                                hostArea = hostAreas[idx];
                                hostIndex = idx;
                            }
                        }

                        // An opening whose centroid lies in no host loop is counted as skipped,
                        // like a failed offset or a null centroid.
                        if (hostIndex < 0)
                        {
                            skippedCount++;
                            continue;
                        }

                        // Any ring loops are computed from the opening loop and its host, using
                        // MinArea and Tolerance.
                        List<CurveLoop> ringLoops = Handler.ComputeRingLoops(loop, hostLoops[hostIndex], runCtx.MinArea, runCtx.Tolerance);
                        if (ringLoops.Count == 0)
                        {
                            emptyRingCount++;
                            continue;
                        }

                        foreach (CurveLoop ringLoop in ringLoops)
                        {
                            // A ring is treated as a duplicate when a loop in the host group is
                            // within 1.0 in area and 0.1 in centroid distance.
                            var matcher = new NearLoopMatcher { Context = this, TargetLoop = ringLoop };
                            matcher.TargetCenter = Handler.GetCentroid(matcher.TargetLoop);
                            if (groups[hostIndex].Any(matcher.IsNearTarget))
                            {
                                duplicateCount++;
                                continue;
                            }

                            groups[hostIndex].Add(matcher.TargetLoop);
                            // When the ring's centroid is null, IsNearTarget always returns false,
                            // so the ring is still added but its position is not logged.
                            if (!(matcher.TargetCenter is null))
                            {
                                WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cGC() + hostIndex + Strings.cGb() + matcher.TargetCenter.X.ToString(Strings.beF()) + Strings.T() + matcher.TargetCenter.Y.ToString(Strings.beF()) + Strings.bA());
                            }
                            addedCount++;
                        }
                    }

                    // These counts cover every opening loop: each one ends as skipped, empty ring,
                    // or one or more added or duplicate rings.
                    WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cGc() + addedCount + Strings.T() + Strings.cGD() + duplicateCount + Strings.cGd() + skippedCount + Strings.T() + Strings.cGE() + emptyRingCount);
                }

                // With several groups, the method first tries all oriented groups as one loop
                // list. If that yields any id, the method returns without committing per group.
                if (groups.Count > 1)
                {
                    var combinedLoops = new List<CurveLoop>();
                    foreach (List<CurveLoop> group in groups)
                    {
                        combinedLoops.AddRange(Handler.OrientLoops(group));
                    }

                    WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cGe() + combinedLoops.Count + Strings.cGF());
                    // Each group is oriented before the loops are joined, so DivideLoops sorts and
                    // commits the combined set as one input.
                    List<ElementId> combinedIds = DivideLoops(groupName + Strings.cGf(), combinedLoops, skipOpenings, ref runCtx);
                    if (combinedIds.Count > 0)
                    {
                        WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cGG() + combinedIds.Count + Strings.cGg());
                        runCtx.CreatedIds.AddRange(combinedIds);
                        return;
                    }

                    // If the combined attempt committed nothing, each group is tried on its own
                    // under a suffixed name.
                    WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cGH());
                    foreach (List<CurveLoop> group in groups)
                    {
                        List<CurveLoop> orientedLoops = Handler.OrientLoops(group);
                        List<ElementId> groupIds = DivideLoops(groupName + Strings.cGh(), orientedLoops, skipOpenings, ref runCtx);
                        if (groupIds.Count > 0)
                        {
                            WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cGI() + groupIds.Count + Strings.cGg());
                            runCtx.CreatedIds.AddRange(groupIds);
                        }
                    }
                }
                else
                {
                    // With zero or one group, each group is committed under the original group
                    // name.
                    foreach (List<CurveLoop> group in groups)
                    {
                        List<CurveLoop> orientedLoops = Handler.OrientLoops(group);
                        WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cGi() + group.Count + Strings.cGJ());
                        List<ElementId> groupIds = DivideLoops(groupName, orientedLoops, skipOpenings, ref runCtx);
                        if (groupIds.Count > 0)
                        {
                            WriteLog(Strings.r() + SourceName + Strings.cfW() + groupName + Strings.cGj() + groupIds.Count + Strings.cGg());
                            runCtx.CreatedIds.AddRange(groupIds);
                        }
                    }
                }
            }

            /// <summary>
            /// OrderByDescending is stable, so on equal areas the earliest loop wins. First throws
            /// InvalidOperationException on an empty list.
            /// </summary>
            internal CurveLoop GetLargestLoop(List<CurveLoop> loops)
            {
                return loops.OrderByDescending(c => Handler.GetCachedArea(c)).First();
            }

            /// <summary>
            /// Uses the same ordering and tie rule as GetLargestLoop.
            /// </summary>
            internal CurveLoop GetFirstLargestLoop(List<CurveLoop> loops)
            {
                return loops.OrderByDescending(c => Handler.GetCachedArea(c)).First();
            }

            /// <summary>
            /// Returns null when the element is missing or is not a Floor.
            /// </summary>
            internal Floor GetFloor(ElementId id)
            {
                return RevitDocument.GetElement(id) as Floor;
            }
        }

        /// <summary>
        /// Caller-filled state for an Any predicate that tests whether a loop already exists in a
        /// group.
        /// </summary>
        private sealed class SameLoopMatcher
        {
            public double Area;
            public XYZ Center;
            public DivideContext Context;

            internal bool IsSameLoop(CurveLoop loop)
            {
                // The area check runs first, so a centroid is computed only for loops of similar
                // size.
                if (Math.Abs(Context.Handler.GetCachedArea(loop) - Area) < 1.0)
                {
                    XYZ center = Context.Handler.GetCentroid(loop);
                    if (!(center is null))
                    {
                        return center.DistanceTo(Center) < 0.3;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Like SameLoopMatcher, but it compares against a whole target loop and uses a tighter
        /// centroid distance.
        /// </summary>
        private sealed class NearLoopMatcher
        {
            public CurveLoop TargetLoop;
            public XYZ TargetCenter;
            public DivideContext Context;

            internal bool IsNearTarget(CurveLoop loop)
            {
                // The target's area is looked up again on every call through the handler's cache.
                if (Math.Abs(Context.Handler.GetCachedArea(loop) - Context.Handler.GetCachedArea(TargetLoop)) < 1.0)
                {
                    XYZ center = Context.Handler.GetCentroid(loop);
                    if (!(center is null) && !(TargetCenter is null))
                    {
                        // A null centroid on either side makes the loops count as different.
                        return center.DistanceTo(TargetCenter) < 0.1;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Reads a floor's id value, category name and type name. Each name falls back to a
        /// caller-set default when it is null.
        /// </summary>
        private sealed class FloorInfoReader
        {
            public string DefaultCategory;
            public string DefaultName;

            internal (int, string, string) GetFloorInfo(Floor floor)
            {
                int id = GetIdValue(floor.Id);
                string category = floor.Category?.Name ?? DefaultCategory;
                // The type name falls back to the floor's own name before DefaultName.
                string typeName = floor.FloorType?.Name ?? floor.Name ?? DefaultName;
                return (id, category, typeName);
            }
        }

        /// <summary>
        /// Resolves ids in the host floor's document and returns null for elements that are not
        /// Openings.
        /// </summary>
        private sealed class OpeningLookup
        {
            public Floor HostFloor;

            internal Opening GetOpening(ElementId id)
            {
                return HostFloor.Document.GetElement(id) as Opening;
            }
        }

        /// <summary>
        /// IsOutside is true when any side of a loop's bounds passes Bounds by more than 0.1. With
        /// a Bounds minX of 0, a loop minX of -0.05 stays inside, while -0.2 is outside.
        /// </summary>
        private sealed class LoopClosure
        {
            public (double, double, double, double) Bounds;
            public ExecuteDivideHandler Owner;

            internal bool IsOutside(CurveLoop loop)
            {
                var b = Owner.GetCachedBounds(loop);
                return b.Item1 < Bounds.Item1 - 0.1 || b.Item3 > Bounds.Item3 + 0.1 || b.Item2 < Bounds.Item2 - 0.1 || b.Item4 > Bounds.Item4 + 0.1;
            }
        }

        /// <summary>
        /// IsInside is the exact inverse of LoopClosure.IsOutside for the same bounds, with the
        /// edge at 0.1 counted as inside.
        /// </summary>
        private sealed class InsideBoundsFilter
        {
            public ExecuteDivideHandler Owner;
            public (double, double, double, double) Bounds;

            internal bool IsInside(CurveLoop loop)
            {
                var b = Owner.GetCachedBounds(loop);
                return b.Item1 >= Bounds.Item1 - 0.1 && b.Item3 <= Bounds.Item3 + 0.1 && b.Item2 >= Bounds.Item2 - 0.1 && b.Item4 <= Bounds.Item4 + 0.1;
            }
        }

        /// <summary>
        /// A value type passed by ref through DivideSolid and DivideLoops, so field assignments
        /// such as FloorLoops reach the caller. CreatedIds is one list that gathers every committed
        /// id.
        /// </summary>
        private struct DivideState
        {
            public FloorType SelectedFloorType;
            public Level TargetLevel;
            public double Offset;
            public List<CurveLoop> FloorLoops;
            public double MinArea;
            public List<CurveLoop> OpeningLoops;
            public double Tolerance;
            public List<ElementId> CreatedIds;
        }
    }
}

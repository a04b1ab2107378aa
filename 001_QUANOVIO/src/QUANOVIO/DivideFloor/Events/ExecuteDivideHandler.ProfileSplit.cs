/*
 * Splits a Revit floor into several floors, one for each group of its sketch profile loops, and
 * holds the geometry helpers used around that split. DivideFloor reads the loops from
 * GetSketchProfileLoops and finds the top height of the floor. It moves the loops to that height
 * and groups nested loops with GroupNestedLoops. CreateDividedFloors then builds one floor per
 * group inside a single transaction. The helpers simplify loops, test whether loops touch, and
 * compute bounds and centroids (memoised in the shared boundsCache and centroidCache). They also
 * cut a ring out of two loops, extrude floor solids and read the loops of a solid's top face. The
 * diagnostic loggers do nothing unless DiagLog.Enabled is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.DivideFloor.Events
{
    public partial class ExecuteDivideHandler : IExternalEventHandler
    {
        /// <summary>
        /// Drops curves shorter than minLength and merges consecutive collinear lines. When a short
        /// curve is dropped after at least one kept curve, the gap from the last kept end to the
        /// next curve's start is bridged with a line if that gap exceeds minLength. Any exception
        /// returns the input loop unchanged. So does a result with fewer than three curves, a
        /// failed Append, or an open loop.
        /// </summary>
        private CurveLoop SimplifyCurveLoop(CurveLoop loop, double minLength = 0.003)
        {
            if (loop == null) return null;

            try
            {
                var curves = new List<Curve>();
                foreach (var curve in loop)
                    curves.Add(curve);

                // A loop of one or two curves has nothing worth removing, so it is returned as is.
                if (curves.Count < 3)
                    return loop;

                var kept = new List<Curve>();
                for (int idx = 0; idx < curves.Count; idx++)
                {
                    // Example: curves A (length 1.0), B (0.001) and C (2.0) keep A and C. A bridge
                    // from A's end to C's start is added only if those points are more than 0.003
                    // apart. A short curve seen before anything is kept is dropped with no bridge.
                    if (curves[idx].Length >= minLength)
                    {
                        kept.Add(curves[idx]);
                    }
                    else if (kept.Count > 0)
                    {
                        var prevEnd = kept[kept.Count - 1].GetEndPoint(1);
                        // The modulo wraps to the first curve when the dropped curve is the last
                        // one, so the bridge closes back to the loop start.
                        var nextStart = curves[(idx + 1) % curves.Count].GetEndPoint(0);
                        if (prevEnd.DistanceTo(nextStart) > minLength)
                        {
                            try
                            {
                                kept.Add(Line.CreateBound(prevEnd, nextStart));
                            }
                            catch { }
                        }
                    }
                }

                if (kept.Count < 3)
                    return loop;

                // Each merge ends the scan with break and restarts it from index 0. This repeats
                // until a full pass merges nothing or only three curves remain.
                bool changed = true;
                while (changed && kept.Count > 3)
                {
                    changed = false;

                    for (int index = 0; index < kept.Count; index++)
                    {
                        // Arcs and other non-line curves fail the cast and are never merged.
                        var current = kept[index] as Line;
                        var nextIndex = (index + 1) % kept.Count;
                        var next = kept[nextIndex] as Line;

                        if (current == null || next == null) continue;

                        var currentDir = current.Direction;
                        var nextDir = next.Direction;

                        // A dot product near 1 means the same direction. Lines running in opposite
                        // directions give about -1 and are not merged.
                        if (Math.Abs(currentDir.DotProduct(nextDir) - 1.0) < 0.0001)
                        {
                            // Merges only when the first line ends where the second starts, within
                            // 1e-6. Example: (0,0)-(1,0) followed by (1,0)-(3,0) becomes
                            // (0,0)-(3,0).
                            if (current.GetEndPoint(1).DistanceTo(next.GetEndPoint(0)) < 0.000001)
                            {
                                try
                                {
                                    var merged = Line.CreateBound(
                                        current.GetEndPoint(0),
                                        next.GetEndPoint(1)
                                    );

                                    kept[index] = merged;
                                    kept.RemoveAt(nextIndex);

                                    if (nextIndex == 0)
                                        index = -1;

                                    changed = true;
                                    break;
                                }
                                catch { }
                            }
                        }
                    }
                }

                if (kept.Count < 3)
                    return loop;

                // Append throws when a curve does not start where the previous one ended. In that
                // case the input loop is returned rather than a partial loop.
                var result = new CurveLoop();
                foreach (var curve in kept)
                {
                    try
                    {
                        result.Append(curve);
                    }
                    catch
                    {
                        return loop;
                    }
                }

                return result.IsOpen() ? loop : result;
            }
            catch
            {
                return loop;
            }
        }
        /// <summary>
        /// Returns the ids of the new floors. Returns null when there is nothing to divide, when
        /// fewer than two groups result, or when any step throws.
        /// </summary>
        private List<ElementId> DivideFloor(Document doc, Floor floor)
        {
            try
            {
                var floorId = floor.Id.ToString();
                var loops = GetSketchProfileLoops(floor);
                WriteLog($"[{floorId}] Найдено контуров: {loops?.Count.ToString() ?? "null"}");

                // One profile loop means a single region, so no split is attempted.
                if (loops == null || loops.Count <= 1) return null;

                var options = new Options
                {
                    ComputeReferences = false,
                    DetailLevel = ViewDetailLevel.Fine
                };

                // The top height comes from the bounding-box maximum Z of the solid returned by
                // FindLargestSolid for fine geometry. It falls back to the level elevation, then
                // to 0.
                double topZ = FindLargestSolid(floor.get_Geometry(options))?.GetBoundingBox()?.Max.Z
                    ?? (doc.GetElement(floor.LevelId) as Level)?.Elevation
                    ?? 0.0;
                // Grouping runs on loops already moved to topZ. Each resulting group becomes one
                // new floor.
                var offsetLoops = OffsetLoopsToHeight(loops, topZ);
                var groups = GroupNestedLoops(offsetLoops);

                WriteLog($"[{floorId}] Контуров пола для деления: {groups.Count}");

                if (groups.Count <= 1) return null;

                return CreateDividedFloors(doc, floor, groups, floorId);
            }
            catch (Exception ex)
            {
                WriteLog($"[{floor.Id}{Resources.Strings.bFl()}{ex.Message}");
                return null;
            }
        }
        /// <summary>
        /// All parts and the deletion run in one transaction. The original floor is deleted only if
        /// every part was created; when only some parts succeed, the transaction is rolled back.
        /// Returns null if the level is missing, any step throws, commit fails, or a part is not
        /// created.
        /// </summary>
        private List<ElementId> CreateDividedFloors(Document doc, Floor floor, List<List<CurveLoop>> groups, string floorId)
        {
            // The new parts reuse the original's floor type and level. They also take its height
            // offset, which is 0 when the parameter is missing.
            var floorType = floor.FloorType;

            var level = doc.GetElement(floor.LevelId) as Level;
            double offset = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0;

            if (level == null) return null;

            // Counts non-empty groups. This is the number of parts that must all be created before
            // the original is deleted.
            var attempts = groups.Count(p => p != null && p.Count > 0);

            WriteLog($"[{floorId}] Попыток создания через SketchEditScope: {attempts}");

            var created = new List<ElementId>();

            // Store the original floor ID before deletion
            var originalId = floor.Id;

            using (var tx = new Transaction(doc, "Деление на равные части " + floorId + Resources.Strings.S()))
            {
                try
                {
                    tx.Start();
                    var failureOptions = tx.GetFailureHandlingOptions();
                    // The preprocessor and clear-after-rollback are set before any part is
                    // created. Failures raised while the parts are built therefore go through the
                    // preprocessor.
                    failureOptions.SetFailuresPreprocessor(new ExecuteDivideHandler.FailurePreprocessor());
                    failureOptions.SetClearAfterRollback(true);
                    tx.SetFailureHandlingOptions(failureOptions);

                    foreach (var group in groups)
                    {
                        if (group.Count == 0) continue;

                        try
                        {
                            // Each call gets its own copy of the group list.
                            var newId = CreateFloor(doc, new List<CurveLoop>(group), floorType, level, offset, floor);
                            // A null or invalid id counts as a failed part. Per-part exceptions
                            // are logged and the loop continues, so the count check below decides
                            // the outcome.
                            if (newId != null && newId != ElementId.InvalidElementId)
                            {
                                created.Add(newId);
                                WriteLog($"[{floorId}] ✓ part={newId}");
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog("[" + floorId + "] Исключение: " + ex.Message);
                        }
                    }

                    // With zero parts created, nothing is deleted and the empty transaction still
                    // commits. The method then returns null after the using block.
                    if (created.Count > 0)
                    {
                        // Example: 3 attempts and 2 created is a partial result. The transaction
                        // is rolled back, so neither the new parts nor the deletion remain.
                        if (created.Count < attempts)
                        {
                            WriteLog($"[{floorId}] partial apply rolled back {created.Count}/{attempts}");
                            TxCheck.RollBackIfOpen(tx);
                            return null;
                        }

                        // Uses the id captured before the transaction. The floor is removed only
                        // after every part exists.
                        doc.Delete(originalId);
                        WriteLog("[" + floorId + "] orig floor deleted");
                    }

                    var status = tx.Commit();
                    if (status != TransactionStatus.Committed)
                    {
                        WriteLog($"[{floorId}] commit status={status}");
                        // Rolls back only if the transaction is still in the Started state after
                        // the failed commit.
                        if (tx.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(tx);
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("[" + floorId + "] Исключение транзакции: " + ex.Message);
                    if (tx.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(tx);
                    return null;
                }
            }

            if (created.Count == 0) { WriteLog("[" + floorId + "] SketchEditScope: 0 успешно → откат"); return null; }
            return created;
        }
        /// <summary>
        /// Logs the element's category and type name. The type name is the floor type name for
        /// floors and otherwise the CLR type name. A warning is written when the category matches
        /// none of the expected names from Resources.Strings.
        /// </summary>
        private void LogFloorDetails(Document doc, ElementId id, string tag)
        {
            if (!QUANOVIO.Shared.DiagLog.Enabled) return;
            if (id == null || id == ElementId.InvalidElementId)
                return;

            try
            {
                var element = doc.GetElement(id);
                string categoryName = element?.Category?.Name ?? "null";
                string typeName = (element as Floor)?.FloorType?.Name ?? element?.GetType().Name ?? "null";

                WriteLog($"[DEBUG {tag}] id={id} categ={categoryName} type={typeName}");

                if (categoryName != Resources.Strings.nj() && categoryName != Resources.Strings.bFs() &&
                    categoryName.IndexOf(Resources.Strings.aDW(), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    WriteLog($"[DEBUG {tag} WARNING] Unexpected category: {categoryName}");
                }
            }
            catch (Exception ex)
            {
                WriteLog("[DEBUG " + tag + "] Ошибка логирования: " + ex.Message);
            }
        }
        /// <summary>
        /// Logs the area of the output loop relative to the original. When the original area is not
        /// above 1e-9 the ratio is 0, which avoids a division by zero. Example: 90 / 100 = 0.9 is
        /// above 0.85 and writes the warning. Errors are swallowed.
        /// </summary>
        private void LogAreaRatio(string tag, CurveLoop output, CurveLoop original, ElementId floorId)
        {
            if (!QUANOVIO.Shared.DiagLog.Enabled) return;
            try
            {
                double outputArea = this.GetCachedArea(output);
                double originalArea = this.GetCachedArea(original);
                double ratio = (originalArea > 1e-9) ? outputArea / originalArea : 0.0;
                WriteLog($"[DEBUG {tag}] output={Resources.Strings.bFV()}{outputArea.ToString(Resources.Strings.beF())} orig={originalArea.ToString(Resources.Strings.beF())} {ratio:P1}");

                if (ratio > 0.85)
                {
                    WriteLog($"[DEBUG {tag}] WARNING: Output ratio {ratio.ToString(Resources.Strings.amt())} подозрительно большой для floorId={floorId}");
                }
            }
            catch { }
        }
        /// <summary>
        /// Casts the ElementId value to int.
        /// </summary>
        private static int GetIdValue(ElementId id)
        {
            return (int)id.Value;
        }
        /// <summary>
        /// Two tests run in turn. First, any endpoint of a curve in first lying within tolerance of
        /// any endpoint in second. If none is found, the parametric midpoint of each curve in first
        /// is checked against its distance to every curve in second. An exception before a match
        /// yields false.
        /// </summary>
        private bool LoopsTouch(CurveLoop first, CurveLoop second, double tolerance = 0.02)
        {
            if (first == null || second == null) return false;

            bool touching = false;

            try
            {
                var points = new List<XYZ>();
                foreach (var curve in second)
                {
                    points.Add(curve.GetEndPoint(0));
                    points.Add(curve.GetEndPoint(1));
                }

                foreach (var curve in first)
                {
                    var start = curve.GetEndPoint(0);
                    var end = curve.GetEndPoint(1);

                    foreach (var point in points)
                    {
                        // Catches loops that share a corner.
                        if (start.DistanceTo(point) < tolerance || end.DistanceTo(point) < tolerance)
                        {
                            touching = true;
                            break;
                        }
                    }

                    if (touching) break;
                }

                if (!touching)
                {
                    foreach (var curve in first)
                    {
                        // Catches edges that lie along another loop's edge without a shared
                        // vertex. Example: edge (0,0)-(2,0) against edge (-1,0.01)-(3,0.01). No
                        // endpoints are close, but midpoint (1,0) is 0.01 from the other edge,
                        // which is below 0.02.
                        var mid = curve.Evaluate(0.5, true);

                        foreach (var other in second)
                        {
                            if (other.Distance(mid) < tolerance)
                            {
                                touching = true;
                                break;
                            }
                        }

                        if (touching) break;
                    }
                }
            }
            catch
            {
            }

            return touching;
        }
        /// <summary>
        /// Bounds are memoised in boundsCache, keyed by the loop object. A null loop is never
        /// stored.
        /// </summary>
        private (double minX, double minY, double maxX, double maxY) GetCachedBounds(CurveLoop loop)
        {
            if (loop != null && boundsCache.TryGetValue(loop, out var cached))
                return cached;
            var bb = ComputeBounds(loop);
            if (loop != null) boundsCache[loop] = bb;
            return bb;
        }
        /// <summary>
        /// Uses only each curve's start point, which covers every vertex of a closed loop but not
        /// arc bulges. An empty loop yields the inverted box (MaxValue, MaxValue, MinValue,
        /// MinValue).
        /// </summary>
        private (double minX, double minY, double maxX, double maxY) ComputeBounds(CurveLoop loop)
        {
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;

            foreach (var curve in loop)
            {
                var pt = curve.GetEndPoint(0);
                if (pt.X < minX) minX = pt.X;
                if (pt.Y < minY) minY = pt.Y;
                if (pt.X > maxX) maxX = pt.X;
                if (pt.Y > maxY) maxY = pt.Y;
            }

            return (minX, minY, maxX, maxY);
        }
        /// <summary>
        /// Containment with 0.01 of slack on every side. Example: inner minX 4.995 still fits
        /// inside outer minX 5.0.
        /// </summary>
        private bool IsBoundsInside((double minX, double minY, double maxX, double maxY) inner,(double minX, double minY, double maxX, double maxY) outer)
        {
            return inner.minX >= outer.minX - 0.01 &&
                   inner.minY >= outer.minY - 0.01 &&
                   inner.maxX <= outer.maxX + 0.01 &&
                   inner.maxY <= outer.maxY + 0.01;
        }
        /// <summary>
        /// Memoised in centroidCache. A null loop gives null and is not cached.
        /// </summary>
        private XYZ GetCentroid(CurveLoop loop)
            {
                if (loop == null) return null;
                if (centroidCache.TryGetValue(loop, out var cached)) return cached;
                var pt = ComputeCentroid(loop);
                centroidCache[loop] = pt;
                return pt;
            }
        /// <summary>
        /// Averages the curve start points, which is a vertex average rather than an area centroid.
        /// Z is taken from the first point. Example: (0,0), (4,0), (4,2), (0,2) gives (2,1). An
        /// empty loop gives null.
        /// </summary>
        private XYZ ComputeCentroid(CurveLoop loop)
        {
            var points = loop.Select(c => c.GetEndPoint(0)).ToList();
            if (points.Count == 0) return null;

            double x = points.Average(p => p.X);
            double y = points.Average(p => p.Y);
            double z = points[0].Z;

            return new XYZ(x, y, z);
        }
        /// <summary>
        /// Bounds are inclusive and widened by the tolerance on every side.
        /// </summary>
        private bool IsPointInBounds(XYZ pt, (double minX, double minY, double maxX, double maxY) bb, double tolerance = 0.01)
        {
            return pt.X >= bb.minX - tolerance && pt.X <= bb.maxX + tolerance &&
                   pt.Y >= bb.minY - tolerance && pt.Y <= bb.maxY + tolerance;
        }
        /// <summary>
        /// Subtracts the inner loop's extrusion from the outer loop's extrusion and returns the
        /// top-face loops of the remainder at topZ. The height is at least 0.1: thickness 0.05
        /// gives height 0.1 and baseZ = topZ - 0.1. A null or empty step returns an empty list. An
        /// exception returns only the outer loop moved to topZ.
        /// </summary>
        private List<CurveLoop> ComputeRingLoops(CurveLoop outer, CurveLoop inner, double topZ, double thickness)
        {
            double height = Math.Max(thickness, 0.1);
            double baseZ = topZ - height;

            try
            {
                var outerOffset = OffsetLoopsToHeight(
                    new List<CurveLoop> { outer },
                    baseZ
                );

                if (outerOffset.Count == 0)
                    return new List<CurveLoop>();

                var outerLoop = outerOffset[0];
                try
                {
                    // Both profiles are made counterclockwise about +Z before extrusion.
                    // Orientation errors are ignored and the loop is used as it is.
                    if (!outerLoop.IsCounterclockwise(XYZ.BasisZ))
                        outerLoop = ReverseLoop(outerLoop);
                }
                catch { }

                var outerSolid = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { outerLoop },
                    XYZ.BasisZ,
                    height
                );

                if (outerSolid == null)
                    return new List<CurveLoop>();

                var innerOffset = OffsetLoopsToHeight(
                    new List<CurveLoop> { inner },
                    baseZ
                );

                if (innerOffset.Count == 0)
                    return new List<CurveLoop>();

                var innerLoop = innerOffset[0];
                try
                {
                    if (!innerLoop.IsCounterclockwise(XYZ.BasisZ))
                        innerLoop = ReverseLoop(innerLoop);
                }
                catch { }

                var innerSolid = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { innerLoop },
                    XYZ.BasisZ,
                    height
                );

                if (innerSolid == null)
                    return new List<CurveLoop>();

                // The difference of the two solids is outer minus inner, leaving the ring between
                // the loops.
                var ring = TryBooleanOperation(outerSolid, innerSolid, BooleanOperationsType.Difference);

                if (ring == null)
                    return new List<CurveLoop>();

                var topLoops = GetTopFaceLoops(ring);

                if (topLoops == null || topLoops.Count == 0)
                    return new List<CurveLoop>();

                // The top-face loops lie at the ring's top height and are moved to topZ before
                // being returned.
                var result = OffsetLoopsToHeight(topLoops, topZ);

                WriteLog($"[DEBUG] Вычитание внутренностей: получено {result.Count} контуров");

                return result;
            }
            catch (Exception ex)
            {
                WriteLog(Resources.Strings.bFy() + ex.Message);
                return OffsetLoopsToHeight(new List<CurveLoop> { outer }, topZ);
            }
        }
        /// <summary>
        /// Extrudes the outer loop, plus any holes, upward from baseZ = topZ - thickness by the
        /// thickness. Returns null for a null outer loop or a thickness below 1e-6. If the
        /// extrusion with holes fails or has near-zero volume, the outer loop alone is tried.
        /// </summary>
        private Solid CreateFloorSolid(CurveLoop outer, double topZ, double thickness, List<CurveLoop> holes = null)
        {
            if (outer == null || thickness < 1e-6)
                return null;

            double baseZ = topZ - thickness;
            var profile = new List<CurveLoop>();

            var outerOffset = OffsetLoopsToHeight(new List<CurveLoop> { outer }, baseZ);
            if (outerOffset.Count == 0)
                return null;

            var outerLoop = outerOffset[0];
            try
            {
                // The outer boundary is made counterclockwise about +Z.
                if (!outerLoop.IsCounterclockwise(XYZ.BasisZ))
                    outerLoop = ReverseLoop(outerLoop);
            }
            catch { }
            profile.Add(outerLoop);

            if (holes != null && holes.Count > 0)
            {
                var holeOffsets = OffsetLoopsToHeight(holes, baseZ);
                foreach (var hole in holeOffsets)
                {
                    try
                    {
                        var holeLoop = hole;
                        try
                        {
                            // Holes are made clockwise, opposite to the outer loop, so the
                            // extrusion treats them as openings. A hole that cannot be processed
                            // is skipped.
                            if (holeLoop.IsCounterclockwise(XYZ.BasisZ))
                                holeLoop = ReverseLoop(holeLoop);
                        }
                        catch { }
                        profile.Add(holeLoop);
                    }
                    catch { }
                }
            }

            try
            {
                var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                    profile,
                    XYZ.BasisZ,
                    thickness
                );

                // A solid with volume at or below 1e-9 is treated as a failure.
                if (solid != null && solid.Volume > 1e-9)
                    return solid;
            }
            catch (Exception ex)
            {
                WriteLog(Resources.Strings.bFZ() + ex.Message);
            }

            // The fallback extrudes only the outer loop, so the returned solid has no openings.
            if (holes != null && holes.Count > 0)
            {
                try
                {
                    var fallback = GeometryCreationUtilities.CreateExtrusionGeometry(
                        new List<CurveLoop> { profile[0] },
                        XYZ.BasisZ,
                        thickness
                    );

                    if (fallback != null && fallback.Volume > 1e-9)
                    {
                        WriteLog(Resources.Strings.bFz());
                        return fallback;
                    }
                }
                catch { }
            }

            return null;
        }
        /// <summary>
        /// Returns the loops of every upward planar face at the solid's greatest upward-face
        /// height. An upward face is one whose normal Z is within 0.01 of 1. Several faces at that
        /// height can contribute, which happens when a difference leaves separate pieces.
        /// </summary>
        private List<CurveLoop> GetTopFaceLoops(Solid solid)
        {
            // Use the greatest Z that any upward planar face has.
            double maxZ = double.MinValue;
            foreach (Face face in solid.Faces)
            {
                if (face is PlanarFace pf &&
                    Math.Abs(pf.FaceNormal.Z - 1.0) <= 0.01)
                {
                    if (pf.Origin.Z > maxZ)
                        maxZ = pf.Origin.Z;
                }
            }

            // No upward planar face was found, so an empty list is returned.
            if (maxZ == double.MinValue)
                return new List<CurveLoop>();

            var loops = new List<CurveLoop>();
            foreach (Face face in solid.Faces)
            {
                if (face is PlanarFace pf2 &&
                    Math.Abs(pf2.FaceNormal.Z - 1.0) <= 0.01 &&
                    Math.Abs(pf2.Origin.Z - maxZ) <= 0.01)
                {
                    var edges = pf2.GetEdgesAsCurveLoops();
                    var list = edges?.ToList();
                    if (list != null && list.Count > 0)
                        loops.AddRange(list);
                }
            }

            return loops;
        }
    }
}

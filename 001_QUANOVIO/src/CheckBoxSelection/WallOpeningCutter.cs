/*
 * Cuts openings into walls by editing each wall's profile sketch. For each plan it finds the wall,
 * reuses or creates the wall's profile sketch, projects the plan's loops and divider samples onto
 * the sketch plane, and draws them as model curves inside a SketchEditScope. A divider first
 * deletes the existing sketch line whose endpoints match it, then replaces that line with a
 * polyline through its sample points. When the sketch edit returns false or throws, the plan's
 * FacePoints pairs go to NewOpening, each in its own transaction. WarningSuppressor deletes
 * warnings during these commits so they go ahead without prompts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CheckBoxSelection
{
    /// <summary>
    /// Ensure sketch plane is set to the wall's workplane (critical for hosted openings and visible edits).
    /// Then write new boundary into the profile sketch.
    /// </summary>
    internal static class WallOpeningCutter
    {
        /// <summary>
        /// Plans are handled in list order. A plan whose WallId does not resolve to a Wall is
        /// logged and skipped, with no fallback and nothing added to log. log may be null.
        /// </summary>
        public static void CreateOpenings(Document doc, List<WallCutPlan> mapping, List<string> log)
        {
            DebugLog.AppendLog($"Parsing Engine: Preparing to apply geometry to {mapping?.Count ?? 0} walls...");
            // A null mapping is logged as 0 walls before returning.
            if (mapping == null || mapping.Count == 0) return;

            foreach (var m in mapping)
            {
                var wall = doc.GetElement(m.WallId) as Wall;
                if (wall == null)
                {
                    DebugLog.AppendLog($"Mapping failed: Cannot find Wall with ID {m.WallId}");
                    continue;
                }

                bool ok = false;
                // An exception from the profile edit counts as a failure, so the fallback path
                // still runs for this wall.
                try { ok = TryApplyProfileEdit(doc, wall, m); }
                catch (Exception ex) { ok = false; DebugLog.AppendLog("Application Error: " + ex.Message); }

                DebugLog.AppendLog($"Result for Wall {m.WallId}: {(ok ? "Success" : "Failed")}");

                if (!ok)
                {
                    // Each FacePoints entry is read as two corner points at index 0 and 1. A
                    // failure on one pair is swallowed and the loop moves on to the next pair.
                    if (m.FacePoints != null)
                    {
                        // Apply Fallback Openings
                        foreach (var pts in m.FacePoints)
                        {
                            try
                            {
                                using (var t = new Transaction(doc, "FALLBACK OPENING"))
                                {
                                    t.Start();
                                    doc.Create.NewOpening(wall, pts[0], pts[1]);
                                    var fho = t.GetFailureHandlingOptions();
                                    fho.SetFailuresPreprocessor(new WarningSuppressor());
                                    fho.SetClearAfterRollback(true);
                                    t.Commit(fho);
                                }
                            }
                            catch { }
                        }
                    }
                    // Added once for each failed wall, whether or not FacePoints held any pairs.
                    log?.Add(QUANOVIO.Shared.Lang.T("已回退应用开洞。", "Fallback openings applied."));
                }
            }
        }

        /// <summary>
        /// Returns true only after both the drawing transaction and the edit scope commit. Returns
        /// false when the plan has neither loops nor dividers, when no profile sketch is found or
        /// made, or on any exception inside the edit scope.
        /// </summary>
        private static bool TryApplyProfileEdit(Document doc, Wall wall, WallCutPlan m)
        {
            bool hasOpenings = m.SegmentPoints != null && m.SegmentPoints.Count > 0;
            bool hasDividers = m.CurveSamples != null && m.CurveSamples.Count > 0;
            if (!hasOpenings && !hasDividers) return false;

            Sketch sk = null;

            // An existing profile sketch is reused. Otherwise one is created and committed in its
            // own transaction, so the sketch exists in the document before the edit scope starts
            // on its id.
            ElementId sid = wall.SketchId;
            if (sid != null && sid != ElementId.InvalidElementId)
                sk = doc.GetElement(sid) as Sketch;

            if (sk == null)
            {
                if (!wall.CanHaveProfileSketch())
                {
                    DebugLog.AppendLog("Wall does not support profile sketch (e.g. Curtain Wall, Stacked Wall). Cannot convert to Mass.");
                    return false;
                }
                using (var t = new Transaction(doc, "STG"))
                {
                    t.Start();
                    var fho = t.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(new WarningSuppressor());
                    fho.SetClearAfterRollback(true);
                    t.SetFailureHandlingOptions(fho);

                    sk = wall.CreateProfileSketch();
                    doc.Regenerate();

                    QUANOVIO.TxCheck.CommitOrThrow(t);
                }
                // Re-reads the sketch by id after the commit. A null result is caught by the check
                // below.
                sk = doc.GetElement(sk.Id) as Sketch;
                DebugLog.AppendLog($"Profile sketch created: {sk?.Id}");
            }

            if (sk == null)
            {
                DebugLog.AppendLog("Failed to find or create profile sketch.");
                return false;
            }

            // Determine Target Plane
            var plane = sk.SketchPlane.GetPlane();

            // Keep the SketchPlane object
            var sp = sk.SketchPlane;

            // ---- Process Openings (Only if has openings) ----
            List<List<XYZ>> facadeLoops = new List<List<XYZ>>();
            if (hasOpenings)
            {
                foreach (var pts in m.SegmentPoints)
                {
                    // Remove consecutive duplicates
                    var finalLoop = new List<XYZ>();
                    foreach (var pt in pts)
                    {
                        // Points are projected before the duplicate check, so the 1e-4 tolerance
                        // compares in-plane positions. For example, A, A+(0.00005,0,0), B keeps
                        // only A and B.
                        var p = ProjectOntoPlane(plane, pt);
                        if (finalLoop.Count == 0 || finalLoop[finalLoop.Count - 1].DistanceTo(p) > 1e-4)
                            finalLoop.Add(p);
                    }
                    // Drops trailing points that repeat the first one, so a loop given closed as
                    // A,B,C,A becomes A,B,C. The closing edge is drawn later by the modulo step.
                    while (finalLoop.Count >= 2 && finalLoop[0].DistanceTo(finalLoop[finalLoop.Count - 1]) < 1e-4)
                        finalLoop.RemoveAt(finalLoop.Count - 1);

                    // Loops with fewer than three distinct points cannot enclose an area and are
                    // dropped without a log entry of their own.
                    if (finalLoop.Count >= 3) facadeLoops.Add(finalLoop);
                }
            }

            DebugLog.AppendLog($"Geometry parsed: {facadeLoops.Count} window loop(s) valid, {m.CurveSamples?.Count ?? 0} divider(s).");

            // ---- Edit Scope (Legacy API) ----
            var fqn = new WarningSuppressor();
            SketchEditScope editScope = null;
            try
            {
                // Curves are drawn in an inner transaction, and the scope is committed after it.
                // The same WarningSuppressor instance serves both commits.
                editScope = new SketchEditScope(doc, "SED");
                editScope.Start(sk.Id);

                // Draw in separate transaction within edit scope
                using (var t = new Transaction(doc, "DLG"))
                {
                    t.Start();

                    if (hasDividers)
                    {
                        // The sketch's dependent curve elements are collected once, before any
                        // divider deletes one.
                        var existingCurves = sk.GetDependentElements(new ElementClassFilter(typeof(CurveElement)));

                        foreach (var div in m.CurveSamples)
                        {
                            var divP0 = ProjectOntoPlane(plane, div.Start);
                            var divP1 = ProjectOntoPlane(plane, div.End);

                            ElementId toDel = null;
                            foreach (var cid in existingCurves)
                            {
                                var mc = doc.GetElement(cid) as ModelCurve;
                                var crv = mc?.GeometryCurve;
                                if (crv == null) continue;

                                var p0 = crv.GetEndPoint(0);
                                var p1 = crv.GetEndPoint(1);

                                // Endpoints match in either direction within 0.02 internal units
                                // (feet). For example, a sketch line from (0,0,0) to (10,0,0)
                                // matches a divider from (10.01,0,0) to (0,0,0).
                                bool match = (p0.DistanceTo(divP0) < 0.02 && p1.DistanceTo(divP1) < 0.02) ||
                                             (p0.DistanceTo(divP1) < 0.02 && p1.DistanceTo(divP0) < 0.02);

                                if (match)
                                {
                                    toDel = cid;
                                    break;
                                }
                            }

                            // Throwing here lands in the catch below, which cancels the edit
                            // scope. All edits for this wall are discarded and the fallback
                            // openings are used.
                            if (toDel == null) { DebugLog.AppendLog("Divider deletion failed: original line not found in sketch."); throw new InvalidOperationException("Divider d"); }
                            try { doc.Delete(toDel); } catch { }

                            var subPts = div.Samples.Select(pt => ProjectOntoPlane(plane, pt)).ToList();

                            // Consecutive samples are joined by line segments. Pairs closer than
                            // 1e-4 are skipped rather than turned into a line.
                            for (int i = 0; i < subPts.Count - 1; i++)
                            {
                                if (subPts[i].DistanceTo(subPts[i + 1]) > 1e-4)
                                    doc.Create.NewModelCurve(Line.CreateBound(subPts[i], subPts[i + 1]), sp);
                            }
                        }
                    }

                    foreach (var loop in facadeLoops)
                    {
                        int n = loop.Count;
                        // The modulo closes the loop. For n=4, the last edge runs from loop[3]
                        // back to loop[0].
                        for (int i = 0; i < n; i++)
                        {
                            doc.Create.NewModelCurve(
                                Line.CreateBound(loop[i], loop[(i + 1) % n]),
                                sp
                            );
                        }
                    }

                    var fho = t.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(fqn);
                    fho.SetClearAfterRollback(true);
                    t.Commit(fho);
                }

                // Commit Scope (Legacy Style - No Transaction, just Commit)
                editScope.Commit(fqn);
                DebugLog.AppendLog("SketchEditScope committed successfully.");
                return true;
            }
            catch (Exception ex)
            {
                DebugLog.AppendLog("Geometry clipping error (SketchEditScope): " + ex.Message);
                // Cancel is called only while the scope is still active, so a scope that never
                // started is left alone.
                try { if (editScope?.IsActive == true) editScope.Cancel(); } catch { }
                return false;
            }
            finally
            {
                // Dispose runs on success and on failure alike.
                try { editScope?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Plane.Normal is a unit vector, so d is the signed distance from the plane. Subtracting d
        /// along the normal gives the foot point. For example, with origin (0,0,0) and normal
        /// (0,1,0), the point (3,0.5,2) gives d=0.5 and the result (3,0,2).
        /// </summary>
        private static XYZ ProjectOntoPlane(Plane p, XYZ x)
        {
            // keep points in the sketch plane (avoid float drift)
            var d = (x - p.Origin).DotProduct(p.Normal);
            return x - d * p.Normal;
        }
    }

    internal class WarningSuppressor : IFailuresPreprocessor
    {
        /// <summary>
        /// Deletes every warning-severity message and lets processing continue. Errors are not
        /// touched here.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            foreach (var m in a.GetFailureMessages())
            {
                if (m.GetSeverity() == FailureSeverity.Warning)
                    a.DeleteWarning(m);
            }
            return FailureProcessingResult.Continue;
        }
    }
}

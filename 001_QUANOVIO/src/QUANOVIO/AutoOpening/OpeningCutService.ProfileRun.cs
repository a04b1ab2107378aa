/*
 * Cuts openings into straight walls by intersecting each wall's solids with framing solids, taking
 * the footprint of each intersection on the wall's profile sketch plane, and drawing it into that
 * sketch as model curves. RunProfile drives the work wall by wall: it filters by combined bounding
 * boxes, gets or creates the profile sketch, measures the wall's along-wall and vertical extents,
 * and passes each overlapping framing solid to CutOpeningProfiles. That helper returns cleaned,
 * optionally offset vertex loops, and AllPointsWithin drops any loop with a vertex outside the
 * wall extents shrunk by 3 mm. Each accepted loop is written in its own sketch edit scope and
 * transaction, and each skip or failure is tallied by reason in the outcome's Skips bucket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace QUANOVIO.AutoOpening
{
    /// <summary>
    /// Cuts openings into walls where structural framing passes through them,
    /// by tracing each framing cross-section into the wall's profile sketch.
    /// </summary>
    public static partial class OpeningCutService
    {
        // Project a set of points onto the wall's plan line and record the
        // min/max along-wall offset and min/max Z. Uses solid topology edges
        // (exact B-Rep vertices) rather than triangle mesh vertices.
        // Returns false if no finite point was accumulated.
        static bool GetExtents(
            List<Solid> solids,
            XYZ origin,
            XYZ dir,
            out double minD,
            out double maxD,
            out double minZ,
            out double maxZ)
        {
            // Opposite extremes are the seeds, so the first point sets both min and max; if no
            // point arrives, these sentinels remain and the false return marks them as
            // meaningless.
            minD = double.MaxValue; maxD = double.MinValue;
            minZ = double.MaxValue; maxZ = double.MinValue;
            bool any = false;
            foreach (Solid s in solids)
            {
                if (s == null) continue;
                foreach (Edge edge in s.Edges)
                {
                    IList<XYZ> pts = null;
                    // A failed tessellation is swallowed and only that edge is skipped, so one bad
                    // edge does not abort the whole measurement.
                    try { pts = edge.Tessellate(); }
                    catch { }
                    if (pts == null) continue;
                    foreach (XYZ p in pts)
                    {
                        // d is the signed offset from origin along dir, and it is a true distance
                        // only when dir has unit length; for example origin (0,0,0), dir (1,0,0)
                        // and point (5,2,3) give d = 5 and Z = 3.
                        double d = (p - origin).DotProduct(dir);
                        if (d < minD) minD = d;
                        if (d > maxD) maxD = d;
                        if (p.Z < minZ) minZ = p.Z;
                        if (p.Z > maxZ) maxZ = p.Z;
                        any = true;
                    }
                }
            }
            return any;
        }

        // Combined world-space bounding box over all solids in a list.
        static BoundingBoxXYZ GetCombinedBoundingBox(IEnumerable<Solid> solids)
        {
            // The same sentinel pattern applies here; the null return covers both an empty list
            // and solids that all lack a box.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;
            foreach (Solid s in solids)
            {
                BoundingBoxXYZ bb = s.GetBoundingBox();
                if (bb == null) continue;
                foreach (XYZ c in EnumerateBoxCorners(bb))
                {
                    // Corners are in the box's local frame, so each is mapped through bb.Transform
                    // first; the result is axis-aligned in world space and can be larger than a
                    // rotated box.
                    XYZ w = bb.Transform.OfPoint(c);
                    minX = Math.Min(minX, w.X); minY = Math.Min(minY, w.Y); minZ = Math.Min(minZ, w.Z);
                    maxX = Math.Max(maxX, w.X); maxY = Math.Max(maxY, w.Y); maxZ = Math.Max(maxZ, w.Z);
                    any = true;
                }
            }
            if (!any) return null;
            return new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) };
        }

        // The 8 corners of a BoundingBoxXYZ in its own local space.
        static IEnumerable<XYZ> EnumerateBoxCorners(BoundingBoxXYZ bb)
        {
            double x0 = bb.Min.X, y0 = bb.Min.Y, z0 = bb.Min.Z;
            double x1 = bb.Max.X, y1 = bb.Max.Y, z1 = bb.Max.Z;
            // All eight min/max combinations are yielded, so no corner is missed after the box is
            // transformed.
            yield return new XYZ(x0, y0, z0); yield return new XYZ(x1, y0, z0);
            yield return new XYZ(x0, y1, z0); yield return new XYZ(x1, y1, z0);
            yield return new XYZ(x0, y0, z1); yield return new XYZ(x1, y0, z1);
            yield return new XYZ(x0, y1, z1); yield return new XYZ(x1, y1, z1);
        }

        // True if two boxes overlap on every axis, allowing a small positive
        // tolerance (0.003 ft) so boxes that merely touch still count.
        static bool BoxesIntersect(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a == null || b == null) return false;
            // The tolerance is in Revit internal feet and widens each comparison, so a gap of up
            // to 0.003 ft still counts as overlap; for example a.Max.X = 10 and b.Min.X = 10.002
            // passes because 10 >= 9.999.
            const double tol = 0.003;
            return a.Min.X <= b.Max.X + tol && a.Max.X >= b.Min.X - tol &&
                   a.Min.Y <= b.Max.Y + tol && a.Max.Y >= b.Min.Y - tol &&
                   a.Min.Z <= b.Max.Z + tol && a.Max.Z >= b.Min.Z - tol;
        }

        /// <summary>
        /// Adds amount to a key's count, treating a missing key as 0 through TryGetValue; a null
        /// bucket or an amount of zero or less changes nothing, so adding 3 to an absent key stores
        /// 3.
        /// </summary>
        static void AddCount(Dictionary<string, int> bucket, string key, int amount)
        {
            if (bucket == null || amount <= 0) return;
            int cur; bucket.TryGetValue(key, out cur);
            bucket[key] = cur + amount;
        }

        // Add 1 to a string-keyed count bucket (used by the skip report so it
        // can tell the user *exactly* how many framing were skipped for each
        // distinct reason, aggregated across walls).
        static void Increment(Dictionary<string, int> bucket, string key)
        {
            // A reason seen for the first time starts at 0, so each stored count equals the number
            // of times that reason occurred.
            if (!bucket.ContainsKey(key)) bucket[key] = 0;
            bucket[key]++;
        }

        // For each wall, trace every framing cross-section that passes through
        // it into the wall's profile sketch, so the openings become part of
        // the wall's own geometry.
        public static Outcome RunProfile(Document doc, List<Wall> walls, OpeningOptions opt)
        {
            // Every exit returns this Outcome, and problems are reported through its Error text
            // rather than thrown to the caller.
            Outcome o = new Outcome();
            if (walls == null || walls.Count == 0)
            {
                o.Error = Shared.Lang.T(
                    "Select or enclose some walls first.",
                    "Pilih atau lingkupi beberapa dinding terlebih dahulu.");
                return o;
            }

            // The selected walls' ids go to CollectCuttingSolids along with the options, and an
            // empty result ends the run before any transaction starts.
            HashSet<ElementId> ownWallIds = new HashSet<ElementId>(walls.Select(w => w.Id));
            List<Solid> allBeams = CollectCuttingSolids(doc, opt, ownWallIds);
            o.BeamSolids = allBeams.Count;
            if (allBeams.Count == 0)
            {
                o.Error = Shared.Lang.T(
                    "No structural framing with a typed family found in the scope.",
                    "Tidak ada framing struktural dengan tipe keluarga yang ditemukan di scope.");
                return o;
            }

            // Millimetres become feet at 304.8 mm per foot, and a null opt gives no clearance; for
            // example 25 mm becomes about 0.082 ft.
            double clearance = (opt?.ClearanceMm ?? 0) / 304.8;
            // One handler instance serves every profile transaction and every scope commit in the
            // run.
            ErrorAwareFailureHandler failureHandler = new ErrorAwareFailureHandler();
            try
            {
                foreach (Wall wall in walls)
                {
                    // Only walls located by a straight line continue; arcs and walls without a
                    // LocationCurve are counted as skips.
                    Line wallCurve = (wall.Location as LocationCurve)?.Curve as Line;
                    if (wallCurve == null)
                    {
                        Increment(o.Skips, Shared.Lang.T(
                            "Wall curve is not a straight line; skipped",
                            "Kurva dinding bukan garis lurus; dilewati"));
                        continue;
                    }

                    List<Solid> wallSolids = EnumerateElementSolids(wall, null).ToList();
                    if (wallSolids.Count == 0)
                    {
                        Increment(o.Skips, Shared.Lang.T(
                            "Wall has no usable solid geometry; skipped",
                            "Dinding tidak memiliki geometri solid yang dapat dipakai; dilewati"));
                        continue;
                    }
                    // This world-aligned box is the coarse filter for every framing solid tested
                    // against the wall.
                    BoundingBoxXYZ wallBox = GetCombinedBoundingBox(wallSolids);

                    XYZ wallOrigin = wallCurve.GetEndPoint(0);
                    // wallDir is a unit vector from the start point to the end point, so
                    // along-wall offsets below are in feet measured from the start.
                    XYZ wallDir = (wallCurve.GetEndPoint(1) - wallCurve.GetEndPoint(0)).Normalize();

                    // A wall that no framing box touches is skipped here, before any profile
                    // sketch is created for it.
                    bool anyOverlap = false;
                    foreach (Solid bSolid in allBeams)
                    {
                        if (BoxesIntersect(wallBox, GetCombinedBoundingBox(new[] { bSolid })))
                        { anyOverlap = true; break; }
                    }
                    if (!anyOverlap)
                    {
                        Increment(o.Skips, Shared.Lang.T(
                            "No framing overlaps this wall",
                            "Tidak ada framing yang beririsan dengan dinding ini"));
                        continue;
                    }

                    // Get the wall's profile sketch, creating one if needed.
                    Sketch sketch = null;
                    // An existing sketch is reused; an invalid id, or an element that is not a
                    // Sketch, falls through to creation.
                    ElementId sid = wall.SketchId;
                    if (sid != null && sid != ElementId.InvalidElementId)
                        sketch = doc.GetElement(sid) as Sketch;
                    if (sketch == null)
                    {
                        if (!wall.CanHaveProfileSketch())
                        {
                            Increment(o.Skips, Shared.Lang.T(
                                "Wall type does not support profile editing; skipped",
                                "Tipe dinding tidak mendukung pengeditan profil; dilewati"));
                            continue;
                        }
                        try
                        {
                            // The sketch is created and committed in its own transaction, so the
                            // edit scope later has an existing sketch id to start on.
                            using (Transaction txSketch = new Transaction(doc, "Create Wall Profile"))
                            {
                                txSketch.Start();
                                sketch = wall.CreateProfileSketch();
                                doc.Regenerate();
                                TxCheck.CommitOrThrow(txSketch);
                            }
                            // After the commit, the sketch is looked up again from the document by
                            // its id instead of keeping the reference returned inside the
                            // transaction.
                            sketch = doc.GetElement(sketch.Id) as Sketch;
                        }
                        catch (Exception ex)
                        {
                            Increment(o.Skips, Shared.Lang.T(
                                "Could not create wall profile: ",
                                "Tidak dapat membuat profil dinding: ") + ex.Message);
                            continue;
                        }
                    }
                    // This also catches a lookup that returned something other than a Sketch.
                    if (sketch == null)
                    {
                        Increment(o.Skips, Shared.Lang.T(
                            "Wall has no profile sketch; skipped",
                            "Dinding tidak memiliki profil sketsa; dilewati"));
                        continue;
                    }

                    // Sketch plane used for slicing the framing and for the
                    // new profile curves.
                    Plane sketchPlane = sketch.SketchPlane.GetPlane();
                    // New curves are placed on this SketchPlane element, which keeps them on the
                    // same plane the framing was sliced against.
                    SketchPlane bridgePlane = sketch.SketchPlane;

                    // Wall material extents along the wall line and in Z.
                    double wallMinD = double.MaxValue, wallMaxD = double.MinValue;
                    double wallMinZ = double.MaxValue, wallMaxZ = double.MinValue;
                    foreach (Solid ws in wallSolids)
                    {
                        BoundingBoxXYZ bb = ws.GetBoundingBox();
                        if (bb == null) continue;
                        foreach (XYZ corner in EnumerateBoxCorners(bb))
                        {
                            XYZ w = bb.Transform.OfPoint(corner);
                            double d = (w - wallOrigin).DotProduct(wallDir);
                            if (d < wallMinD) wallMinD = d;
                            if (d > wallMaxD) wallMaxD = d;
                            if (w.Z < wallMinZ) wallMinZ = w.Z;
                            if (w.Z > wallMaxZ) wallMaxZ = w.Z;
                        }
                    }

                    // Polygons must lie within the wall extents shrunk by 3 mm
                    // on every side.
                    const double CullInsetFt = 0.003 / 0.3048;
                    double cullMinD = wallMinD + CullInsetFt;
                    double cullMaxD = wallMaxD - CullInsetFt;
                    double cullMinZ = wallMinZ + CullInsetFt;
                    double cullMaxZ = wallMaxZ - CullInsetFt;

                    // Counted per wall, so CutWalls increases once for each wall that received at
                    // least one opening.
                    int cutsThisWall = 0;
                    foreach (Solid bSolid in allBeams)
                    {
                        // The box test runs again for each solid, because the earlier check
                        // stopped at the first hit.
                        if (!BoxesIntersect(wallBox, GetCombinedBoundingBox(new[] { bSolid }))) continue;

                        List<List<XYZ>> bLoops = CutOpeningProfiles(
                            wallSolids, bSolid, sketchPlane, clearance);

                        foreach (List<XYZ> localVertices in bLoops)
                        {
                            // Drop any polygon that reaches past the wall's
                            // material ends or heights.
                            if (!AllPointsWithin(localVertices,
                                wallOrigin, wallDir,
                                cullMinD, cullMaxD, cullMinZ, cullMaxZ))
                            {
                                // This is counted whenever any single vertex falls outside the
                                // inset range, so a loop that reaches within 3 mm of a wall end,
                                // the top or the bottom is dropped.
                                Increment(o.Skips, Shared.Lang.T(
                                    "Polygon lies entirely outside wall bounds (overshoot cull)",
                                    "Poligon berada sepenuhnya di luar batas dinding (pemotongan overshoot)"));
                                continue;
                            }

                            SketchEditScope scope = null;
                            try
                            {
                                // Each loop gets its own scope, so a failure cancels only that
                                // loop's edit and loops committed earlier stay in the sketch.
                                scope = new SketchEditScope(doc, "EditProfile");
                                scope.Start(sketch.Id);

                                using (Transaction txProfile = new Transaction(doc, "Write Wall Opening"))
                                {
                                    txProfile.Start();
                                    // Vertex i is joined to vertex (i + 1) mod m to close the
                                    // polygon; with m = 4 the edges are 0-1, 1-2, 2-3 and 3-0.
                                    int m = localVertices.Count;
                                    for (int i = 0; i < m; i++)
                                    {
                                        XYZ prev = localVertices[i];
                                        XYZ next = localVertices[(i + 1) % m];

                                        // Every segment is a straight line, because curved framing
                                        // edges were already tessellated into polylines.
                                        doc.Create.NewModelCurve(
                                            Line.CreateBound(prev, next), bridgePlane);
                                    }
                                    // The shared handler preprocesses this transaction's failures,
                                    // and clear-after-rollback discards the failure state if the
                                    // commit rolls back.
                                    FailureHandlingOptions fhoProfile = txProfile.GetFailureHandlingOptions();
                                    fhoProfile.SetFailuresPreprocessor(failureHandler);
                                    fhoProfile.SetClearAfterRollback(true);
                                    txProfile.Commit(fhoProfile);
                                }
                                // The counters below increase only after both the transaction and
                                // the scope have committed without throwing.
                                scope.Commit(failureHandler);

                                o.Openings++;
                                cutsThisWall++;
                            }
                            catch (Exception ex)
                            {
                                // Cancel is attempted only for an active scope, and errors from it
                                // are swallowed so the original exception message is the one
                                // recorded.
                                try { if (scope != null && scope.IsActive) scope.Cancel(); } catch { }
                                Increment(o.Skips, Shared.Lang.T(
                                    "EditProfile failed: ",
                                    "Gagal menjalankan EditProfile: ") + ex.Message);
                            }
                            finally
                            {
                                // Dispose runs in finally, whether the scope was committed or
                                // cancelled.
                                try { scope?.Dispose(); } catch { }
                            }
                        }
                    }

                    if (cutsThisWall > 0) o.CutWalls++;
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes the per-loop handling ends the whole run; openings
                // already committed on earlier walls remain, and the counts gathered so far are
                // still returned.
                o.Error = Shared.Lang.T(
                    "Profile cut mode failed or unavailable: ",
                    "Mode pemotongan profil gagal atau tidak tersedia: ") + ex.Message;
                return o;
            }

            // When nothing was cut and no error was set, this generic message is reported even if
            // walls were skipped for other reasons, which remain in Skips.
            if (o.Openings == 0 && string.IsNullOrEmpty(o.Error))
                o.Error = Shared.Lang.T(
                    "No framing intersects the selected walls.",
                    "Tidak ada framing yang berpotongan dengan dinding terpilih.");

            return o;
        }

        // Orthogonally project a model-space point onto a plane.
        static XYZ ProjectOntoPlane(Plane plane, XYZ p)
        {
            // d is the point's signed distance from the plane, taking the normal as unit length;
            // for origin (0,0,0), normal (0,1,0) and p (2,5,1), d = 5 and the result is (2,0,1).
            double d = (p - plane.Origin).DotProduct(plane.Normal);
            return p - d * plane.Normal;
        }

        // Intersect the wall's solids with a framing solid, take the
        // extrusion base of each intersection along the sketch plane's
        // normal, and return its loops projected onto the sketch plane as
        // vertex lists.
        // inflateFt offsets each loop outward within the sketch plane before
        // projection, giving the opening its clearance.
        static List<List<XYZ>> CutOpeningProfiles(
            List<Solid> wallSolids, Solid beamSolid, Plane sketchPlane, double inflateFt)
        {
            List<List<XYZ>> results = new List<List<XYZ>>();

            foreach (Solid ws in wallSolids)
            {
                Solid slice = null;
                // Each wall solid is intersected separately, and a failed Boolean skips only that
                // solid.
                try { slice = BooleanOperationsUtils.ExecuteBooleanOperation(ws, beamSolid, BooleanOperationsType.Intersect); }
                catch { }
                // Empty or sliver intersections below 1e-7 cubic feet are discarded.
                if (slice == null || slice.Volume < 1e-7) continue;

                ExtrusionAnalyzer ea = null;
                // Analysing the slice as an extrusion along the sketch normal gives the face it
                // sweeps through the wall thickness, which becomes the outline of the hole.
                try { ea = ExtrusionAnalyzer.Create(slice, sketchPlane, sketchPlane.Normal); }
                catch { }
                if (ea == null) continue;

                Face baseFace = null;
                try { baseFace = ea.GetExtrusionBase(); }
                catch { }
                if (baseFace == null) continue;

                IList<CurveLoop> loops = null;
                // Every loop of the base face is kept, so a hollow section yields separate
                // polygons for its outer boundary and its inner hole.
                try { loops = baseFace.GetEdgesAsCurveLoops(); }
                catch { }
                if (loops == null) continue;

                foreach (CurveLoop outer in loops)
                {
                    CurveLoop loop = outer;
                    // An offset is tried only above 1e-6 ft, and if it fails the unoffset loop is
                    // used silently, so that opening gets no clearance.
                    if (inflateFt > 1e-6)
                    {
                        try { loop = CurveLoop.CreateViaOffset(outer, inflateFt, sketchPlane.Normal); }
                        catch { loop = outer; }
                    }

                    List<XYZ> projected = new List<XYZ>();
                    foreach (Curve c in loop)
                    {
                        // Adjacent curves share endpoints, so the tessellated list holds
                        // duplicates that ChainCurvesToPoints then removes.
                        foreach (XYZ p in c.Tessellate()) projected.Add(ProjectOntoPlane(sketchPlane, p));
                    }

                    // Anything under three distinct points cannot form a polygon and is dropped.
                    List<XYZ> clean = ChainCurvesToPoints(projected);
                    if (clean.Count >= 3) results.Add(clean);
                }
            }

            return results;
        }

        // Drop consecutive points closer than 2 mm, including a closing point
        // that repeats the first one.
        static List<XYZ> ChainCurvesToPoints(List<XYZ> points)
        {
            // 2 mm is about 0.00656 ft.
            const double tol = 0.002 / 0.3048;
            List<XYZ> result = new List<XYZ>();
            foreach (XYZ p in points)
            {
                // Each point is compared against the last kept point rather than the last input
                // point, so a run of tiny steps is dropped until the total gap passes 2 mm.
                if (result.Count == 0 || result[result.Count - 1].DistanceTo(p) > tol)
                    result.Add(p);
            }
            // Trailing points within tolerance of the first point are removed, because the writer
            // closes the loop by wrapping the last vertex to index 0.
            while (result.Count >= 2 && result[result.Count - 1].DistanceTo(result[0]) <= tol)
                result.RemoveAt(result.Count - 1);
            return result;
        }

        // Returns true only when every vertex of the polygon falls inside the
        // given range on both its along-wall projection and its Z elevation.
        static bool AllPointsWithin(
            List<XYZ> verts, XYZ wallOrigin, XYZ wallDir,
            double minD, double maxD, double minZ, double maxZ)
        {
            foreach (XYZ p in verts)
            {
                // The same projection used for the wall extents, so d and Z are compared in
                // matching units and frame.
                double d = (p - wallOrigin).DotProduct(wallDir);
                if (d < minD || d > maxD) return false;
                if (p.Z < minZ || p.Z > maxZ) return false;
            }
            return true;
        }
    }
}

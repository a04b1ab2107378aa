/*
 * Cuts openings into straight walls wherever beam solids pass through them, either as rectangular
 * wall openings or as family instances placed in each wall. Run and RunFamily follow the same
 * path. They collect the cutting solids, then either delete the existing openings on the walls or
 * record them as boxes along the wall run and in Z. Next they turn every wall/beam overlap into a
 * placement box, drop placements that land inside a recorded opening, and create the new openings
 * inside their own transactions. Counts, skip messages and errors all go into one Outcome object
 * that is passed through every helper. Existing openings are read before any new ones are made, so
 * only openings that were already there can filter new cuts.
 */
using Autodesk.Revit.DB;
using QUANOVIO.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace QUANOVIO.AutoOpening
{
    /// <summary>
    /// Cuts openings in walls where structural beams pass through them: either a rectangular
    /// wall opening per beam, or a circular opening family placed at each beam's run.
    /// </summary>
    public static partial class OpeningCutService
    {
        public const string CircleFamilyFile = "Opening(Circle).rfa";
        public const string CircleFamilyName = "Opening(Circle)";

        /// <summary>
        /// Takes the rectangular path: every detected overlap becomes a NewOpening on its wall,
        /// enlarged by the clearance on each side. Each early exit returns an Outcome with only
        /// Error set.
        /// </summary>
        public static Outcome Run(Document doc, List<Wall> walls, OpeningOptions opt)
        {
            var r = new Outcome();
            if (walls == null || walls.Count == 0) { r.Error = Lang.T(Resources.Strings.bZg(), Resources.Strings.bZH()); return r; }
            // Wall ids go to the solid collector, apparently so that the walls' own geometry is
            // kept out of the cutting solids.
            var ids = new HashSet<ElementId>(walls.Select(w => w.Id));

            var solids = CollectCuttingSolids(doc, opt, ids);
            r.BeamSolids = solids.Count;
            if (solids.Count == 0) { r.Error = Lang.T(Resources.Strings.Ceb(), Resources.Strings.CeC()); return r; }

            // Converts millimetres to feet, the document's internal unit, e.g. 50 mm / 304.8 =
            // 0.164 ft. With opt null the clearance is 0 and existing openings are kept.
            double clearanceFt = (opt != null ? opt.ClearanceMm : 0) / 304.8;
            var cutWallIds = new HashSet<ElementId>();
            bool replaceExisting = opt != null && opt.Existing == ExistingMode.Overwrite;

            // 'Replace existing openings' - delete the openings along the selected walls
            // first, then cut anew below. Otherwise remember what is already there.
            if (replaceExisting) r.Deleted = DeleteExistingOpenings(doc, walls, r);
            // Taken before any cutting, so openings this run creates never count as existing.
            var existing = replaceExisting ? null : CollectOpeningRanges(doc, walls);

            // Passing true makes FindBeamCuts log a skip for every wall that no beam crosses.
            var placements = FindBeamCuts(walls, solids, r, true);
            // 'Skip openings that already exist' - drop a placement that lands on an existing opening
            if (!replaceExisting) placements = FilterCutsByExisting(placements, existing, r, ref r.SkippedExisting);

            // CreateOpenings catches failures of single placements itself, so this catch only sees
            // errors from the transaction as a whole.
            try { CreateOpenings(doc, placements, clearanceFt, r, cutWallIds); }
            catch (Exception ex)
            {
                r.Error = Lang.T(Resources.Strings.bZT(), Resources.Strings.bZt()) + ex.Message;
                return r;
            }

            r.CutWalls = cutWallIds.Count;
            // Reaching here with zero openings means every placement was filtered out or failed,
            // so an error is reported even though nothing threw.
            if (r.Openings == 0 && string.IsNullOrEmpty(r.Error))
                r.Error = Lang.T(Resources.Strings.Cec(), Resources.Strings.CeD());
            return r;
        }

        /// Number of openings and cutting family instances already along these walls.
        public static int CountExistingOpenings(Document doc, List<Wall> walls)
        {
            // Counts per wall without merging ids, so an element tied to two selected walls is
            // counted twice. A failure on one wall adds nothing for that wall and does not stop
            // the loop.
            if (doc == null || walls == null) return 0;
            int count = 0;
            foreach (var w in walls)
            {
                try { count += GetWallOpenings(doc, w).Count; }
                catch { }
                try { count += GetWallCutters(doc, w).Count; }
                catch { }
            }
            return count;
        }

        // ---------------- existing openings ----------------

        /// Opening elements dependent on the wall.
        static List<Element> GetWallOpenings(Document doc, Wall w)
        {
            // Any API failure yields an empty list rather than an exception, which the callers
            // rely on when they iterate without guards.
            var list = new List<Element>();
            try
            {
                var ids = w.GetDependentElements(new ElementClassFilter(typeof(Opening)));
                foreach (var id in ids) { var e = doc.GetElement(id); if (e != null) list.Add(e); }
            }
            catch { }
            return list;
        }

        /// FamilyInstances that cut this wall as voids, or that depend on it and belong
        /// to the circle opening family.
        static List<FamilyInstance> GetWallCutters(Document doc, Wall w)
        {
            var list = new List<FamilyInstance>();
            // Ids of instances that cut the wall as voids are kept apart so they can be accepted
            // below whatever their family is.
            var voidIds = new HashSet<ElementId>();
            try
            {
                var voidCutters = InstanceVoidCutUtils.GetCuttingVoidInstances(w);
                if (voidCutters != null) foreach (var x in voidCutters) voidIds.Add(x);
            }
            catch { }
            // The union lets an instance that is both a void cutter and a dependent be looked up
            // only once.
            var all = new HashSet<ElementId>(voidIds);
            try
            {
                var dependents = w.GetDependentElements(new ElementClassFilter(typeof(FamilyInstance)));
                foreach (var dependentId in dependents) all.Add(dependentId);
            }
            catch { }
            foreach (var id in all)
            {
                var fi = doc.GetElement(id) as FamilyInstance;
                if (fi == null) continue;
                var familyName = fi.Symbol?.Family?.Name ?? string.Empty;
                // A dependent instance is kept only if its family name matches this resource
                // string, ignoring case. Void cutters are kept regardless of their family.
                bool mine = string.Equals(familyName, Resources.Strings.Ced(), StringComparison.OrdinalIgnoreCase);
                bool voidCut = voidIds.Contains(id);
                if (mine || voidCut) list.Add(fi);
            }
            return list;
        }

        /// The openings already existing for these walls (openings along them + cutting
        /// family instances): each with its extent along the wall and its Z band.
        static List<CutRange> CollectOpeningRanges(Document doc, List<Wall> walls)
        {
            var list = new List<CutRange>();
            foreach (var w in walls)
            {
                // Only walls on a straight location line are handled; curved or unlocated walls
                // contribute no ranges.
                var wallLine = (w.Location as LocationCurve)?.Curve as Line;
                if (wallLine == null) continue;
                var p0 = wallLine.GetEndPoint(0);
                // p0 and the unit direction d define the along-wall coordinate: a point's
                // parameter is its offset from the start point projected onto d.
                var d = (wallLine.GetEndPoint(1) - wallLine.GetEndPoint(0)).Normalize();
                foreach (var e in GetWallOpenings(doc, w))
                {
                    var rec = ReadOpeningRange(e as Opening, p0, d);
                    if (rec != null) { rec.FirstId = w.Id; rec.SecondId = e.Id; list.Add(rec); }
                }
                foreach (var fi in GetWallCutters(doc, w))
                {
                    // A cutter is recorded as a square box of side equal to its size, centred on
                    // the instance. Width holds the lower Z and Height the upper Z, the same
                    // convention CutPlacement uses.
                    var center = GetInstanceCenter(fi);
                    if (center == null) continue;
                    double size = GetCutterDiameter(fi);
                    // When the size cannot be read, a half size of 0.05 ft is used. Example: a
                    // cutter 1 ft across, centred at parameter 10 and Z 4, gives MinParam 9.5,
                    // MaxParam 10.5 and Z from 3.5 to 4.5.
                    double halfSize = size > 1e-9 ? size * 0.5 : 0.05;
                    var x = (center - p0).DotProduct(d);
                    list.Add(new CutRange
                    {
                        FirstId = w.Id, SecondId = fi.Id,
                        MinParam = x - halfSize, MaxParam = x + halfSize, Width = center.Z - halfSize, Height = center.Z + halfSize
                    });
                }
            }
            return list;
        }

        /// An Opening's extent along the wall run and its Z band.
        static CutRange ReadOpeningRange(Opening o, XYZ p0, XYZ d)
        {
            // Only the first two BoundaryRect corners are used, treated as opposite corners.
            // Example: parameters 4 and 2 give MinParam 2 and MaxParam 4, and the two corner Z
            // values give the band.
            if (o == null) return null;
            try
            {
                var corners = o.BoundaryRect;
                if (corners != null && corners.Count >= 2)
                {
                    var a = corners[0];
                    var b = corners[1];
                    double xA = (a - p0).DotProduct(d);
                    double xB = (b - p0).DotProduct(d);
                    return new CutRange { MinParam = Math.Min(xA, xB), MaxParam = Math.Max(xA, xB),
                        Width = Math.Min(a.Z, b.Z), Height = Math.Max(a.Z, b.Z) };
                }
            }
            catch { }
            return null;
        }

        /// Delete the openings and cutting family instances along the selected walls,
        /// then regenerate. Returns how many were deleted.
        static int DeleteExistingOpenings(Document doc, List<Wall> walls, Outcome r)
        {
            // All ids are gathered before the transaction opens, so the lookups run against the
            // model as it was before any deletion.
            var ids = new List<ElementId>();
            foreach (var w in walls)
            {
                foreach (var e in GetWallOpenings(doc, w)) ids.Add(e.Id);
                foreach (var f in GetWallCutters(doc, w)) ids.Add(f.Id);
            }
            if (ids.Count == 0) return 0;
            var dropped = 0;
            try
            {
                // Every deletion shares one transaction. An element that cannot be deleted is
                // skipped and the rest are still removed.
                using (var tx = new Transaction(doc, Resources.Strings.CeE()))
                {
                    tx.Start();
                    var options = tx.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new FailureSuppressor());
                    options.SetClearAfterRollback(true);
                    tx.SetFailureHandlingOptions(options);
                    foreach (var eid in ids)
                    {
                        try
                        {
                            // Deleting one element can remove others with it, and a cutter shared
                            // by two walls appears twice in ids. For an id whose element is
                            // already gone, GetElement returns null, so it is skipped without
                            // being counted.
                            if (doc.GetElement(eid) == null) continue;
                            doc.Delete(eid);
                            dropped++;
                        }
                        catch { /* locked / not deletable - leave it */ }
                    }
                    // Regenerating before commit lets the later geometry reads in Run and
                    // RunFamily see the walls without the deleted openings.
                    doc.Regenerate();
                    TxCheck.CommitOrThrow(tx);
                }
            }
            catch (Exception ex) { Increment(r.Skips, Lang.T(Resources.Strings.Cee(), Resources.Strings.CeF()) + ex.Message); }
            // dropped counts Delete calls that returned; it is returned even when the commit threw
            // and the error went to Skips.
            return dropped;
        }

        /// Drop each placement whose centre lies, within 1 mm, inside an existing opening
        /// on the same wall (X = along the wall, Z = world Z). Drops are counted and logged.
        static List<CutPlacement> FilterCutsByExisting(List<CutPlacement> placements, List<CutRange> existing, Outcome r, ref int count)
        {
            // Null or empty input comes back unchanged. When there is nothing to compare against,
            // the same list instance is returned.
            if (placements == null || placements.Count == 0) return placements;
            if (existing == null || existing.Count == 0) return placements;
            // 1/304.8, i.e. 1 mm expressed in feet.
            const double tol = 0.0032808398950131233;   // 1 mm in feet
            var kept = new List<CutPlacement>();
            foreach (var o in placements)
            {
                // Only the centre of the placement is tested, not its full extent. Example: a
                // placement from 3 to 5 along the wall and Z 1 to 2 has centre (4, 1.5). An
                // opening on the same wall spanning 3.9 to 6 and Z 1.4 to 3 contains that centre,
                // so the placement is dropped.
                double cx = (o.MinParam + o.MaxParam) * 0.5;
                double cz = (o.Width + o.Height) * 0.5;
                bool dup = false;
                foreach (var e in existing)
                {
                    if (e.FirstId != o.HostWall.Id) continue;                      // a different wall
                    if (cx < e.MinParam - tol || cx > e.MaxParam + tol) continue;   // beyond this opening's extent along the wall
                    if (cz < e.Width - tol || cz > e.Height + tol) continue;        // beyond this opening's Z band
                    dup = true; break;
                }
                // count is passed by reference and only ever added to, so when called more than
                // once it holds the running total, and that total is what AddCount receives.
                if (dup) { count++; continue; }
                kept.Add(o);
            }
            if (count > 0) AddCount(r.Skips, Lang.T(Resources.Strings.Cef(), Resources.Strings.CeG()), count);
            return kept;
        }

        // ---------------- helpers ----------------

        /// Opening size of a placed cutting instance; 0 if it cannot be read.
        static double GetCutterDiameter(FamilyInstance fi)
        {
            // Any exception from the size lookup becomes 0, which callers treat as an unknown
            // size.
            try { return GetOpeningSize(fi); }
            catch { return 0; }
        }

        /// Diameter of the solid's largest cylindrical face; 0 if it has none.
        static double GetCylinderDiameter(Solid s)
        {
            // Keeps the cylindrical face with the largest area; ties keep the first face found.
            // Example: faces of area 2 with radius 0.25 and area 5 with radius 0.5 give a diameter
            // of 1.0. A solid with no cylindrical face gives 0.
            double best = 0, bestArea = 0;
            try
            {
                if (s == null) return 0;
                foreach (Face f in s.Faces)
                {
                    var cylinder = f as CylindricalFace; if (cylinder == null) continue;
                    double a; try { a = f.Area; } catch { continue; }
                    if (a <= bestArea) continue;
                    // The radius is read as the length of the face's radius vector at index 0.
                    // Radii of 1e-9 or less are ignored.
                    try { var r = cylinder.get_Radius(0).GetLength(); if (r > 1e-9) { best = r * 2; bestArea = a; } }
                    catch { }
                }
            }
            catch { return 0; }
            return best;
        }

        // ---------------- placements => openings ----------------

        static List<CutPlacement> FindBeamCuts(List<Wall> walls, List<Solid> solids, Outcome r, bool warnEmptyWalls)
        {
            // Each placement is one wall/beam pair, so a beam crossing three walls yields three
            // placements.
            var result = new List<CutPlacement>();
            if (solids == null || solids.Count == 0) return result;
            foreach (var w in walls)
            {
                var wallLine = (w.Location as LocationCurve)?.Curve as Line;
                if (wallLine == null) { Increment(r.Skips, Lang.T(Resources.Strings.Ceg(), Resources.Strings.CeH())); continue; }

                // the wall's own solids, tested against each beam
                var wallSolids = EnumerateElementSolids(w, null).ToList();
                if (wallSolids.Count == 0) { Increment(r.Skips, Lang.T(Resources.Strings.bZx(), Resources.Strings.bZY())); continue; }
                // A cheap test of bounding boxes for overlap rejects most beams before the
                // costlier solid Boolean is run.
                var wallBox = GetCombinedBoundingBox(wallSolids);

                // StartPoint gets the wall start and EndPoint gets the unit direction d, not an
                // end point. CreateOpenings and RunFamily compute positions as StartPoint +
                // EndPoint * parameter.
                var p0 = wallLine.GetEndPoint(0);
                var d = (wallLine.GetEndPoint(1) - wallLine.GetEndPoint(0)).Normalize();
                int hits = 0;
                foreach (var beamSolid in solids)
                {
                    if (!BoxesIntersect(wallBox, GetCombinedBoundingBox(new[] { beamSolid }))) continue;
                    // Only the result is used: its extent along the wall and in Z, measured from
                    // p0 along d, becomes the placement box.
                    var overlap = BooleanSubtractSolids(wallSolids, beamSolid);
                    double x0, x1, z0, z1;
                    if (overlap.Count == 0 || !GetExtents(overlap, p0, d, out x0, out x1, out z0, out z1)) continue;
                    // Results thinner than 3e-3 ft, just under 1 mm, in either direction are
                    // discarded as contact rather than a real passage.
                    if (x1 - x0 < 3e-3 || z1 - z0 < 3e-3) continue;
                    // Depth holds the beam's cylinder diameter, which is 0 for a beam without a
                    // cylindrical face. RunFamily uses it to size the family.
                    result.Add(new CutPlacement
                    {
                        HostWall = w, StartPoint = p0, EndPoint = d, MinParam = x0, MaxParam = x1, Width = z0, Height = z1,
                        Depth = GetCylinderDiameter(beamSolid),
                    });
                    hits++;
                }
                // The warning fires only for walls that had solids but received no placement.
                if (hits == 0 && warnEmptyWalls) Increment(r.Skips, Lang.T(Resources.Strings.Ceh(), Resources.Strings.CeI()));
            }
            return result;
        }

        /// <summary>
        /// Returns the number of openings created. r.Openings and cutWallIds are updated as well,
        /// so callers can total across several calls.
        /// </summary>
        static int CreateOpenings(Document doc, List<CutPlacement> placements, double clearanceFt, Outcome r,
            HashSet<ElementId> cutWallIds)
        {
            int made = 0;
            if (placements == null || placements.Count == 0) return 0;   // nothing to cut: no transaction at all
            using (var tx = new Transaction(doc, Resources.Strings.Cei()))
            {
                tx.Start();
                var options = tx.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new FailureSuppressor());
                options.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(options);

                foreach (var o in placements)
                {
                    // Clearance widens the box on all four sides. Example: x 2 to 3 and z 8 to 9
                    // with 0.164 ft clearance become x 1.836 to 3.164 and z 7.836 to 9.164.
                    double x0 = o.MinParam - clearanceFt, x1 = o.MaxParam + clearanceFt;
                    double z0 = o.Width - clearanceFt, z1 = o.Height + clearanceFt;
                    // Plan positions come from the wall line; the Z values are then swapped in, so
                    // pa and pb are opposite corners in the wall's plane.
                    var a = o.StartPoint + o.EndPoint * x0;
                    var b = o.StartPoint + o.EndPoint * x1;
                    var pa = new XYZ(a.X, a.Y, z0);
                    var pb = new XYZ(b.X, b.Y, z1);
                    try
                    {
                        // A null result or an exception affects only this placement; the rest are
                        // still attempted in the same transaction.
                        var hole = doc.Create.NewOpening(o.HostWall, pa, pb);
                        if (hole != null) { r.Openings++; made++; cutWallIds.Add(o.HostWall.Id); }
                        else Increment(r.Skips, Lang.T(Resources.Strings.CeJ(), Resources.Strings.Cej()));
                    }
                    catch (Exception ex) { Increment(r.Skips, Lang.T(Resources.Strings.CeK(), Resources.Strings.Cek()) + ex.Message); }
                }
                // Commit happens once, after every placement, so all successful openings in this
                // call are committed together.
                TxCheck.CommitOrThrow(tx);
            }
            return made;
        }

        // ---------------- family opening: place the circular family at each run ---------

        /// Same as Run(), except the opening is the circular opening family placed at
        /// each beam's run. In circle mode, beams that cannot take the family get a
        /// rectangular wall opening instead.
        public static Outcome RunFamily(Document doc, List<Wall> walls, OpeningOptions opt)
        {
            // Same input checks and messages as Run. When the family path is not found, familyPath
            // is null and the outcome depends on FindOrLoadFamilySymbol.
            var r = new Outcome();
            if (walls == null || walls.Count == 0) { r.Error = Lang.T(Resources.Strings.bZg(), Resources.Strings.bZH()); return r; }

            string familyPath = FindFamilyFile(Resources.Strings.CeL(), doc);

            var ids = new HashSet<ElementId>(walls.Select(w => w.Id));
            // Each beam record carries its solid, its id and an IsValid flag, which is set below.
            var beams = CollectCutterSolids(doc, opt, ids);
            r.BeamSolids = beams.Count;
            if (beams.Count == 0) { r.Error = Lang.T(Resources.Strings.Ceb(), Resources.Strings.CeC()); return r; }

            double clearanceFt = (opt != null ? opt.ClearanceMm : 0) / 304.8;
            bool isCircle = opt != null && opt.Shape == OpeningShape.Circle;

            // Only circle mode checks whether a solid can take the family; in any other shape
            // every beam is treated as placeable.
            foreach (var beam in beams)
                beam.IsValid = isCircle ? IsCuttableSolid(beam.BodySolid, beam.BodyId) : true;

            var placeSolids = beams.Where(b => b.IsValid).Select(b => b.BodySolid).ToList();
            var rectSolids = beams.Where(b => !b.IsValid).Select(b => b.BodySolid).ToList();

            int placed = 0, rectCount = 0;
            var cutWallIds = new HashSet<ElementId>();
            bool replaceExisting = opt != null && opt.Existing == ExistingMode.Overwrite;

            // 'Replace existing openings' - delete the openings along the selected walls
            // first, then cut anew below. Otherwise remember what is already there.
            if (replaceExisting) r.Deleted = DeleteExistingOpenings(doc, walls, r);
            var existing = replaceExisting ? null : CollectOpeningRanges(doc, walls);

            // Rectangles are only computed in circle mode. There they do not warn about empty
            // walls, because a wall may still get a family placement from the other list.
            var rectList = isCircle ? FindBeamCuts(walls, rectSolids, r, false) : new List<CutPlacement>();
            var placeList = FindBeamCuts(walls, placeSolids, r, !isCircle);

            // Both lists are checked against the same snapshot, so rectangles made below do not
            // block family placements at the same spot.
            if (!replaceExisting)
            {
                rectList = FilterCutsByExisting(rectList, existing, r, ref r.SkippedExisting);
                placeList = FilterCutsByExisting(placeList, existing, r, ref r.SkippedExisting);
            }

            if (rectList.Count > 0)
            {
                // Rectangles get their own committed transaction before the family work begins. A
                // failure here is logged as a skip and family placement still goes ahead.
                try { rectCount = CreateOpenings(doc, rectList, clearanceFt, r, cutWallIds); }
                catch (Exception ex) { Increment(r.Skips, Lang.T(Resources.Strings.Cel(), Resources.Strings.CeM()) + ex.Message); }
            }

            // nothing left for the family: report the rectangular openings only
            if (placeList.Count == 0)
            {
                // Error is set only when neither a rectangle nor anything earlier produced an
                // opening.
                r.CutWalls = cutWallIds.Count;
                if (isCircle)
                {
                    r.Info = Lang.T(Resources.Strings.Cem() + rectCount + Resources.Strings.Tb(),
                                Resources.Strings.CeN() + rectCount + Resources.Strings.Cen());
                }
                if (r.Openings == 0) r.Error = Lang.T(Resources.Strings.CeO(), Resources.Strings.Ceo());
                return r;
            }

            // placement: the family's size follows the beam diameter (or the run's extent)
            // plus the clearance on both sides; sized symbols are cached per size.
            var symCache = new Dictionary<long, FamilySymbol>();
            // Decided on the first placed instance and reused for the rest. The cache keeps
            // symbols made per size, so instances that need the same size share one symbol.
            int sizingMode = 0;   // 0 unknown, 1 instance parameter, 2 sized symbols, 3 not sizable
            try
            {
                // All family placements share one transaction; any uncaught exception abandons it
                // and reports only an error.
                using (var tx = new Transaction(doc, Resources.Strings.CeP()))
                {
                    tx.Start();

                    var options = tx.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new FailureSuppressor());
                    options.SetClearAfterRollback(true);
                    tx.SetFailureHandlingOptions(options);

                    string why;
                    var baseSym = FindOrLoadFamilySymbol(doc, familyPath, out why);
                    // The open transaction is rolled back before returning the reason the symbol
                    // could not be obtained.
                    if (baseSym == null) { TxCheck.RollBackIfOpen(tx); r.Error = why; return r; }
                    // A family symbol has to be active before instances of it can be placed.
                    if (!baseSym.IsActive) { baseSym.Activate(); doc.Regenerate(); }

                    // wall -> level cache for level-based hosting
                    var levelOf = new Dictionary<ElementId, Level>();

                    foreach (var o in placeList)
                    {
                        var w = o.HostWall;
                        Level level;
                        // Each wall's level is looked up only once, however many placements the
                        // wall hosts.
                        if (!levelOf.TryGetValue(w.Id, out level)) { level = GetWallLevel(doc, w); levelOf[w.Id] = level; }

                        // The larger span of the run decides the extent. Example: 1.2 ft along the
                        // wall and 0.9 ft in Z give an extent of 1.2.
                        double extent = Math.Max(o.MaxParam - o.MinParam, o.Height - o.Width);
                        // The beam diameter is used only when it is positive and smaller than the
                        // extent. A diameter of 1.0 gives size 1.0 and, with 0.164 ft clearance,
                        // 1.328; with no diameter the size is 1.2 + 0.328 = 1.528.
                        double size = o.Depth > 1e-9 && o.Depth < extent ? o.Depth : extent;
                        size += clearanceFt * 2;

                        // The family is centred at the middle of the run along the wall and the
                        // middle of its Z band.
                        var mid = o.StartPoint + o.EndPoint * ((o.MinParam + o.MaxParam) * 0.5);
                        var loc = new XYZ(mid.X, mid.Y, (o.Width + o.Height) * 0.5);
                        var sym = baseSym;
                        // Once symbol sizing is known, later instances are placed directly with
                        // the symbol for their size.
                        if (sizingMode == 2) sym = GetOrCreateSymbolForSize(doc, baseSym, size, symCache);

                        // A null result skips this placement; it is not counted as an opening.
                        var fiNew = PlaceOpeningInstance(doc, w, sym, loc, o.EndPoint, level);
                        if (fiNew == null) { Increment(r.Skips, Lang.T(Resources.Strings.Cep(), Resources.Strings.CeQ())); continue; }

                        // on the first instance find out how the family is sized: by an
                        // instance parameter, or by a symbol per size.
                        if (sizingMode != 3)
                        {
                            if (sizingMode is 0 or 1)
                            {
                                // If the size parameter can be set on the instance, every later
                                // instance takes the same route. A later failure in this mode is
                                // not retried another way.
                                if (SetSizeParameter(fiNew, size)) sizingMode = 1;
                                else if (sizingMode == 0)
                                {
                                    // With no instance parameter, the symbol is checked for a size
                                    // parameter: if it has one, symbols per size are used; if not,
                                    // sizing is turned off and the instance's parameter names are
                                    // logged.
                                    sizingMode = FindSizeParameter(fiNew.Symbol) != null ? 2 : 3;
                                    if (sizingMode == 2)
                                    {
                                        var sizedSymbol = GetOrCreateSymbolForSize(doc, baseSym, size, symCache);
                                        if (sizedSymbol != null) try { fiNew.Symbol = sizedSymbol; } catch { /* keep the placed symbol */ }
                                    }
                                    else Increment(r.Skips, Lang.T(Resources.Strings.Ceq(), Resources.Strings.CeR()) + CollectParameterNames(fiNew));
                                }
                            }
                        }

                        // A failed move is logged, but the instance stays and still counts as an
                        // opening.
                        if (!MoveInstanceToPosition(doc, fiNew, loc, o.EndPoint, size))
                            Increment(r.Skips, Lang.T(Resources.Strings.Cer(), Resources.Strings.CeS()));

                        TryCutWallWithVoid(doc, w, fiNew);
                        r.Openings++; placed++;
                        cutWallIds.Add(w.Id);
                    }

                    // Regenerates once, after every instance has been placed, moved and cut,
                    // before the single commit.
                    doc.Regenerate();
                    TxCheck.CommitOrThrow(tx);
                }
            }
            catch (Exception ex)
            {
                // Rectangles committed earlier stay in the model and in r.Openings even when this
                // step fails.
                r.Error = Lang.T(Resources.Strings.bZT(), Resources.Strings.bZt()) + ex.Message;
                return r;
            }

            r.CutWalls = cutWallIds.Count;
            if (isCircle)
            {
                r.Info = Lang.T(Resources.Strings.Ces() + placed + Resources.Strings.CeT() + rectCount + Resources.Strings.Tb(),
                            Resources.Strings.Cet() + placed + Resources.Strings.CeU() + rectCount + Resources.Strings.Cen());
            }
            // Reached without an error, zero openings means every placement was filtered out or
            // failed.
            if (r.Openings == 0 && string.IsNullOrEmpty(r.Error))
                r.Error = Lang.T(Resources.Strings.CeO(), Resources.Strings.Ceo());
            return r;
        }

        /// A family file by name: in folders beside the add-in and in the parent folders
        /// above it, each first in a subfolder named for the Revit version, then directly.
        static string FindFamilyFile(string name, Document doc)
        {
            // Any I/O or reflection failure ends the search and returns null, the same as when no
            // file is found.
            try
            {
                string version = null;
                // Without a version only the direct locations are tried.
                try { version = doc?.Application?.VersionNumber; } catch { }

                string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                // Three named subfolders of the add-in folder come first, then the add-in folder
                // itself.
                var roots = new List<string>
                {
                    Path.Combine(baseDir, Resources.Strings.Ceu()),
                    Path.Combine(baseDir, Resources.Strings.aZT()),
                    Path.Combine(baseDir, Resources.Strings.NS()),
                    baseDir,
                };
                var dir = new DirectoryInfo(baseDir);
                // Covers the add-in folder and up to five of its ancestors, six folders in all.
                // The first one repeats the add-in folder subfolder already in the list.
                for (int i = 0; i < 6 && dir != null; i++, dir = dir.Parent)
                    roots.Add(Path.Combine(dir.FullName, Resources.Strings.NS()));

                var tried = new List<string>();
                foreach (var root in roots)
                {
                    if (string.IsNullOrEmpty(root)) continue;
                    // Within each root the version subfolder is tried before the root itself.
                    if (!string.IsNullOrEmpty(version)) tried.Add(Path.Combine(root, version, name));
                    tried.Add(Path.Combine(root, name));
                }
                // The first existing path in list order wins.
                foreach (var p in tried)
                    if (File.Exists(p)) return p;
            }
            catch { }
            return null;
        }
    }
}

/*
 * Turns the openings in straight walls into cuts in each wall's profile sketch. It handles both
 * Opening elements and the family instances that cut the wall. For each wall it finds or creates
 * the profile sketch and measures every opening in a 2D frame: t is the distance along the wall
 * axis, z is elevation. ComputeCut then sorts each opening into an inside cut, a cut at the wall's
 * edge, or a failure. Inside cuts are grouped, merged where possible, and drawn as model curves
 * inside a SketchEditScope; edge cuts go to ApplyCutsToSketches. If requested, the original
 * openings are deleted before any sketch edit, and one failure handler is shared by all these
 * commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using QUANOVIO.IssueRecord.Utils;

namespace QUANOVIO.AutoOpening
{
public static partial class OpeningCutService
{
    /// <summary>
    /// Handles each wall on its own and adds exactly one row per wall to result.Rows. A wall is
    /// counted in SkippedWalls or ConvertedWalls, never both.
    /// </summary>
    public static ProfileConvertBatch ConvertOpeningsToProfile(
        Document doc, List<Wall> walls, bool deleteOriginal)
    {
        var result = new ProfileConvertBatch();
        // A null or empty list returns at once with Error set and no rows.
        if (walls == null || walls.Count == 0)
        {
            result.Error = QUANOVIO.Shared.Lang.T("Выберите стены с проёмами.", "Select walls with openings.");
            return result;
        }

        // This one preprocessor instance is reused by every cut transaction and every sketch-edit
        // commit, for all walls.
        var hook = new ErrorAwareFailureHandler();

        foreach (var wall in walls)
        {
            ProfileConvertResult row = new ProfileConvertResult
            {
                WallId = ElementIdHelper.GetValue(wall.Id),
                WallTypeName = wall.WallType?.Name ?? wall.Name
            };

            // Only a Line location passes, because the straight axis defines the t coordinate; arc
            // walls and walls without a location curve give null and are skipped.
            Line axis = (wall.Location as LocationCurve)?.Curve as Line;
            if (axis == null)
            { row.Status = QUANOVIO.Shared.Lang.T("Пропуск: криволинейная стена.", "Skipped: curved wall."); result.Rows.Add(row); result.SkippedWalls++; continue; }

            var hosted = GetHostedOpenings(doc, wall);   // стандартные проёмы
            var familyCuts = GetFamilyInstanceCuts(doc, wall); // семейства-проёмы
            row.OpeningCount = hosted.Count + familyCuts.Count;
            if (row.OpeningCount == 0)
            { row.Status = QUANOVIO.Shared.Lang.T("Без проёмов (пропуск).", "No openings (skipped)."); result.Rows.Add(row); result.SkippedWalls++; continue; }

            // Профильный скетч стены (создаём при необходимости)
            Sketch sketch = null;
            // An existing profile sketch is reused; otherwise one is created in its own committed
            // transaction, because the later SketchEditScope can only start on a sketch that
            // already exists in the document.
            var sketchId = wall.SketchId;
            if (sketchId != null && sketchId != ElementId.InvalidElementId)
                sketch = doc.GetElement(sketchId) as Sketch;
            if (sketch == null)
            {
                if (!wall.CanHaveProfileSketch())
                { row.Status = QUANOVIO.Shared.Lang.T("Пропуск: нельзя проверить/profile не поддерживается.", "Skipped: can't support/profile not supported."); result.Rows.Add(row); result.SkippedWalls++; continue; }
                try
                {
                    using (Transaction tx = new Transaction(doc, "Создание профиля стены"))
                    {
                        tx.Start();
                        sketch = wall.CreateProfileSketch();
                        doc.Regenerate();
                        TxCheck.CommitOrThrow(tx);
                    }
                    // Fetched again by id after the commit so that later steps work with the
                    // element as it is stored in the document.
                    sketch = doc.GetElement(sketch.Id) as Sketch;
                }
                catch (Exception ex)
                { row.Status = QUANOVIO.Shared.Lang.T("Не удалось создать профиль: ", "Failed to create profile: ") + ex.Message; result.Rows.Add(row); result.SkippedWalls++; continue; }
            }
            if (sketch == null)
            { row.Status = QUANOVIO.Shared.Lang.T("Нет профиля стены.", "No wall profile."); result.Rows.Add(row); result.SkippedWalls++; continue; }

            // Геометрия стены в системе оси: t (вдоль оси), z
            Plane wallPlane = sketch.SketchPlane.GetPlane();
            XYZ p0 = axis.GetEndPoint(0);
            // dir is the unit vector from the axis start to its end, so t = (p - p0)·dir is the
            // signed distance along the axis: a point 3 ft past the start gives t = 3, and a point
            // behind the start gives a negative t.
            XYZ dir = (axis.GetEndPoint(1) - axis.GetEndPoint(0)).Normalize();

            // The t/z bounds of the wall's solids are gathered only to build the fallback
            // rectangle used when the profile yields no polygon.
            List<Solid> solids = EnumerateElementSolids(wall, null).ToList();
            double tMin = double.MaxValue, tMax = double.MinValue, zMin = double.MaxValue, zMax = double.MinValue;
            foreach (var s in solids)
            {
                BoundingBoxXYZ bb = s.GetBoundingBox();
                if (bb == null) continue;
                foreach (XYZ c in EnumerateBoxCorners(bb))
                {
                    // Box corners are in the box's local frame, so they are moved into model
                    // coordinates before projecting.
                    XYZ p = bb.Transform.OfPoint(c);
                    double v = (p - p0).DotProduct(dir);
                    if (v < tMin) tMin = v;
                    if (v > tMax) tMax = v;
                    if (p.Z < zMin) zMin = p.Z;
                    if (p.Z > zMax) zMax = p.Z;
                }
            }

            var cuts = new List<List<Curve>>();
            var deleteIds = new List<ElementId>();
            int overlapCnt = 0;
            var diagnostics = new List<string>();
            var external = new List<CutOpening>();
            var insideCuts = new List<CutSegment>();

            // Внешний контур стены: наибольший контур профиля, иначе габарит стены.
            Outline2 wallOutline = GetLargestProfilePolygon(sketch, p0, dir) ?? CreateRectangleProfile(tMin, tMax, zMin, zMax);
            var innerOutlines = new List<List<double[]>>();

            // Внутренние контуры профиля (все, кроме наибольшего)
            var profileLoops = GetProfileLoops(sketch, p0, dir);
            // The loop with the largest area is taken as the outer boundary and every other loop
            // as an existing inner hole; on a tie the first loop wins. With no loops,
            // innerOutlines stays empty.
            int mainIdx = 0;
            double bestArea = -1;
            for (int i = 0; i < profileLoops.Count; i++)
            {
                double a = PolygonArea(profileLoops[i].Item1);
                if (a > bestArea) { bestArea = a; mainIdx = i; }
            }
            for (int i = 0; i < profileLoops.Count; i++)
                if (i != mainIdx) innerOutlines.Add(profileLoops[i].Item1);

            foreach (var op in hosted)
            {
                // The exact outline is kept for drawing an inside cut, but it is reduced to its
                // axis-aligned t/z bounding rectangle for the overlap and edge classification.
                List<XYZ> shape = GetOpeningOutlinePoints(op, wallPlane, p0, dir);
                if (shape.Count < 3) continue;
                double minU, maxU, minZ, maxZ;
                GetExtents(shape, p0, dir, out minU, out maxU, out minZ, out maxZ);
                List<double[]> rect = MakeRectangle(minU, maxU, minZ, maxZ);
                // An opening that touches an existing inner loop is already covered by a hole in
                // the profile. It is counted as an overlap and neither cut nor deleted.
                if (innerOutlines.Any(o => PolygonsOverlap(o, rect)))
                {
                    overlapCnt++;
                    AddUniqueMessage(diagnostics, "Проём пересекает внутренний контур профиля");
                    continue;
                }

                bool horizontal;
                double position, direction, cornerX, cornerY, directionX, directionY;
                string note;
                // Every outcome other than Inside and Failed is an edge cut. Double returns the
                // corner point and direction (cornerX/Y, directionX/Y); the other kinds return the
                // side data (horizontal, position, direction).
                CutResult pick = ComputeCut(wallOutline, rect, out horizontal, out position, out direction,
                    out cornerX, out cornerY, out directionX, out directionY, out note);
                if (pick == CutResult.Inside)
                {
                    List<Curve> loopCurves = PolygonToCurves(shape);
                    // Fewer than three curves cannot close a loop, so the opening is dropped
                    // without counting it as an overlap.
                    if (loopCurves.Count < 3) continue;
                    insideCuts.Add(new CutSegment
                    {
                        OpeningId = op.Id,
                        IsCircular = false,
                        Outline = rect,
                        OutlineCurves = loopCurves
                    });
                }
                else if (pick == CutResult.Failed)
                {
                    overlapCnt++;
                    AddUniqueMessage(diagnostics, note);
                }
                else
                {
                    // The false flag marks a rectangular shape, and its centre and radius are
                    // passed as zero.
                    CutOpening spec = pick == CutResult.Double
                        ? CreateCornerCutSpec(false, minU, maxU, minZ, maxZ, 0d, 0d, 0d, cornerX, cornerY, directionX, directionY)
                        : CreateSideCutSpec(false, minU, maxU, minZ, maxZ, 0d, 0d, 0d, horizontal, position, direction);
                    if (spec == null)
                    {
                        overlapCnt++;
                        AddUniqueMessage(diagnostics, "Не удалось построить вырез по краю стены");
                    }
                    else
                    {
                        spec.HostId = op.Id;
                        external.Add(spec);
                        // deleteIds collects the openings that are deleted when deleteOriginal is
                        // set.
                        deleteIds.Add(op.Id);
                    }
                }
            }

            foreach (var fi in familyCuts)
            {
                // Radius holds half the opening size (see GetFamilyInstanceCuts); a near-zero
                // radius would give a degenerate circle.
                if (fi.Radius < 1e-06) continue;
                // Only the centre is projected onto the axis; z is taken straight from the
                // location's Z.
                double tC = (fi.Location - p0).DotProduct(dir);
                double zC = fi.Location.Z;
                // A polygon version of the circle is used only for the overlap and classification
                // tests; the real cut uses arc curves.
                List<double[]> circle = MakeCircle(tC, zC, fi.Radius);
                if (innerOutlines.Any(o => PolygonsOverlap(o, circle)))
                {
                    overlapCnt++;
                    AddUniqueMessage(diagnostics, "Проём пересекает внутренний контур профиля");
                    continue;
                }

                bool horizontal;
                double position, direction, cornerX, cornerY, directionX, directionY;
                string note;
                CutResult pick = ComputeCut(wallOutline, circle, out horizontal, out position, out direction,
                    out cornerX, out cornerY, out directionX, out directionY, out note);
                if (pick == CutResult.Inside)
                {
                    // The actual circle is built in the wall plane, and a result with fewer than
                    // two curves cannot close a loop.
                    List<Curve> circleCurves = CreateCircleCurves(wallPlane, fi.Location, fi.Radius);
                    if (circleCurves.Count < 2) continue;
                    insideCuts.Add(new CutSegment
                    {
                        OpeningId = fi.OpeningId,
                        IsCircular = true,
                        CenterX = tC,
                        CenterY = zC,
                        Radius = fi.Radius,
                        Outline = circle,
                        OutlineCurves = circleCurves
                    });
                }
                else if (pick == CutResult.Failed)
                {
                    overlapCnt++;
                    AddUniqueMessage(diagnostics, note);
                }
                else
                {
                    // The circle's bounding square is passed: for tC = 5, zC = 3 and r = 0.5, t
                    // runs from 4.5 to 5.5 and z from 2.5 to 3.5.
                    double r = fi.Radius;
                    CutOpening spec = pick == CutResult.Double
                        ? CreateCornerCutSpec(true, tC - r, tC + r, zC - r, zC + r, tC, zC, r, cornerX, cornerY, directionX, directionY)
                        : CreateSideCutSpec(true, tC - r, tC + r, zC - r, zC + r, tC, zC, r, horizontal, position, direction);
                    if (spec == null)
                    {
                        overlapCnt++;
                        AddUniqueMessage(diagnostics, "Не удалось построить вырез семейства по краю стены");
                    }
                    else
                    {
                        spec.HostId = fi.OpeningId;
                        external.Add(spec);
                        deleteIds.Add(fi.OpeningId);
                    }
                }
            }

            // A single-member group is cut with its own curves. A larger group is merged into one
            // loop by the builder that fits its shape mix.
            foreach (List<CutSegment> group in ChainCurvesToPoints(insideCuts))
            {
                if (group.Count == 1)
                {
                    cuts.Add(group[0].OutlineCurves);
                    deleteIds.Add(group[0].OpeningId);
                    continue;
                }
                List<Curve> poly = null;
                if (group.All(g => g.IsCircular)) poly = BuildCircleCutCurves(group, wallPlane, p0, dir);
                else if (group.All(g => !g.IsCircular)) poly = BuildGridOutlineCurves(group, wallPlane, p0, dir);
                else poly = BuildMixedCutCurves(group, wallPlane, p0, dir);
                if (poly != null)
                {
                    cuts.Add(poly);
                    foreach (CutSegment g in group) deleteIds.Add(g.OpeningId);
                    AddUniqueMessage(diagnostics, string.Format("Проёмы объединены в единый прямоугольник ({0})", group.Count));
                    continue;
                }
                // If no merged loop could be built, only the outline with the largest area is cut
                // and deleted. The rest stay in the model and count as overlaps, so a group of 3
                // adds 2 to overlapCnt.
                CutSegment best = group.OrderByDescending(x => PolygonArea(x.Outline)).First();
                cuts.Add(best.OutlineCurves);
                deleteIds.Add(best.OpeningId);
                overlapCnt += group.Count - 1;
                AddUniqueMessage(diagnostics, "Проёмы объединить нельзя — оставлен самый большой");
            }

            // With nothing to apply, the status tells apart openings skipped for overlaps from
            // openings that produced nothing.
            if (cuts.Count == 0 && external.Count == 0)
            {
                row.Status = overlapCnt > 0
                    ? QUANOVIO.Shared.Lang.T("Пропуск: вырезы уже включены в профиль (Overlap).", "Skipped: openings already included in profile (Overlap).")
                    : QUANOVIO.Shared.Lang.T("Пропуск: вырезов не получилось ни в один профиль.", "Skipped: no cuts could be resolved.");
                result.Rows.Add(row);
                result.SkippedWalls++;
                continue;
            }

            // Deletion runs before any sketch edit and covers the hosts of every inside cut and
            // every edge spec collected above.
            if (deleteOriginal)
            {
                using (Transaction tx = new Transaction(doc, "Удаление исходных проёмов"))
                {
                    tx.Start();
                    foreach (ElementId id in deleteIds)
                    {
                        // A failure for one id is ignored, so the remaining ids are still deleted.
                        try { doc.Delete(id); } catch { }
                    }
                    TxCheck.CommitOrThrow(tx);
                }
                // The sketch is looked up again after deletion; if it no longer resolves, the wall
                // is skipped.
                sketch = doc.GetElement(sketch.Id) as Sketch;
                if (sketch == null)
                { row.Status = QUANOVIO.Shared.Lang.T("Проёмов для вырезов нет.", "No openings for cuts."); result.Rows.Add(row); result.SkippedWalls++; continue; }
            }

            int converted = 0;
            foreach (var poly in cuts)
            {
                // The sketch is looked up again before each loop; once it no longer resolves, all
                // remaining loops for this wall are abandoned.
                Sketch live = doc.GetElement(sketch.Id) as Sketch;
                if (live == null) break;
                SketchPlane sketchPlane = live.SketchPlane;
                SketchEditScope scope = null;
                try
                {
                    // Each loop gets its own edit scope holding an inner transaction. Model curves
                    // drawn on the sketch plane become profile curves when the scope commits.
                    scope = new SketchEditScope(doc, "Профильный вырез проёма");
                    scope.Start(live.Id);
                    using (Transaction txc = new Transaction(doc, "Профильный вырез проёма"))
                    {
                        txc.Start();
                        foreach (Curve c in poly) doc.Create.NewModelCurve(c, sketchPlane);
                        var failureOptions = txc.GetFailureHandlingOptions();
                        failureOptions.SetFailuresPreprocessor(hook);
                        // Failure messages are cleared if the transaction rolls back, so they do
                        // not carry over into the next loop's edit.
                        failureOptions.SetClearAfterRollback(true);
                        txc.Commit(failureOptions);
                    }
                    scope.Commit(hook);
                    converted++;
                }
                catch
                {
                    // On any failure the scope is cancelled and this loop is not counted; the next
                    // loop is still tried.
                    try { if (scope != null && scope.IsActive) scope.Cancel(); } catch { }
                }
                finally { try { scope?.Dispose(); } catch { } }
            }

            // Вырезы по краю стены применяются к профилю отдельно
            if (external.Count > 0)
            {
                int extUnified = 0;
                // The return value is added to converted, and the count reported through
                // extUnified is added to overlapCnt.
                converted += ApplyCutsToSketches(doc, sketch, wallPlane, p0, dir, external, hook, ref extUnified, diagnostics);
                overlapCnt += extUnified;
            }

            row.Converted = converted;
            row.Ok = converted > 0;
            // At most the first three distinct diagnostics go into the status text.
            string note2 = diagnostics.Count > 0
                ? " " + string.Join("; ", diagnostics.Take(3))
                : string.Empty;
            // A wall where no cut succeeded counts as skipped. Any deletions already committed
            // under deleteOriginal stay in place.
            if (converted == 0)
            {
                row.Status = QUANOVIO.Shared.Lang.T("Вырезы не применены:", "Cuts not applied:") + note2;
                result.SkippedWalls++;
            }
            else
            {
                row.Status = string.Format(QUANOVIO.Shared.Lang.T("OK: {0} конт.", "OK: {0} profiles"), converted);
                // The overlap count and diagnostics are added to a success status only when
                // overlaps occurred.
                if (overlapCnt > 0) row.Status += string.Format(QUANOVIO.Shared.Lang.T(", {0} в профиле", ", {0} in profile"), overlapCnt) + note2 + ".";
                result.ConvertedWalls++;
                // converted counts applied cut loops plus the value returned by
                // ApplyCutsToSketches. A merged group therefore adds 1, not its member count.
                result.ConvertedOpenings += converted;
            }
            result.Rows.Add(row);
        }

        return result;
    }

    private static List<Tuple<List<double[]>, List<Curve>>> GetProfileLoops(Sketch sk, XYZ p0, XYZ dir)
    {
        // Каждый замкнутый контур профиля - отдельная пара (контур в координатах t/z, кривые).
        var outlines = new List<Tuple<List<double[]>, List<Curve>>>();
        // Each profile loop is chained into ordered points and projected into t/z. Loops with
        // fewer than three points are dropped, and an exception returns the loops collected so
        // far.
        try
        {
            foreach (CurveArray ca in sk.Profile)
            {
                var curves = new List<Curve>();
                foreach (Curve c in ca) curves.Add(c);
                var pts = ChainCurvesToPoints(curves);
                if (pts.Count < 3) continue;
                var poly = new List<double[]>();
                foreach (XYZ p in pts) poly.Add(new[] { (p - p0).DotProduct(dir), p.Z });
                outlines.Add(Tuple.Create(poly, curves));
            }
        }
        catch { }
        return outlines;
    }

    private static List<Opening> GetHostedOpenings(Document doc, Wall wall)
    {
        var res = new List<Opening>();
        try
        {
            // Only Opening elements that depend on the wall are collected; an exception returns
            // what was gathered up to that point.
            foreach (ElementId d in wall.GetDependentElements(new ElementClassFilter(typeof(Opening))))
            {
                Opening o = doc.GetElement(d) as Opening;
                if (o != null) res.Add(o);
            }
        }
        catch { }
        return res;
    }

    // Семейства-проёмы в стене: центр и половина размера.
    private static List<FamilyCut> GetFamilyInstanceCuts(Document doc, Wall wall)
    {
        var res = new List<FamilyCut>();
        foreach (FamilyInstance fi in GetWallCutters(doc, wall))
        {
            // Instances whose size is below 1e-6 ft, or that have no centre, are left out.
            double size = GetOpeningSize(fi);
            if (size < 1e-06) continue;
            XYZ center = GetInstanceCenter(fi);
            if (center == null) continue;
            res.Add(new FamilyCut
            {
                OpeningId = fi.Id,
                Location = center,
                Radius = size * 0.5
            });
        }
        return res;
    }

    private static bool IsPointInPolygon(List<double[]> poly, double x, double y)
    {
        // Even-odd ray casting: the result flips for each edge crossed by a ray from (x, y)
        // towards +x. In the square (0,0)-(2,2), the point (1,1) crosses only the right edge at x
        // = 2, so it is inside.
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            double xi = poly[i][0], yi = poly[i][1];
            double xj = poly[j][0], yj = poly[j][1];
            if (yi > y != yj > y)
            {
                double dy = yj - yi == 0d ? 1e-12 : yj - yi;
                if (x < (xj - xi) * (y - yi) / dy + xi) inside = !inside;
            }
        }
        return inside;
    }

    private static bool PolygonsOverlap(List<double[]> a, List<double[]> b)
    {
        // Null input, or a list with fewer than three points, counts as no overlap.
        if (a == null || b == null || a.Count < 3 || b.Count < 3) return false;

        double aMinX = double.MaxValue, aMaxX = double.MinValue, aMinY = double.MaxValue, aMaxY = double.MinValue;
        double bMinX = double.MaxValue, bMaxX = double.MinValue, bMinY = double.MaxValue, bMaxY = double.MinValue;
        foreach (double[] p in a)
        {
            if (p[0] < aMinX) aMinX = p[0];
            if (p[0] > aMaxX) aMaxX = p[0];
            if (p[1] < aMinY) aMinY = p[1];
            if (p[1] > aMaxY) aMaxY = p[1];
        }
        foreach (double[] p in b)
        {
            if (p[0] < bMinX) bMinX = p[0];
            if (p[0] > bMaxX) bMaxX = p[0];
            if (p[1] < bMinY) bMinY = p[1];
            if (p[1] > bMaxY) bMaxY = p[1];
        }
        // Boxes that are further apart than this 0.5 mm tolerance cannot overlap, so the edge
        // tests are skipped.
        double tol = 0.0016404199475065617; // 0,5 мм в футах
        if (aMaxX < bMinX - tol || bMaxX < aMinX - tol || aMaxY < bMinY - tol || bMaxY < aMinY - tol)
            return false;

        // Any crossing of an edge from each polygon means overlap. Without crossings, one polygon
        // can still hold the other whole, which the first-vertex point tests check.
        for (int i = 0, pi = a.Count - 1; i < a.Count; pi = i++)
        {
            for (int j = 0, pj = b.Count - 1; j < b.Count; pj = j++)
            {
                if (SegmentsIntersect(a[pi][0], a[pi][1], a[i][0], a[i][1], b[pj][0], b[pj][1], b[j][0], b[j][1]))
                    return true;
            }
        }
        return IsPointInPolygon(a, b[0][0], b[0][1]) || IsPointInPolygon(b, a[0][0], a[0][1]);
    }

    // Цепочка кривых контура в упорядоченный список точек (с разворотом кривых по направлению обхода).
    private static List<XYZ> ChainCurvesToPoints(List<Curve> curves)
    {
        var pts = new List<XYZ>();
        // Chains greedily from curves[0]: each step takes the unused curve whose nearer endpoint
        // is closest to the current end, flipping it when its end point is nearer. Chaining stops
        // if the best gap exceeds 0.01 ft, so any curves not yet chained are dropped.
        if (curves == null || curves.Count == 0) return pts;

        bool[] used = new bool[curves.Count];
        var chain = new List<Curve>();
        var reversed = new List<bool>();
        chain.Add(curves[0]);
        reversed.Add(false);
        used[0] = true;
        XYZ end = curves[0].GetEndPoint(1);

        for (int k = 1; k < curves.Count; k++)
        {
            int next = -1;
            bool flip = false;
            double best = double.MaxValue;
            for (int i = 0; i < curves.Count; i++)
            {
                if (used[i]) continue;
                double d0 = curves[i].GetEndPoint(0).DistanceTo(end);
                double d1 = curves[i].GetEndPoint(1).DistanceTo(end);
                // On a tie the start point wins, because the end point must be strictly closer to
                // replace it.
                if (d0 < best) { best = d0; next = i; flip = false; }
                if (d1 < best) { best = d1; next = i; flip = true; }
            }
            if (next < 0 || best > 0.01) break;
            used[next] = true;
            chain.Add(curves[next]);
            reversed.Add(flip);
            end = flip ? curves[next].GetEndPoint(0) : curves[next].GetEndPoint(1);
        }

        for (int i = 0; i < chain.Count; i++)
        {
            IList<XYZ> tess;
            // A curve that fails to tessellate adds no points, but chaining is not affected.
            try { tess = chain[i].Tessellate(); }
            catch { continue; }
            var seg = new List<XYZ>(tess);
            if (reversed[i]) seg.Reverse();
            // The last point of each segment is left out because it equals the next segment's
            // first point; a loop of four lines yields four points.
            for (int j = 0; j < seg.Count - 1; j++) pts.Add(seg[j]);
        }
        return pts;
    }

    private static double PolygonArea(List<double[]> poly)
    {
        // Shoelace formula with an absolute value, so the winding direction does not matter:
        // (0,0), (2,0), (2,2), (0,2) sums to 8 and gives an area of 4.
        double sum = 0d;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            sum += poly[j][0] * poly[i][1] - poly[i][0] * poly[j][1];
        return Math.Abs(sum) * 0.5;
    }

    private static Outline2 GetLargestProfilePolygon(Sketch sk, XYZ p0, XYZ dir)
    {
        // Projects every loop like GetProfileLoops and keeps the one with the largest area. Since
        // bestArea starts at 0, a zero-area loop is never chosen; null, on no loop or an
        // exception, lets the caller fall back to the bounding rectangle.
        try
        {
            List<double[]> best = null;
            double bestArea = 0d;
            foreach (CurveArray ca in sk.Profile)
            {
                var curves = new List<Curve>();
                foreach (Curve c in ca) curves.Add(c);
                var pts = ChainCurvesToPoints(curves);
                if (pts.Count < 3) continue;
                var poly = new List<double[]>();
                foreach (XYZ p in pts) poly.Add(new[] { (p - p0).DotProduct(dir), p.Z });
                double area = PolygonArea(poly);
                if (area > bestArea) { bestArea = area; best = poly; }
            }
            if (best == null || best.Count < 3) return null;
            return new Outline2 { Points = best };
        }
        catch
        {
            return null;
        }
    }

    private static Outline2 CreateRectangleProfile(double t0, double t1, double z0, double z1)
    {
        // Corners are in counter-clockwise order in t/z, starting at (t0, z0).
        var outline = new Outline2();
        outline.Points.Add(new[] { t0, z0 });
        outline.Points.Add(new[] { t1, z0 });
        outline.Points.Add(new[] { t1, z1 });
        outline.Points.Add(new[] { t0, z1 });
        return outline;
    }

    private static bool SegmentsIntersect(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        // The sign of the cross product shows which side of the line through the first two points
        // the third lies on; zero counts as not positive.
        Func<double, double, double, double, double, double, double> cross =
            (x1, y1, x2, y2, x3, y3) => (x2 - x1) * (y3 - y1) - (y2 - y1) * (x3 - x1);
        double d1 = cross(ax, ay, bx, by, cx, cy);
        double d2 = cross(ax, ay, bx, by, dx, dy);
        double d3 = cross(cx, cy, dx, dy, ax, ay);
        double d4 = cross(cx, cy, dx, dy, bx, by);
        // The segments intersect only when c and d lie on different sides of ab and a and b lie on
        // different sides of cd. Because zero counts as not positive, an endpoint exactly on the
        // other line is grouped with the negative side.
        return d1 > 0d != d2 > 0d && !(d3 > 0d == d4 > 0d);
    }
}
}

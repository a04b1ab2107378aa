/*
 * Applies the checked wall revision rows to the Revit document in one transaction and exposes the
 * handler's settings as properties over private fields. Rows whose typeInfo is Low update an
 * existing wall's location and type, LowAlt rows create new walls, and High rows delete an
 * element. Pending record updates are then written, and walls touched by the first two passes are
 * merged with parallel neighbours of the same type. After the commit, the CAD link is reloaded and
 * a bilingual count report is built. The revision rows and pending updates are cleared only on
 * this success path. The static helpers compare plan segments in the record's coordinates and
 * check whether a wall has drifted from its stored record.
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
    public partial class WallEventHandler : IRevisionMatcher, IExternalEventHandler
    {
        public WallAction Action { get => action; set => action = value; }
        public List<Level> Levels { get => levels; private set => levels = value; }
        public List<WallTypeItem> AvailableTypes { get => availableTypes; private set => availableTypes = value; }

        /// <summary>
        /// Derived from cadInstance rather than stored, so it turns true as soon as a CAD instance
        /// is assigned.
        /// </summary>
        public bool HasSelectedCAD => cadInstance != null;
        public string SelectedCADFileName { get => cadFileName; private set => cadFileName = value; }
        public Level SelectedLevel { get => baseLevel; set => baseLevel = value; }

        public short LineColorIndex { get => defaultLineColorIndex; set => defaultLineColorIndex = value; }
        public short TextColorIndex { get => defaultTextColorIndex; set => defaultTextColorIndex = value; }

        public double MinWallWidthMm { get => defaultMinWidthMm; set => defaultMinWidthMm = value; }
        public double MaxWallWidthMm { get => defaultMaxWidthMm; set => defaultMaxWidthMm = value; }
        public double WallHeightMm { get => defaultHeightMm; set => defaultHeightMm = value; }
        public Level TopLevel { get => topLevel; set => topLevel = value; }

        public double AngleToleranceDeg { get => angleToleranceDeg; set => angleToleranceDeg = value; }
        public double ThicknessToleranceMm { get => thicknessToleranceMm; set => thicknessToleranceMm = value; }
        public double MaxLabelDistanceMm { get => maxLabelDistanceMm; set => maxLabelDistanceMm = value; }

        public short ArchLineColorIndex { get => archLineColorIndex; set => archLineColorIndex = value; }
        public short StructRefColorIndex { get => structRefColorIndex; set => structRefColorIndex = value; }

        /// <summary>
        /// Backed by the isTracing field, not a field named after the property.
        /// </summary>
        public bool TraceSingleLines { get => isTracing; set => isTracing = value; }
        public double SingleLineMaxRefMm { get => singleLineMaxRefMm; set => singleLineMaxRefMm = value; }

        public bool UseLeaderLines { get => useLeaderLines; set => useLeaderLines = value; }
        public short LeaderColorIndex { get => leaderColorIndex; set => leaderColorIndex = value; }
        public double LeaderHitToleranceMm { get => leaderHitToleranceMm; set => leaderHitToleranceMm = value; }

        public bool GuessTypeByThickness { get => guessTypeByThickness; set => guessTypeByThickness = value; }

        /// <summary>
        /// Both events forward add and remove to the private delegate fields dataLoaded and
        /// cadPicked, which the handler invokes itself.
        /// </summary>
        public event System.Action DataLoaded
        {
            add { dataLoaded += value; }
            remove { dataLoaded -= value; }
        }

        public event System.Action CADPicked
        {
            add { cadPicked += value; }
            remove { cadPicked -= value; }
        }

        public ElementId CadLevelId { get => cadLevelId; private set => cadLevelId = value; }

        private void ApplyRevisionRows(Document doc)
        {
            try
            {
                // OfType drops rows of any other row class, and unchecked rows are never applied.
                var rows = RevisionRows.OfType<WallRevisionRow>().Where(r => r.IsChecked).ToList();

                int moved = 0, replaced = 0, punched = 0, deleted = 0, failed = 0, merged = 0;

                // Holds the ids of walls that were moved, retyped or created here, and only these
                // seed MergeOverlappingWalls.
                var mergePool = new HashSet<ElementId>();
                var failedReasons = new List<string>();
                string applyReport;
                using (var tx = new Transaction(doc, Resources.Strings.cJa()))
                {
                    tx.Start();
                    // A FailureWarningSuppressor is attached as the failures preprocessor, and
                    // failures are cleared if the transaction rolls back.
                    var failureOptions = tx.GetFailureHandlingOptions();
                    failureOptions.SetFailuresPreprocessor(new FailureWarningSuppressor());
                    failureOptions.SetClearAfterRollback(true);
                    tx.SetFailureHandlingOptions(failureOptions);

                    foreach (var row in rows.Where(r => r.typeInfo == MatchLevel.Low))
                    {
                        try
                        {
                            // row.TypeId is looked up as a wall element; anything that is not a
                            // wall with a location curve counts as failed and is skipped.
                            var wall = doc.GetElement(row.TypeId) as Wall;
                            var wallCurve = wall?.Location as LocationCurve;
                            if (wallCurve == null) { failed++; continue; }

                            if (row.isMoved)
                            {
                                var originalCurve = wallCurve.Curve;
                                // The original end elevations are kept so only X and Y move: a row
                                // start of (10, 5) on a wall whose start Z is 0 becomes (10, 5,
                                // 0).
                                var z1 = originalCurve.GetEndPoint(0).Z;
                                var z2 = originalCurve.GetEndPoint(1).Z;
                                wallCurve.Curve = Line.CreateBound(
                                    new XYZ(row.startPoint.X, row.startPoint.Y, z1),
                                    new XYZ(row.endPoint.X, row.endPoint.Y, z2));
                                moved++;
                            }
                            // The type changes only when the row is locked, names a type, and that
                            // type differs from the current one, so an identical type is not
                            // counted as replaced.
                            if (row.IsLocked && row.wallType != null && wall.WallType.Id != row.wallType.Id)
                            {
                                wall.ChangeTypeId(row.wallType.Id);
                                replaced++;
                            }

                            // 이동/타입 변경된 벽은 병합 풀에 포함
                            if (row.isMoved || row.IsLocked)
                                mergePool.Add(wall.Id);

                            // The record written back comes from a clone of the row's record with
                            // the row's segment applied.
                            var record = row.record.Clone();
                            record.ApplySegment(row.segment);
                            record.wallTypeName = cadLinkSource.FilePath;
                            // The curve is read again after any move, so the stored start and end
                            // (in originX/Y and directionX/Y) match the placed geometry.
                            var placedCurve = (wall.Location as LocationCurve).Curve;
                            var placedStart = placedCurve.GetEndPoint(0);
                            var placedEnd = placedCurve.GetEndPoint(1);
                            record.originX = placedStart.X;  record.originY = placedStart.Y;
                            record.directionX = placedEnd.X;    record.directionY = placedEnd.Y;
                            record.uniqueId = wall.WallType.UniqueId;
                            WallRecord.SaveTo(wall, record);
                        }
                        catch (Exception ex) { failed++; failedReasons.Add($"{row.Label}{Resources.Strings.oZ()}{ex.Message}"); }
                    }

                    foreach (var row in rows.Where(r => r.typeInfo == MatchLevel.LowAlt))
                    {
                        try
                        {
                            // row.SymbolId is treated as a Level id, and a missing level or wall
                            // type counts as a failure.
                            var baseLevel = doc.GetElement(row.SymbolId) as Level;
                            var wallType = row.wallType;
                            if (baseLevel == null || wallType == null) { failed++; continue; }

                            // Defaults to 3000 mm converted to feet (3000 / 304.8 ≈ 9.84 ft) and
                            // is used when the source wall gives no height.
                            double height = 3000 / 304.8;
                            double baseOffset = 0;
                            double topOffset = 0;
                            ElementId topId = ElementId.InvalidElementId;
                            // Any exception here, including a null row.wall, is swallowed and
                            // leaves the defaults in place.
                            try
                            {
                                var sourceWall = row.wall;
                                height = sourceWall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? height;
                                baseOffset = sourceWall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0;
                                topOffset = sourceWall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0;
                                topId = sourceWall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() ?? ElementId.InvalidElementId;
                            }
                            catch { }

                            // Both endpoints sit at the base level's elevation, and the vertical
                            // position is then set by baseOffset.
                            var startP = new XYZ(row.startPoint.X, row.startPoint.Y, baseLevel.Elevation);
                            var endP = new XYZ(row.endPoint.X, row.endPoint.Y, baseLevel.Elevation);
                            // The wall is created unflipped and non-structural, using the height
                            // and base offset taken from the source wall.
                            var created = Wall.Create(doc, Line.CreateBound(startP, endP), wallType.Id, baseLevel.Id, height, baseOffset, false, false);
                            // The top constraint and top offset are copied only when the source
                            // had a valid top level, and each Set fails on its own without
                            // stopping the row.
                            if (topId != null && topId != ElementId.InvalidElementId)
                            {
                                try { created.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(topId); } catch { }
                                try { created.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).Set(topOffset); } catch { }
                            }

                            var record = WallRecord.Create(row.segment, cadLinkSource.FilePath, row.record.wallKind, row.record.parameters, startP, endP, wallType);
                            WallRecord.SaveTo(created, record);
                            mergePool.Add(created.Id);
                            punched++;
                        }
                        catch (Exception ex) { failed++; failedReasons.Add($"{row.Label}{Resources.Strings.oZ()}{ex.Message}"); }
                    }

                    // Deletion runs after the create and move passes; each failed delete is
                    // counted and its reason is recorded.
                    foreach (var row in rows.Where(r => r.typeInfo == MatchLevel.High))
                    {
                        try { doc.Delete(row.TypeId); deleted++; }
                        catch (Exception ex) { failed++; failedReasons.Add($"{row.Label}{Resources.Strings.oZ()}{ex.Message}"); }
                    }

                    // Queued records are written only to elements that still exist, so an element
                    // deleted above is skipped rather than failing.
                    foreach (var pair in pendingUpdates)
                    {
                        var element = doc.GetElement(pair.Key);
                        if (element != null) WallRecord.SaveTo(element, pair.Value);
                    }

                    // A failure in merging is ignored and leaves merged at 0, so the rest of the
                    // transaction still commits.
                    try { merged = MergeOverlappingWalls(doc, mergePool); } catch { }

                    // If CommitOrThrow throws, control goes to the outer catch, which skips the
                    // link reload, the report and the state reset.
                    TxCheck.CommitOrThrow(tx);
                }

                // Runs after the transaction is closed, passing the link's TypeId, or null when
                // cadLinkSource is null.
                RevisionUtilities.ReloadCadLink(doc, cadLinkSource?.TypeId);

                // The merged and failed parts are appended only when their counts are positive;
                // otherwise the p() string is appended.
                string localReport =
                    $"{Resources.Strings.cJB()}{moved}{Resources.Strings.cJb()}{replaced}{Resources.Strings.CjQ()}{punched}{Resources.Strings.CKO()}{deleted}"
                    + (merged <= 0 ? Resources.Strings.p() : $"{Resources.Strings.cJC()}{merged}")
                    + (failed <= 0 ? Resources.Strings.p() : $"{Resources.Strings.BWH()}{failed}");
                string englishReport =
                    $"{Resources.Strings.cJc()}{moved}{Resources.Strings.cJD()}{replaced}{Resources.Strings.CjT()}{punched}{Resources.Strings.CQF()}{deleted}"
                    + (merged <= 0 ? Resources.Strings.p() : $"{Resources.Strings.cJd()}{merged}")
                    + (failed <= 0 ? Resources.Strings.p() : $"{Resources.Strings.CKA()}{failed}");
                // Lang.T picks between the local and English reports.
                applyReport = Lang.T(localReport, englishReport);
                // Failure reasons are appended through ReasonGroup.Text with a limit argument of
                // 5.
                if (failedReasons.Count > 0)
                    applyReport += Resources.Strings.gz() + ReasonGroup.Text(failedReasons, Resources.Strings.Cx(), 5);

                // Clearing the rows and pending updates keeps a second apply from repeating the
                // same changes.
                RevisionRows = new List<ColumnRevisionRow>();
                pendingUpdates = new List<KeyValuePair<ElementId, WallRecord>>();
                LastFailed = failed;
                LastApplyMessage = applyReport;
                revisionAppliedHandler?.Invoke(applyReport);
            }
            catch (Exception ex)
            {
                // Any exception not handled per row ends up here, and only the error callback is
                // invoked, with no report.
                errorCallback?.Invoke(Lang.T(
                    Resources.Strings.cJE() + ex.Message,
                    Resources.Strings.cJe() + ex.Message));
            }
        }

        /// <summary>
        /// 같은 타입·레벨의 평행한 벽이 겹치거나 맞닿으면 한 벽으로 통합하고 중복 벽을 삭제한다.
        /// </summary>
        private int MergeOverlappingWalls(Document doc, HashSet<ElementId> pool)
        {
            int merged = 0;
            // The angle tolerance is clamped to 0.5–2 degrees before taking its sine: with
            // AngleToleranceDeg = 5 it uses 2°, sin ≈ 0.0349.
            double sinTolerance = Math.Sin(Math.Max(0.5, Math.Min(AngleToleranceDeg, 2)) * Math.PI / 180);
            double gapTolFt = 5 / 304.8; // 5mm

            // After each merge, the scan restarts from the top because both the document and the
            // pool have changed. It stops after a full pass with no merge, and each merge deletes
            // one wall.
            bool again = true;
            while (again)
            {
                again = false;
                // Iterates over a copy, because merging removes ids from the pool.
                foreach (ElementId id in pool.ToList())
                {
                    var A = doc.GetElement(id) as Wall;
                    var recordA = A != null ? WallRecord.LoadFrom(A) : null;
                    var lineA = (A?.Location as LocationCurve)?.Curve as Line;
                    // Walls with no WallRecord or a non-straight curve are never merged as A.
                    if (recordA == null || lineA == null) continue;
                    var a0 = lineA.GetEndPoint(0);
                    var aDir = lineA.Direction;
                    // along projects a plan point onto A's unit direction measured from A's start,
                    // and across gives its perpendicular distance from A's line.
                    Func<XYZ, double> along = p => (p.X - a0.X) * aDir.X + (p.Y - a0.Y) * aDir.Y;
                    Func<XYZ, double> across = p => Math.Abs((p.X - a0.X) * aDir.Y - (p.Y - a0.Y) * aDir.X);
                    double lengthA = lineA.Length;
                    // The lateral tolerance is the larger of 10 mm and 15% of A's width, in feet:
                    // a 200 mm wall gives 30 mm, while a 50 mm wall gives 10 mm.
                    double distTol = Math.Max(10, A.Width * 304.8 * 0.15) / 304.8;

                    // Candidates come from every wall in the document, not only the pool, but must
                    // share A's type and level and carry a record on a straight line.
                    foreach (var other in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
                    {
                        if (other.Id == A.Id) continue;
                        if (other.WallType.Id != A.WallType.Id) continue;
                        if (other.LevelId != A.LevelId) continue;
                        var recordB = WallRecord.LoadFrom(other);
                        var lineB = (other.Location as LocationCurve)?.Curve as Line;
                        if (recordB == null || lineB == null) continue;
                        var bDir = lineB.Direction;
                        // The cross product of the unit directions is the sine of the angle
                        // between them, so opposite-facing walls also pass this test.
                        if (Math.Abs(aDir.X * bDir.Y - aDir.Y * bDir.X) > sinTolerance) continue;

                        var bStart = lineB.GetEndPoint(0);
                        var bEnd = lineB.GetEndPoint(1);

                        bool IsHit(double dist) => dist <= distTol;

                        // Both of B's endpoints must lie within distTol of A's line before any
                        // overlap along it is checked.
                        if (IsHit(across(bStart)) && IsHit(across(bEnd)))
                        {
                            double bFrom = Math.Min(along(bStart), along(bEnd));
                            double bTo = Math.Max(along(bStart), along(bEnd));
                            // The gap is the distance between B's extent along A and A's own
                            // extent 0..lengthA, and it is 0 when they overlap. With A spanning 0–3000
                            // mm and B 3003–5000 mm the gap is 3 mm, under the 5 mm limit, so they
                            // merge.
                            double gap = bFrom > lengthA ? bFrom - lengthA : bTo < 0 ? -bTo : 0;
                            if (gap <= gapTolFt)
                            {
                                // The merged extent is the union of both ranges along A: in the
                                // example above lo = 0 and hi = 5000 mm, and the new curve keeps
                                // A's own start and end Z.
                                double lo = Math.Min(0, bFrom), hi = Math.Max(lengthA, bTo);
                                var newStart = new XYZ(a0.X + aDir.X * lo, a0.Y + aDir.Y * lo, a0.Z);
                                var newEnd = new XYZ(a0.X + aDir.X * hi, a0.Y + aDir.Y * hi, lineA.GetEndPoint(1).Z);
                                (A.Location as LocationCurve).Curve = Line.CreateBound(newStart, newEnd);
                                // The record's segment is extended the same way in its own
                                // coordinates, by projecting B's segment ends onto A's segment
                                // direction.
                                var segA = recordA.ToSegment();
                                var segB = recordB.ToSegment();
                                double lenA = SegmentLength(segA);
                                // A degenerate record segment keeps its old start and end, while
                                // the origin and direction fields are still updated below.
                                if (lenA > 1e-6)
                                {
                                    double dx = (segA.X2 - segA.X1) / lenA, dy = (segA.Y2 - segA.Y1) / lenA;
                                    double tStart = (segB.X1 - segA.X1) * dx + (segB.Y1 - segA.Y1) * dy;
                                    double tEnd = (segB.X2 - segA.X1) * dx + (segB.Y2 - segA.Y1) * dy;
                                    double segStart = Math.Min(0, Math.Min(tStart, tEnd)), segEnd = Math.Max(lenA, Math.Max(tStart, tEnd));
                                    recordA.startX = segA.X1 + dx * segStart; recordA.startY = segA.Y1 + dy * segStart;
                                    recordA.endX = segA.X1 + dx * segEnd; recordA.endY = segA.Y1 + dy * segEnd;
                                }
                                recordA.originX = newStart.X; recordA.originY = newStart.Y; recordA.directionX = newEnd.X; recordA.directionY = newEnd.Y;
                                WallRecord.SaveTo(A, recordA);
                                WriteDebugLog(
                                    $"{Resources.Strings.cJF()}{ElementIdHelper.GetValue(A.Id)}{Resources.Strings.cJf()}{ElementIdHelper.GetValue(other.Id)}" +
                                    $"{Resources.Strings.HG()}{A.WallType.Name}{Resources.Strings.cJG()}{(gap * 304.8).ToString(Resources.Strings.aee())}{Resources.Strings.acF()}");
                                // B is deleted and removed from the pool, then the loop breaks so
                                // the scan restarts with the changed geometry.
                                doc.Delete(other.Id);
                                pool.Remove(other.Id);
                                merged++;
                                again = true;
                                break;
                            }
                        }
                    }
                    // Leaves the pool loop too, so the while loop restarts the scan.
                    if (again) break;
                }
            }
            return merged;
        }

        /// <summary>
        /// Converts CAD millimetre X and Y to internal units, then maps them through the link
        /// transform at Z = 0.
        /// </summary>
        private XYZ ToModelPoint(double x, double y) => cadLinkSource.Transform.OfPoint(new XYZ(MmToInternalUnits(x), MmToInternalUnits(y), 0));

        /// <summary>
        /// A null name is treated as the p() string; both names are trimmed and compared
        /// case-insensitively.
        /// </summary>
        private static bool NamesEqual(string a, string b) => string.Equals((a ?? Resources.Strings.p()).Trim(), (b ?? Resources.Strings.p()).Trim(), StringComparison.OrdinalIgnoreCase);
        private static double PointDistance(double ax, double ay, double bx, double by) => Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
        private static double SegmentLength(WallSegment a) => PointDistance(a.X1, a.Y1, a.X2, a.Y2);
        /// <summary>
        /// Takes the worse endpoint distance for each of the two pairings and returns the better
        /// pairing: a (0,0)-(10,0) against b (10,1)-(0,1) gives 1, not about 10.05.
        /// </summary>
        private static double MinEndpointDistance(WallSegment a, WallSegment b) { double u = Math.Max(PointDistance(a.X1, a.Y1, b.X1, b.Y1), PointDistance(a.X2, a.Y2, b.X2, b.Y2)), v = Math.Max(PointDistance(a.X1, a.Y1, b.X2, b.Y2), PointDistance(a.X2, a.Y2, b.X1, b.Y1)); return Math.Min(u, v); }
        /// <summary>
        /// Returns true when pairing a's start with b's end has a smaller total distance, meaning
        /// the segments run in opposite directions.
        /// </summary>
        private static bool AreEndpointsCrossed(WallSegment a, WallSegment b) { double u = PointDistance(a.X1, a.Y1, b.X1, b.Y1) + PointDistance(a.X2, a.Y2, b.X2, b.Y2), v = PointDistance(a.X1, a.Y1, b.X2, b.Y2) + PointDistance(a.X2, a.Y2, b.X1, b.Y1); return v < u; }
        private static double MidpointDistance(WallSegment a, WallSegment b) => PointDistance((a.X1 + a.X2) / 2, (a.Y1 + a.Y2) / 2, (b.X1 + b.X2) / 2, (b.Y1 + b.Y2) / 2);
        /// <summary>
        /// Returns true when |cos| ≥ cos 10°, so reversed segments count as parallel, and a
        /// zero-length segment always gives false.
        /// </summary>
        private static bool AreNearlyParallel(WallSegment a, WallSegment b) { double ax = a.X2 - a.X1, ay = a.Y2 - a.Y1, bx = b.X2 - b.X1, by = b.Y2 - b.Y1, m1 = Math.Sqrt(ax * ax + ay * ay), m2 = Math.Sqrt(bx * bx + by * by); return m1 >= 1e-6 && m2 >= 1e-6 && Math.Abs((ax * bx + ay * by) / (m1 * m2)) >= Math.Cos(10 * Math.PI / 180); }

        /// <summary>
        /// Returns true when the wall's endpoints, compared with the stored originX/Y and
        /// directionX/Y in either order, are more than 1 mm off, or when a stored uniqueId differs
        /// from the wall type's UniqueId. Any exception gives false.
        /// </summary>
        private static bool NeedsRealignment(Wall wall, WallRecord rec)
        {
            try
            {
                var curve = (wall.Location as LocationCurve)?.Curve;
                if (curve != null)
                {
                    var s = curve.GetEndPoint(0); var e = curve.GetEndPoint(1);
                    if (Math.Min(Math.Max(PointDistance(s.X, s.Y, rec.originX, rec.originY), PointDistance(e.X, e.Y, rec.directionX, rec.directionY)), Math.Max(PointDistance(s.X, s.Y, rec.directionX, rec.directionY), PointDistance(e.X, e.Y, rec.originX, rec.originY))) * 304.8 > 1) return true;
                }
                return rec.uniqueId != null && wall.WallType.UniqueId != rec.uniqueId;
            }
            catch { return false; }
        }

        /// <summary>
        /// Prefers a valid base-constraint level from the parameter and otherwise falls back to
        /// wall.LevelId, including when reading the parameter throws.
        /// </summary>
        private static ElementId GetBaseLevelId(Wall wall)
        {
            try { var id = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId(); if (id != null && id != ElementId.InvalidElementId) return id; } catch { }
            return wall.LevelId;
        }
    }
}

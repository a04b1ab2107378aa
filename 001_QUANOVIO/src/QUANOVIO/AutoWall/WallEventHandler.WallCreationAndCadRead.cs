/*
 * Reads an imported DWG or DXF drawing into line segments and text labels, and places Revit walls
 * from wall segments derived from that data. ReadImportedGeometry locates the file, loads it with
 * ACadSharp and walks the model-space entities through CollectEntities, which recurses into block
 * inserts with a composed transform and sorts lines by color index. The results are then scaled to
 * millimetres. PlaceWalls resolves a wall type for each segment and maps its endpoints through the
 * CAD instance transform onto the selected level. It matches them against existing walls, asks how
 * to handle overlaps, and creates the walls in one transaction. It then publishes PlacedRows,
 * SkippedRows and PlacementSummary through placementCompleted.
 */
using System;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using DwgReader = ACadSharp.IO.DwgReader;
using ACadSharp.Tables;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using CheckBoxSelection;
using QUANOVIO.Shared;
using QUANOVIO.Column;
using Strings = Resources.Strings;

namespace QUANOVIO.AutoWall
{
    public partial class WallEventHandler
    {
        // ================================================================
        // WALL PLACEMENT
        // ================================================================
        private void PlaceWalls(Autodesk.Revit.DB.Document doc, List<WallSegment> segments,
                                List<WallTypeItem> wallTypes, Dictionary<string, int> initialSkips = null)
        {
            // Segment coordinates are in millimetres; after conversion to internal units this
            // transform maps them from drawing space into model space.
            Autodesk.Revit.DB.Transform transform = cadInstance.GetTransform();
            // Any wall whose transformed length is under 100 mm is skipped with its own reason.
            double minLength = MmToInternalUnits(100.0);
            // A top level is used only when it lies above the selected level; the height is then
            // the elevation difference, e.g. levels at 0 and 3000 mm give a 3000 mm wall,
            // otherwise WallHeightMm is converted.
            bool useTopLevel = TopLevel != null && TopLevel.Elevation > SelectedLevel.Elevation;
            double height = useTopLevel ? TopLevel.Elevation - SelectedLevel.Elevation : MmToInternalUnits(WallHeightMm);

            var pending = new List<PendingWall>();
            // Copying initialSkips keeps the caller's dictionary unchanged while new skip reasons
            // are added to the counts.
            var skipped = initialSkips != null
                ? new Dictionary<string, int>(initialSkips)
                : new Dictionary<string, int>();

            foreach (WallSegment segment in segments)
            {
                // A null type means the segment cannot be placed, and the returned reason becomes
                // the skip key; exactMatch is kept as isValid and later picks the status text.
                WallType wallType = ResolveWallType(segment, wallTypes, out string reason, out bool exactMatch);
                if (wallType == null)
                {
                    IncrementCount(skipped, reason);
                    continue;
                }

                XYZ start = transform.OfPoint(new XYZ(MmToInternalUnits(segment.X1), MmToInternalUnits(segment.Y1), 0.0));
                XYZ end = transform.OfPoint(new XYZ(MmToInternalUnits(segment.X2), MmToInternalUnits(segment.Y2), 0.0));
                // Z from the transform is discarded so every wall sits at the selected level's
                // elevation.
                start = new XYZ(start.X, start.Y, SelectedLevel.Elevation);
                end = new XYZ(end.X, end.Y, SelectedLevel.Elevation);

                if (start.DistanceTo(end) < minLength)
                {
                    IncrementCount(skipped, Lang.T(Strings.cJq(), Strings.cJR()));
                    continue;
                }

                pending.Add(new PendingWall
                {
                    startPoint = start,
                    endPoint = end,
                    wallType = wallType,
                    label = wallType.Name,
                    isValid = exactMatch,
                    segment = segment
                });
            }

            // Existing walls are captured once, before any change; walls whose location is not a
            // curve are left out of overlap matching.
            var existing = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Select(w => new { w.Id, Curve = (w.Location as LocationCurve)?.Curve, w.Width })
                .Where(w => w.Curve != null)
                .ToList();

            foreach (PendingWall wall in pending)
            {
                foreach (var other in existing)
                {
                    // Tolerance is 40% of the thinner wall, clamped to 10..150 mm: 200 mm against
                    // 300 mm gives 80 mm, 20 mm gives 10 mm, 500 mm gives 150 mm. A zero existing
                    // width falls back to the new type's width.
                    double width = Math.Min(wall.wallType.Width, other.Width > 0.0 ? other.Width : wall.wallType.Width);
                    double tolerance = Math.Min(MmToInternalUnits(150.0), Math.Max(MmToInternalUnits(10.0), width * 0.4));
                    XYZ otherStart = other.Curve.GetEndPoint(0);
                    XYZ otherEnd = other.Curve.GetEndPoint(1);
                    // Endpoints are compared in both orders, so an existing wall drawn the other
                    // way still counts; one existing wall can be listed by several pending walls.
                    bool sameDirection = wall.startPoint.DistanceTo(otherStart) <= tolerance && wall.endPoint.DistanceTo(otherEnd) <= tolerance;
                    bool reversed = wall.startPoint.DistanceTo(otherEnd) <= tolerance && wall.endPoint.DistanceTo(otherStart) <= tolerance;
                    if (sameDirection || reversed || IsInSegmentCorridor(wall.startPoint, wall.endPoint, otherStart, otherEnd, tolerance))
                    {
                        wall.elementIds.Add(other.Id);
                    }
                }
            }

            // The prompt appears only when at least one pending wall overlaps; otherwise the
            // choice stays Modified, which creates walls without deleting anything.
            int overlapCount = pending.Count(p => p.elementIds.Count > 0);
            OverwriteChoice choice = OverwriteChoice.Modified;
            if (overlapCount > 0)
            {
                choice = AskPlacementMode(overlapCount);
                // Unchanged ends the run before any transaction starts, with empty result rows and
                // a summary still raised to listeners.
                if (choice == OverwriteChoice.Unchanged)
                {
                    PlacedRows = new List<ColumnResultRow>();
                    SkippedRows = new List<ColumnResultRow>();
                    PlacementSummary = Lang.T(Strings.CHt(), Strings.CHU());
                    placementCompleted?.Invoke(PlacementSummary);
                    return;
                }
            }

            var rows = new List<Tuple<string, string, string>>();
            int placed = 0;
            int fallback = 0;
            int replaced = 0;

            // All deletions and creations share one transaction, with a failure preprocessor
            // attached and failures cleared after a rollback.
            using (Transaction tx = new Transaction(doc, Strings.cKL()))
            {
                tx.Start();
                FailureHandlingOptions options = tx.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new FailureWarningSuppressor());
                options.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(options);

                foreach (PendingWall wall in pending)
                {
                    bool overlaps = wall.elementIds.Count > 0;
                    // Removed keeps the existing walls and counts each overlapping new wall as
                    // skipped.
                    if (overlaps && choice == OverwriteChoice.Removed)
                    {
                        IncrementCount(skipped, Lang.T(Strings.cJS(), Strings.cJs()));
                        continue;
                    }

                    if (overlaps && choice == OverwriteChoice.Added)
                    {
                        // Added deletes every matched wall first; a delete that throws is counted
                        // as a skip and the new wall is still created.
                        foreach (ElementId id in wall.elementIds)
                        {
                            try
                            {
                                doc.Delete(id);
                            }
                            catch
                            {
                                IncrementCount(skipped, Lang.T(Strings.cJT(), Strings.cJt()));
                            }
                        }
                    }

                    try
                    {
                        // Offset is 0, and the wall is neither flipped nor structural; the height
                        // is the value computed at the start.
                        Wall created = Wall.Create(doc, Autodesk.Revit.DB.Line.CreateBound(wall.startPoint, wall.endPoint),
                                                   wall.wallType.Id, SelectedLevel.Id, height, 0.0, false, false);
                        if (useTopLevel)
                        {
                            // Setting the top constraint binds the wall's height to TopLevel
                            // instead of leaving it unconnected.
                            created.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(TopLevel.Id);
                        }
                        // The saved record ties the created wall to its source segment, CAD path,
                        // captured settings and placed endpoints.
                        WallRecord.SaveTo(created, WallRecord.Create(wall.segment, GetCadFilePath(), 1, CaptureSettings(wallTypes),
                                                                     wall.startPoint, wall.endPoint, wall.wallType));

                        // Replacement wins over the match state; otherwise exactMatch chooses
                        // between the two placement texts.
                        string status = overlaps && choice == OverwriteChoice.Added
                            ? Lang.T(Strings.bYk(), Strings.ayV())
                            : wall.isValid
                                ? Lang.T(Strings.cKl(), Strings.cKM())
                                : Lang.T(Strings.CHx(), Strings.bYJ());

                        // Counters are chosen by comparing the status text with Lang.T results; a
                        // status matching neither compared text is counted as placed.
                        if (status == Lang.T(Strings.bYk(), Strings.ayV()))
                        {
                            replaced++;
                        }
                        else if (status == Lang.T(Strings.CHX(), Strings.bYK()))
                        {
                            fallback++;
                        }
                        else
                        {
                            placed++;
                        }

                        string widthText = ProjUnits.Len(wall.wallType.Width, true);
                        rows.Add(Tuple.Create(wall.label, widthText, status));
                    }
                    catch (Exception ex)
                    {
                        // The exception message is appended to the key, so each distinct failure
                        // message becomes its own skip row.
                        IncrementCount(skipped, Lang.T(Strings.CHZ(), Strings.CHz()) + ex.Message);
                    }
                }

                // The commit status and counters are written to the debug log after the
                // transaction ends.
                TransactionStatus txStatus = tx.Commit();
                WriteDebugLog(string.Concat(new string[]
                {
                    Strings.cKm(), txStatus.ToString(),
                    Strings.cKN(), choice.ToString(),
                    Strings.cKn(), pending.Count.ToString(),
                    Strings.cKO(), placed.ToString(),
                    Strings.cKo(), replaced.ToString()
                }));
            }

            // Each pending wall is logged with its source coordinates, thickness and number of
            // overlapping walls.
            foreach (PendingWall wall in pending)
            {
                WriteDebugLog(Strings.cKP() + wall.label + Strings.HG()
                    + wall.segment.X1.ToString(Strings.aqy()) + Strings.T()
                    + wall.segment.Y1.ToString(Strings.aqy()) + Strings.ciK()
                    + wall.segment.X2.ToString(Strings.aqy()) + Strings.T()
                    + wall.segment.Y2.ToString(Strings.aqy()) + Strings.cik()
                    + wall.segment.Thickness.ToString(Strings.aqy()) + Strings.cKp()
                    + wall.elementIds.Count);
            }

            foreach (KeyValuePair<string, int> pair in skipped)
            {
                WriteDebugLog(Strings.cKQ() + pair.Key + Strings.cKq() + pair.Value.ToString());
            }

            // Rows with the same name, width text and status merge into one counted row, sorted by
            // name.
            PlacedRows = rows
                .GroupBy(r => new { Name = r.Item1, Width = r.Item2, Status = r.Item3 })
                .Select(g => new ColumnResultRow { Text = g.Key.Name, SizeText = g.Key.Width, Status = g.Key.Status, Count = g.Count() })
                .OrderBy(r => r.Text)
                .ToList();
            // Skip reasons are listed from most to least frequent.
            SkippedRows = skipped
                .Select(pair => new ColumnResultRow { Text = pair.Key, Count = pair.Value })
                .OrderByDescending(r => r.Count)
                .ToList();

            // The summary totals every skip, including those passed in through initialSkips.
            int skippedTotal = skipped.Values.Sum();
            string primary = Strings.cKR() + placed + Strings.bYn() + replaced + Strings.bYO() + fallback + Strings.bYo() + skippedTotal;
            string alternate = Strings.cKr() + placed + Strings.bYp() + replaced + Strings.bYQ() + fallback + Strings.aQW() + skippedTotal;
            PlacementSummary = Lang.T(primary, alternate);
            placementCompleted?.Invoke(PlacementSummary);
        }

        // ================================================================
        // DATA EXTRACTION
        // ================================================================
        private (List<LineSegment>, List<LineSegment>, List<LineSegment>, List<WallQuery>) ReadImportedGeometry()
        {
            // Architecture lines, structural reference lines, leader lines and text labels are
            // returned in that order.
            var archLines = new List<LineSegment>();
            var refLines = new List<LineSegment>();
            var leaderLines = new List<LineSegment>();
            var textEntities = new List<WallQuery>();

            string path = GetCadFilePath();
            if (string.IsNullOrEmpty(path))
            {
                // A missing path stops the read with an exception instead of returning empty
                // geometry.
                throw new Exception(Lang.T(Strings.cKS(), Strings.cKs()));
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(Lang.T(Strings.cKT() + path, Strings.cKt() + path));
            }

            CadDocument cadDoc;
            try
            {
                // The reader is picked by file extension, ignoring case; anything not matching it
                // is read as DXF.
                cadDoc = path.EndsWith(Strings.amJ(), StringComparison.OrdinalIgnoreCase)
                    ? DwgReader.Read(path)
                    : DxfReader.Read(path);
            }
            catch (Exception ex)
            {
                // Reader failures are rethrown with the original message appended.
                throw new Exception(Lang.T(Strings.cKU() + ex.Message, Strings.cKu() + ex.Message));
            }

            BlockRecord modelSpace = null;
            // The block record is found by a case-insensitive name match; the first match is used.
            foreach (BlockRecord rec in cadDoc.BlockRecords)
            {
                if (rec.Name.Equals(Strings.cKV(), StringComparison.OrdinalIgnoreCase))
                {
                    modelSpace = rec;
                    break;
                }
            }
            if (modelSpace == null)
            {
                // Without that record, four empty lists are returned and nothing is counted.
                return (archLines, refLines, leaderLines, textEntities);
            }

            // Leaders are only classified when their color differs from ARCH and STRUCT,
            // otherwise the same entity would be counted twice.
            bool useLeaders = UseLeaderLines && LeaderColorIndex != ArchLineColorIndex
                              && LeaderColorIndex != StructRefColorIndex;
            // Counts are reset so they reflect only this read.
            labelCounts.Clear();
            // The walk starts at depth 0 with the identity transform, so top-level entities keep
            // their drawing coordinates.
            CollectEntities(modelSpace.Entities, identityTransform, useLeaders,
                            archLines, refLines, leaderLines, textEntities, 0);
            // Scaling runs once after collection, so every nested transform is applied in drawing
            // units before conversion to millimetres.
            ScaleGeometry(GetMmPerUnit(), textEntities, archLines, refLines, leaderLines);
            return (archLines, refLines, leaderLines, textEntities);
        }

        /// <summary>
        /// Walks the entities of a block, recursing into nested block references and
        /// transforming the local entities by the parent transform.
        /// </summary>
        private void CollectEntities(IEnumerable<CadObject> entities,
                                     AffineTransform transform,
                                     bool useLeaders,
                                     List<LineSegment> archLines, List<LineSegment> refLines,
                                     List<LineSegment> leaderLines, List<WallQuery> textEntities,
                                     int insertDepth)
        {
            // Inserts are followed through depths 0 to 4; anything nested deeper is ignored.
            if (entities == null || insertDepth > 4) return;
            foreach (var ent in entities)
            {
                // The hidden check is told whether the entity lies inside a block.
                if (CadLayers.Hidden(ent as Entity, insertDepth > 0)) continue;

                short c = GetColorIndex(ent);
                bool isLeaderEnt = useLeaders && GetEffectiveColorIndex(ent) == LeaderColorIndex;
                // An entity goes into at most one list: the architecture color wins over the
                // structural color, which wins over the leader color.
                var target = c == ArchLineColorIndex ? archLines
                           : c == StructRefColorIndex ? refLines
                           : isLeaderEnt ? leaderLines
                           : null;

                if (ent is ACadSharp.Entities.Line line)
                {
                    // Both endpoints pass through the current transform, so lines inside blocks
                    // land in model-space coordinates.
                    if (target != null) AddSegment(target,
                        transform.TransformX(line.StartPoint.X, line.StartPoint.Y), transform.TransformY(line.StartPoint.X, line.StartPoint.Y),
                        transform.TransformX(line.EndPoint.X, line.EndPoint.Y), transform.TransformY(line.EndPoint.X, line.EndPoint.Y));
                    continue;
                }
                if (ent is LwPolyline lw)
                {
                    // Only the X and Y of each vertex are used, for all three polyline kinds.
                    if (target != null) AddPolylineSegments(target, transform, lw.Vertices.Select(v => new double[] { v.Location.X, v.Location.Y }).ToList(), lw.IsClosed);
                    continue;
                }
                if (ent is Polyline2D p2)
                {
                    if (target != null) AddPolylineSegments(target, transform, p2.Vertices.Select(v => new double[] { v.Location.X, v.Location.Y }).ToList(), p2.IsClosed);
                    continue;
                }
                if (ent is Polyline3D p3)
                {
                    if (target != null) AddPolylineSegments(target, transform, p3.Vertices.Select(v => new double[] { v.Location.X, v.Location.Y }).ToList(), p3.IsClosed);
                    continue;
                }
                if (ent is Insert ins)
                {
                    // An insert is recursed into whatever its own color, and its child entities
                    // are classified by their own colors.
                    var blkRec = ins.Block;
                    if (blkRec == null) continue;
                    double localBx = 0.0, localBy = 0.0;
                    // If the base point cannot be read, the block is placed as if its base were at
                    // the origin.
                    try { if (blkRec.BlockEntity != null) { localBx = blkRec.BlockEntity.BasePoint.X; localBy = blkRec.BlockEntity.BasePoint.Y; } } catch { }
                    double theta = ins.Rotation, scaleXF = ins.XScale, scaleYF = ins.YScale;
                    // A near-zero scale factor is treated as 1 so the block's geometry does not
                    // collapse to a point.
                    if (Math.Abs(scaleXF) < 1e-12) scaleXF = 1.0;
                    if (Math.Abs(scaleYF) < 1e-12) scaleYF = 1.0;
                    double ct = Math.Cos(theta), st = Math.Sin(theta);
                    // The origin is shifted so the scaled and rotated base point lands on the
                    // insert point: base (10,0), scale 2, rotation 0 gives ox = insert X - 20.
                    double ox = ins.InsertPoint.X - (localBx * scaleXF * ct - localBy * scaleYF * st);
                    double oy = ins.InsertPoint.Y - (localBx * scaleXF * st + localBy * scaleYF * ct);
                    // The child offset is the origin mapped by the parent transform; scales
                    // multiply and rotation angles add.
                    var childTransform = new AffineTransform
                    {
                        offsetX = transform.TransformX(ox, oy),
                        offsetY = transform.TransformY(ox, oy),
                        scaleX = scaleXF * transform.scaleX,
                        scaleY = scaleYF * transform.scaleY,
                        rotationCos = Math.Cos(theta + Math.Atan2(transform.rotationSin, transform.rotationCos)),
                        rotationSin = Math.Sin(theta + Math.Atan2(transform.rotationSin, transform.rotationCos))
                    };
                    CollectEntities(blkRec.Entities, childTransform, useLeaders, archLines, refLines, leaderLines, textEntities, insertDepth + 1);
                    continue;
                }
                if (ent is TextEntity te)
                {
                    // Text is collected only when its color equals TextColorIndex, whatever list
                    // the color would have chosen for lines.
                    if (c == TextColorIndex)
                    {
                        string txt = te.Value?.Trim();
                        if (!string.IsNullOrEmpty(txt))
                        {
                            CSMath.XYZ tPt = GetTextAnchor(te);
                            // The anchor is mapped through the current transform, and the trimmed
                            // text is stored as the type name.
                            textEntities.Add(new WallQuery { OriginX = transform.TransformX(tPt.X, tPt.Y), OriginY = transform.TransformY(tPt.X, tPt.Y), TypeName = txt });
                        }
                    }
                    continue;
                }
                if (ent is MText mt)
                {
                    if (c == TextColorIndex)
                    {
                        // A null value falls back to Strings.p(), and formatting codes are
                        // stripped after trimming.
                        string txt = StripFormatting(mt.Value?.Trim() ?? Strings.p());
                        if (!string.IsNullOrEmpty(txt))
                        {
                            CSMath.XYZ tPt = GetMTextAnchor(mt);
                            textEntities.Add(new WallQuery { OriginX = transform.TransformX(tPt.X, tPt.Y), OriginY = transform.TransformY(tPt.X, tPt.Y), TypeName = txt });
                        }
                    }
                    continue;
                }
                // Anything classified that matched no branch above is counted by entity type name.
                if (target != null && !(ent is TextEntity) && !(ent is MText)
                    && !(ent is ACadSharp.Entities.Dimension))
                {
                    string typeName = ent.GetType().Name;
                    if (!labelCounts.ContainsKey(typeName)) labelCounts[typeName] = 0;
                    labelCounts[typeName]++;
                }
            }
        }

        private static void AddPolylineSegments(List<LineSegment> lines, AffineTransform transform,
                                                List<double[]> verts, bool closed)
        {
            // Consecutive vertices form segments: n vertices give n-1 segments, and one or zero
            // vertices give none.
            for (int i = 0; i < verts.Count - 1; i++)
                AddSegment(lines, transform.TransformX(verts[i][0], verts[i][1]), transform.TransformY(verts[i][0], verts[i][1]),
                           transform.TransformX(verts[i + 1][0], verts[i + 1][1]), transform.TransformY(verts[i + 1][0], verts[i + 1][1]));
            // A closed polyline adds a last-to-first segment, so a closed four-vertex outline
            // gives four segments.
            if (closed && verts.Count > 1)
            {
                int last = verts.Count - 1;
                AddSegment(lines, transform.TransformX(verts[last][0], verts[last][1]), transform.TransformY(verts[last][0], verts[last][1]),
                           transform.TransformX(verts[0][0], verts[0][1]), transform.TransformY(verts[0][0], verts[0][1]));
            }
        }

        /// <summary>
        /// Millimetres per CAD unit of the imported drawing.
        /// </summary>
        private double GetMmPerUnit()
        {
            // An explicit file path means a preset factor is used instead of querying the linked
            // instance.
            if (cadFilePath != null)
            {
                return cachedMmPerUnit;
            }
            try
            {
                // Without an instance, or if the unit query throws, drawing units are treated as
                // millimetres.
                return cadInstance != null ? CadUnits.MmPerUnit(cadInstance.Document, cadInstance.GetTypeId()) : 1.0;
            }
            catch { return 1.0; }
        }

        private static void ScaleGeometry(double k, List<WallQuery> textEntities, params List<LineSegment>[] lineSets)
        {
            // A factor within 1e-12 of 1 leaves the geometry untouched.
            if (Math.Abs(k - 1.0) < 1e-12) return;
            // Values are scaled in place; with k = 10, point (1.5, 2) becomes (15, 20).
            foreach (var t in textEntities) { t.OriginX *= k; t.OriginY *= k; }
            foreach (var ls in lineSets)
                foreach (var l in ls) { l.X1 *= k; l.Y1 *= k; l.X2 *= k; l.Y2 *= k; }
        }

        private string GetCadFilePath()
        {
            // An explicit path takes precedence over the path of the linked instance's type.
            if (cadFilePath != null) return cadFilePath;
            if (cadInstance == null) return null;
            try
            {
                var linkType = cadInstance.Document.GetElement(cadInstance.GetTypeId()) as CADLinkType;
                if (linkType == null || !linkType.IsExternalFileReference()) return null;
                ExternalFileReference reference = linkType.GetExternalFileReference();
                if (reference == null) return null;
                // Only an external file reference yields a path; it is converted to a user-visible
                // string, and any failure gives null.
                return ModelPathUtils.ConvertModelPathToUserVisiblePath(reference.GetAbsolutePath());
            }
            catch { return null; }
        }
    }
}

/*
 * Runs Revit-side wall work for a view model. Execute dispatches on Action to load levels and wall
 * types, pick a CAD import, place walls from CAD lines, or compare and apply revisions, and
 * reports back through events and result properties. PickCadImport stores cadInstance and
 * CadLevelId, and both placement methods return at once unless cadInstance and SelectedLevel are
 * set. PlaceWalls reads CAD lines and labels, pairs parallel lines whose gap matches a checked
 * wall type's width, and resolves a type for each segment. It then tests each candidate against
 * existing walls for overlap, asks how to treat duplicates, and creates the walls in one
 * transaction before publishing grouped rows and a summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.Column;
using WallCADFilter = QUANOVIO.Column.CADSelectionFilter;

namespace QUANOVIO.AutoWall
{
    public partial class WallEventHandler : IRevisionMatcher, IExternalEventHandler
    {
        // === ข้อมูลผลลัพธ์ที่ส่งกลับให้ ViewModel ===
        public event Action<string> PlacementCompleted
        {
            // The public events wrap private delegate fields, and the handler invokes those fields
            // directly.
            add { placementCompleted += value; }
            remove { placementCompleted -= value; }
        }

        public event Action<string> ErrorOccurred
        {
            add { errorCallback += value; }
            remove { errorCallback -= value; }
        }

        public event Action TypesLoaded
        {
            // Subscribers are stored in cancelledHandler, which Execute invokes after
            // LoadWallTypes finishes for the LoadTypes action.
            add { cancelledHandler += value; }
            remove { cancelledHandler -= value; }
        }

        /// <summary>
        /// PlacedRows and SkippedRows are replaced at the end of PlaceWalls, or with empty lists
        /// when the user cancels at the duplicate dialog.
        /// </summary>
        public List<QUANOVIO.Column.ColumnResultRow> PlacedRows
        {
            get { return createdRows; }
            private set { createdRows = value; }
        }

        public List<QUANOVIO.Column.ColumnResultRow> SkippedRows
        {
            get { return resultRows; }
            private set { resultRows = value; }
        }

        public string PlacementSummary
        {
            get { return placementSummary; }
            private set { placementSummary = value; }
        }

        // Dialog ให้ผู้ใช้เลือกเมื่อพบตำแหน่งครอบคลุม
        private OverwriteChoice AskPlacementMode(int duplicates)
        {
            // Called only when at least one pending wall overlaps an existing wall, and duplicates
            // is that count of pending walls.
            var dlg = new TaskDialog("พบตำแหน่งซ้ำ — Duplicate Detected")
            {
                MainInstruction = Shared.Lang.T(
                    $"พบ {duplicates} ตำแหน่งที่ครอบคลุมสี่เหลี่ยม CAD ซ้ำ (Overlap)",
                    $"Found {duplicates} position(s) overlapping existing walls"),
                MainContent = Shared.Lang.T(
                    "พบตำแหน่งซ้ำ\nคุณต้องการจัดการตำแหน่งเหล่านี้อย่างไร?",
                    "Duplicate positions detected.\nHow to handle overlapping positions?"),
                AllowCancellation = true,
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel
            };
            dlg.AddCommandLink(Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink1,
                Shared.Lang.T("ข้าม (ไม่วาง)", "Skip (Do not draw)"), Shared.Lang.T("กันกำแพงซ้ำซ้อน ไม่เปลืองหน่วยความจำ", "Prevents duplicate walls, saves memory"));
            dlg.AddCommandLink(Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink2,
                Shared.Lang.T("เลือกตำแหน่ง (Overwrite)", "Select position (Overwrite)"), Shared.Lang.T("ลบกำแพงเก่าที่ซ้อนทับ แล้ววาดใหม่", "Delete overlapping walls, then draw new"));
            dlg.AddCommandLink(Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink3,
                Shared.Lang.T("วางไว้เสมอ (Place Anyway)", "Always place"), Shared.Lang.T("วาดกำแพงทับลงไปเลย (ไฟล์จะหนักขึ้น)", "Draw over everything (File will be heavier)"));
            var res = dlg.Show();
            // PlaceWalls reads each choice as follows: Removed skips overlapping walls, Added
            // deletes the overlapped walls and redraws, and Modified draws over them. Cancel or
            // closing the dialog gives Unchanged, which aborts the whole placement.
            if (res == TaskDialogResult.CommandLink1) return OverwriteChoice.Removed;
            if (res == TaskDialogResult.CommandLink2) return OverwriteChoice.Added;
            if (res == TaskDialogResult.CommandLink3) return OverwriteChoice.Modified;
            return OverwriteChoice.Unchanged;
        }

        /// <summary>
        /// Tallies a skip reason. The first time a key appears it is seeded with 0, so it ends at
        /// 1.
        /// </summary>
        private static void IncrementCount(Dictionary<string, int> dict, string key)
        {
            if (!dict.ContainsKey(key)) dict[key] = 0;
            dict[key]++;
        }

        public void Execute(UIApplication app)
        {
            // Stored in a field because PickCadImport needs its Selection.
            activeUiDocument = app.ActiveUIDocument;
            Document doc = activeUiDocument.Document;

            try
            {
                switch (Action)
                {
                    case WallAction.LoadData:
                        LoadLevels(doc);
                        break;
                    case WallAction.LoadTypes:
                        LoadWallTypes(doc);
                        cancelledHandler?.Invoke();
                        break;
                    case WallAction.PickCAD:
                        PickCadImport(doc);
                        break;
                    case WallAction.PlaceWalls:
                        PlaceWalls(doc);
                        break;
                    case WallAction.PlaceArchWalls:
                        PlaceArchWalls(doc);
                        break;
                    case WallAction.CompareRevision:
                        ApplyFromSelection(doc);
                        break;
                    case WallAction.ApplyRevision:
                        ApplyRevisionRows(doc);
                        break;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex)
            {
                // A user cancel, such as pressing Escape during PickObject, is caught above and
                // raises no event. Any other exception reaches the view model only as its message.
                errorCallback?.Invoke(ex.Message);
            }
        }

        public string GetName() { return "PPA Wall Event"; }

        // =====================================================
        // โหลดข้อมูล Level
        // =====================================================
        private void LoadLevels(Document doc)
        {
            // Levels are sorted by ascending elevation.
            Levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();

            // Loading levels also reloads wall types, so dataLoaded fires only after both lists
            // are ready.
            LoadWallTypes(doc);
            dataLoaded?.Invoke();
        }

        // =====================================================
        // โหลด Wall Types
        // =====================================================
        private void LoadWallTypes(Document doc)
        {
            // Checked names are captured before the list is rebuilt, so selections survive a
            // reload by name. For example, a checked "Generic 200" stays checked if it still
            // exists, while a renamed type comes back unchecked.
            var selectedNames = AvailableTypes?.Where(t => t.IsChecked).Select(t => t.Name).ToList();
            // On the first load, when the list is null or empty, nothing is restored and new items
            // keep their default IsChecked.
            bool preservePrevious = AvailableTypes != null && AvailableTypes.Count > 0;

            AvailableTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .OrderBy(t => t.Name, QUANOVIO.Column.NaturalStringComparer.Instance)
                .Select(t => new WallTypeItem
                {
                    Name = t.Name,
                    RevitType = t
                }).ToList();

            if (preservePrevious && selectedNames != null)
            {
                foreach (var item in AvailableTypes)
                    item.IsChecked = selectedNames.Contains(item.Name);
            }
        }

        // =====================================================
        // เลือก CAD
        // =====================================================
        private void PickCadImport(Document doc)
        {
            // Pressing Escape here throws OperationCanceledException, which Execute swallows, so
            // cadInstance keeps its previous value.
            Reference pickedRef = activeUiDocument.Selection.PickObject(
                ObjectType.Element,
                new WallCADFilter(),
                Shared.Lang.T("กรุณาคลิกเลือกกรอบ CAD (DWG หรือ DXF)", "Please select CAD frame (DWG or DXF)")
            );

            cadInstance = doc.GetElement(pickedRef.ElementId) as ImportInstance;
            CadLevelId = QUANOVIO.Shared.CadUnits.LevelOf(cadInstance);

            if (cadInstance != null)
            {
                var path = GetCadFilePath();
                // The display name falls back to the import's category name, then to "N/A", when
                // no file path is found.
                SelectedCADFileName = string.IsNullOrEmpty(path) ? (cadInstance.Category?.Name ?? "N/A") : Path.GetFileName(path);
                cadPicked?.Invoke();
            }
        }

        // =====================================================
        // วาดกำแพง (ลายเส้น + เทียบความหนา)
        // =====================================================
        private void PlaceWalls(Document doc)
        {
            // Silently does nothing until a CAD import and a level have been chosen.
            if (cadInstance == null || SelectedLevel == null) return;

            // 1) ลายเส้น + label ของ CAD
            var (cadLines, cadLabels) = ReadCadGeometry();

            // The message names LineColorIndex because only lines of that configured color are
            // read.
            if (cadLines.Count == 0)
            {
                errorCallback?.Invoke(Shared.Lang.T(
                    $"ไม่พบลายเส้น (สี index {LineColorIndex})", $"No lines found in CAD with the configured color (color index {LineColorIndex})"));
                return;
            }

            var checkedTypes = AvailableTypes.Where(t => t.IsChecked).ToList();
            // WallType.Width is in feet, and multiplying by 304.8 gives millimetres, so 0.656 ft
            // becomes about 200 mm. Zero widths are dropped, and Distinct makes two types of equal
            // width give one thickness.
            var thicknesses = checkedTypes
                .Select(t => t.RevitType.Width * 304.8)
                .Where(d => d > 0)
                .Distinct().ToList();

            // 2) จับคู่เส้นตามความหนา wall type ที่เลือก
            var segments = PairParallelLines(cadLines, thicknesses, ThicknessToleranceMm);
            if (segments.Count == 0)
            {
                errorCallback?.Invoke(Shared.Lang.T("ไม่มีเส้นที่ตรงกับความหนาของ wall type ที่เลือก", "No lines match the selected wall type thickness"));
                return;
            }

            // NameFilter is filled from the nearest label first, then AssignLabelsByThickness
            // runs. Analyze then receives a resolver that maps each segment's label to a checked
            // type's Id, so labels must be assigned before this call.
            foreach (var segment in segments)
                segment.NameFilter = FindNearestText(segment, cadLabels, MaxLabelDistanceMm);
            AssignLabelsByThickness(segments, cadLabels, MaxLabelDistanceMm);
            segments = Analyze(segments, s => checkedTypes.FirstOrDefault(t => NamesEqual(t.Name, s.NameFilter))?.RevitType?.Id);

            Transform tr = cadInstance.GetTransform();
            // Segments shorter than 100 mm after the transform are skipped.
            double minLength = MmToInternalUnits(100);

            // TopLevel สูงกว่าชั้นที่วาด → ความสูง = TopLevel - ชั้นที่วาด
            bool topAbove = TopLevel != null && TopLevel.Elevation > SelectedLevel.Elevation;
            // When TopLevel is above the drawing level, the height is the elevation difference;
            // for example, levels at 0 and 3000 mm give 3000 mm. Otherwise WallHeightMm is used,
            // which also covers a TopLevel at or below the drawing level.
            double height = topAbove ? (TopLevel.Elevation - SelectedLevel.Elevation) : MmToInternalUnits(WallHeightMm);

            // เตรียมข้อมูลก่อน — เพื่อตรวจ overlap กับกำแพงที่มีอยู่
            var pending = new List<PendingWall>();
            var skippedReasons = new Dictionary<string, int>();

            foreach (var segment in segments)
            {
                WallType selectedType = null;
                if (!string.IsNullOrEmpty(segment.NameFilter))
                {
                    selectedType = checkedTypes
                        .FirstOrDefault(t => NamesEqual(t.Name, segment.NameFilter))?.RevitType;
                }
                // Segments with no label, or whose label matches no checked type, are counted and
                // not drawn.
                if (selectedType == null) { IncrementCount(skippedReasons, Shared.Lang.T("ไม่พบ wall type", "Wall type not found")); continue; }

                // Segment coordinates are in millimetres in CAD space. They are converted to
                // internal units, moved by the import's transform, and then flattened onto the
                // level's elevation.
                XYZ start = tr.OfPoint(new XYZ(MmToInternalUnits(segment.X1), MmToInternalUnits(segment.Y1), 0));
                XYZ end = tr.OfPoint(new XYZ(MmToInternalUnits(segment.X2), MmToInternalUnits(segment.Y2), 0));
                start = new XYZ(start.X, start.Y, SelectedLevel.Elevation);
                end = new XYZ(end.X, end.Y, SelectedLevel.Elevation);

                if (start.DistanceTo(end) < minLength) { IncrementCount(skippedReasons, Shared.Lang.T("สี่เหลี่ยมเล็กผิดปกติ", "Unusually small rectangle")); continue; }

                pending.Add(new PendingWall
                {
                    startPoint = start,
                    endPoint = end,
                    wallType = selectedType,
                    label = selectedType.Name,
                    segment = segment
                });
            }

            // กำแพงที่มีอยู่ในเอกสาร
            var existingWalls = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Select(w => (Id: w.Id, Curve: (w.Location as LocationCurve)?.Curve, Width: w.Width))
                .Where(x => x.Curve != null)
                .ToList();

            // Each pending wall collects the Ids of every existing wall it overlaps. A non-empty
            // elementIds marks it as a duplicate for the dialog and the transaction loop.
            foreach (var p in pending)
            {
                foreach (var existing in existingWalls)
                {
                    double typeWidth = p.wallType != null ? p.wallType.Width : 0;
                    // Uses the narrower width when both widths are positive, otherwise whichever
                    // one is positive.
                    double width = typeWidth > 0 && existing.Width > 0 ? Math.Min(typeWidth, existing.Width) : Math.Max(typeWidth, existing.Width);
                    // The match tolerance is 40% of that width, clamped to 10–150 mm. For example,
                    // 200 mm against 100 mm gives 40 mm, 500 mm gives 150 mm, and 20 mm gives 10
                    // mm. When both widths are zero, 150 mm is used.
                    double tolerance = width > 0 ? Math.Min(MmToInternalUnits(150), Math.Max(MmToInternalUnits(10), width * 0.4)) : MmToInternalUnits(150);
                    XYZ e0 = existing.Curve.GetEndPoint(0);
                    XYZ e1 = existing.Curve.GetEndPoint(1);
                    bool sameDirection = p.startPoint.DistanceTo(e0) <= tolerance && p.endPoint.DistanceTo(e1) <= tolerance;
                    bool reversed = p.startPoint.DistanceTo(e1) <= tolerance && p.endPoint.DistanceTo(e0) <= tolerance;
                    // A wall counts as overlapping if its endpoints match within tolerance in
                    // either direction, or if it lies in the corridor test along the new segment.
                    if (sameDirection || reversed || IsInSegmentCorridor(p.startPoint, p.endPoint, e0, e1, tolerance))
                        p.elementIds.Add(existing.Id);
                }
            }

            int duplicates = pending.Count(p => p.elementIds.Count > 0);
            // The default Modified applies when there are no duplicates, and then every pending
            // wall is reported as New.
            OverwriteChoice choice = OverwriteChoice.Modified;
            if (duplicates > 0)
            {
                choice = AskPlacementMode(duplicates);
                if (choice == OverwriteChoice.Unchanged)
                {
                    PlacedRows = new List<QUANOVIO.Column.ColumnResultRow>();
                    SkippedRows = new List<QUANOVIO.Column.ColumnResultRow>();
                    PlacementSummary = Shared.Lang.T("ยกเลิกการวาดกำแพง", "Wall placement cancelled");
                    placementCompleted?.Invoke(PlacementSummary);
                    return;
                }
            }

            var placedItems = new List<Tuple<string, string, string>>();
            int placedNew = 0, placedAnyway = 0, replaced = 0;

            // All deletions and creations share one transaction, and TxCheck.CommitOrThrow commits
            // it at the end.
            using (Transaction t = new Transaction(doc, "Auto Wall"))
            {
                t.Start();

                foreach (var p in pending)
                {
                    bool hasDuplicate = p.elementIds.Count > 0;
                    if (hasDuplicate && choice == OverwriteChoice.Removed)
                    {
                        IncrementCount(skippedReasons, Shared.Lang.T("ข้าม (ตำแหน่งซ้ำ)", "Skipped (duplicate position)"));
                        continue;
                    }

                    if (hasDuplicate && choice == OverwriteChoice.Added)
                    {
                        // A failed delete is counted as a skip reason, but the new wall is still
                        // created afterwards.
                        foreach (ElementId id in p.elementIds)
                        {
                            try
                            {
                                doc.Delete(id);
                            }
                            catch
                            {
                                IncrementCount(skippedReasons, Shared.Lang.T("ลบกำแพงเดิมไม่สำเร็จ", "Failed to delete existing wall"));
                            }
                        }
                    }

                    try
                    {
                        // Created with the computed height, zero offset and no flip, on
                        // SelectedLevel.
                        Wall newWall = Wall.Create(doc, Line.CreateBound(p.startPoint, p.endPoint), p.wallType.Id, SelectedLevel.Id, height, 0, false, false);
                        if (topAbove)
                            newWall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(TopLevel.Id);

                        // Each new wall stores a record of its source segment, the CAD file path,
                        // the settings and its endpoints.
                        WallRecord.SaveTo(newWall, WallRecord.Create(p.segment, GetCadFilePath(), 0, CaptureSettings(checkedTypes), p.startPoint, p.endPoint, p.wallType));

                        string status = hasDuplicate && choice == OverwriteChoice.Added
                            ? Shared.Lang.T("แทนที่", "Overwritten")
                            : hasDuplicate
                                ? Shared.Lang.T("วางซ้อน", "Placed anyway")
                                : Shared.Lang.T("ใหม่", "New");
                        // The counters compare against the same localized strings used to build
                        // status, so both must stay in step.
                        if (status == Shared.Lang.T("แทนที่", "Overwritten"))
                            replaced++;
                        else if (status == Shared.Lang.T("วางซ้อน", "Placed anyway"))
                            placedAnyway++;
                        else
                            placedNew++;

                        string size = QUANOVIO.Shared.ProjUnits.Len(p.wallType.Width, true);
                        placedItems.Add(Tuple.Create(p.label, size, status));
                    }
                    catch (Exception ex)
                    {
                        // A creation failure does not stop the loop or roll back the transaction.
                        // The exception message is part of the key, so each distinct message
                        // becomes its own skipped row.
                        IncrementCount(skippedReasons, Shared.Lang.T("สร้างกำแพงไม่สำเร็จ: ", "Wall creation failed: ") + ex.Message);
                    }
                }

                TxCheck.CommitOrThrow(t);
            }

            // Rows are grouped by label, size and status; for example, three new walls of one type
            // with the same width become one row with Count 3.
            PlacedRows = placedItems
                .GroupBy(x => (x.Item1, x.Item2, x.Item3))
                .Select(g => new QUANOVIO.Column.ColumnResultRow
                {
                    Text = g.Key.Item1,
                    SizeText = g.Key.Item2,
                    Status = g.Key.Item3,
                    Count = g.Count()
                })
                .OrderBy(r => r.Text)
                .ToList();

            // Skipped reasons are listed with the most frequent first.
            SkippedRows = skippedReasons
                .Select(kv => new QUANOVIO.Column.ColumnResultRow
                {
                    Text = kv.Key,
                    Count = kv.Value
                })
                .OrderByDescending(r => r.Count)
                .ToList();

            // The total includes skips from both the preparation loop and the transaction loop.
            int skipped = skippedReasons.Values.Sum();

            string summary = $"ใหม่ {placedNew}, แทนที่ {replaced}, วางซ้อน {placedAnyway}, ข้าม {skipped}";
            PlacementSummary = Shared.Lang.T(summary,
                $"New {placedNew}, overwritten {replaced}, placed anyway {placedAnyway}, skipped {skipped}");
            placementCompleted?.Invoke(PlacementSummary);
        }

        // =====================================================
        // วาดกำแพงตามลายเส้น
        // =====================================================
        private void PlaceArchWalls(Document doc)
        {
            // Same preconditions as PlaceWalls: without a CAD import and a level it returns
            // silently.
            if (cadInstance == null || SelectedLevel == null) return;

            var checkedTypes = AvailableTypes.Where(t => t.IsChecked).ToList();
            AnalysisResult result = Analyze(checkedTypes, null);
            // A non-null groupName from Analyze is treated as an error message and stops placement
            // before any report is written.
            if (result.groupName != null)
            {
                errorCallback?.Invoke(result.groupName);
                return;
            }

            // The report is written from the analysis result before placement, and placement then
            // uses the same segments and type counts.
            WriteReport(result.walls, result.secondaryWalls, result.tertiaryWalls, result.texts, result.uniqueTexts,
                result.indexSet, result.segments, checkedTypes, result.distances, result.typeCounts);
            PlaceWalls(doc, result.segments, checkedTypes, result.typeCounts);
        }
    }
}

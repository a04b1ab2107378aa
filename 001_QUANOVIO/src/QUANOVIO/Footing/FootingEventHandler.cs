/*
 * Places structural footings in Revit from labelled outlines in a linked CAD drawing, and runs as
 * an external event. A UI sets Action and the selection properties, then raises the event. Execute
 * dispatches on Action and reports back through the DataLoaded, TypesLoaded, CADPicked,
 * PlacementCompleted and ErrorOccurred events. The usual order is LoadData to fill Families and
 * Levels, LoadTypes for the chosen family, PickCAD to record the linked file and its transform,
 * then PlaceFootings. PlaceFootings reads candidates through the shared Column handler, matches
 * each to a ticked type by size, checks for footings already near each point, asks how to treat
 * them, and creates instances in one transaction. Revision compare and apply are handed to that
 * same Column handler with the same picked CAD.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using ACadSharp.IO;
using App.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ACadSharpMath = CSMath.XYZ;
using RevitTransform = Autodesk.Revit.DB.Transform;

namespace QUANOVIO.Footing
{
    /// <summary>
    /// Keeps state across separate external-event runs: each run reads the properties the UI set
    /// before raising the event, and leaves its results in the read-only lists for the UI to read
    /// once the matching event fires.
    /// </summary>
    public class FootingEventHandler : IExternalEventHandler
    {
        public UIApplication UIApplication { get; set; }

        public FootingAction Action { get; set; }

        public Family SelectedFamily { get; set; }

        public Level SelectedLevel { get; set; }

        /// <summary>
        /// CAD colour index that marks label text (7 by default). It is passed with FootingColor to
        /// the candidate reader, so labels and outlines are told apart only by colour.
        /// </summary>
        public short TextColor { get; set; } = 7;

        /// <summary>
        /// CAD colour index that marks footing outline geometry, 2 by default.
        /// </summary>
        public short FootingColor { get; set; } = 2;

        /// <summary>
        /// Only these ticked types are tried during matching. A null or empty list stops
        /// PlaceFootings before the CAD file is read.
        /// </summary>
        public List<FamilySymbol> SelectedTypes { get; set; } = new List<FamilySymbol>();

        public List<Family> Families { get; private set; } = new List<Family>();

        public List<Level> Levels { get; private set; } = new List<Level>();

        /// <summary>
        /// Rebuilt on each LoadTypes run; the old list is read first so that ticks carry over when
        /// the same family is reloaded.
        /// </summary>
        public List<Column.TypeItem> AvailableTypes { get; private set; } = new List<Column.TypeItem>();

        /// <summary>
        /// Result rows from the last placement, grouped by label, size, type and status with a
        /// count per group.
        /// </summary>
        public List<Column.ColumnResultRow> PlacedRows { get; private set; } = new List<Column.ColumnResultRow>();

        /// <summary>
        /// Reasons blocks were not placed in the last run, one row per distinct message with how
        /// often it occurred.
        /// </summary>
        public List<Column.ColumnResultRow> SkippedRows { get; private set; } = new List<Column.ColumnResultRow>();

        public string PlacementSummary { get; private set; } = "";

        public string SelectedCADFileName { get; private set; } = "";

        public bool HasSelectedCAD { get { return SelectedCad != null; } }

        /// <summary>
        /// Relative tolerance used by Matches2Sizes: 0.05 accepts a parameter within 5% of the
        /// drawn size, so a drawn 1200 mm accepts anything from 1140 to 1260 mm.
        /// </summary>
        private const double TypeMatchTolerance = 0.05;

        /// <summary>
        /// Set only by a successful pick and replaced by the next one. PlaceFootings refuses to run
        /// while it is null.
        /// </summary>
        private LinkedFileInfo selectedCad;

        /// <summary>
        /// Shared Column handler aimed at footings. Placement uses it to read CAD candidates and
        /// set the CAD unit scale, and the two revision actions run through it.
        /// </summary>
        private readonly Column.ColumnEventHandler revision = new Column.ColumnEventHandler
        {
            Target = Column.PointTarget.Footing
        };

        public Column.ColumnEventHandler Revision
        {
            get { return revision; }
        }

        internal LinkedFileInfo SelectedCad { get { return selectedCad; } }

        /// <summary>
        /// Level of the picked import instance as given by CadUnits.LevelOf; it stays
        /// InvalidElementId until a pick succeeds.
        /// </summary>
        private ElementId cadLevelId = ElementId.InvalidElementId;

        /// <summary>
        /// Id of the family whose types fill AvailableTypes. It is passed with the current family
        /// id to TypeReload.CheckedNames when the list is rebuilt.
        /// </summary>
        private ElementId typesFamilyId;

        public event Action DataLoaded;

        public event Action TypesLoaded;

        public event Action CADPicked;

        public ElementId CadLevelId
        {
            get { return cadLevelId; }
            private set { cadLevelId = value; }
        }

        public event Action<string> PlacementCompleted;

        public event Action<string> ErrorOccurred;

        /// <summary>
        /// Revit calls this on its API thread. Any exception that escapes an action becomes an
        /// ErrorOccurred message, and an exception thrown by a subscriber is swallowed so none
        /// reaches Revit.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                ExecuteAction(app);
            }
            catch (Exception ex)
            {
                try { ErrorOccurred?.Invoke(ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Stores the app first so the UIApplication property reflects the current call, then
        /// dispatches on Action. An Action outside the listed cases does nothing and raises no
        /// event.
        /// </summary>
        private void ExecuteAction(UIApplication app)
        {
            UIApplication = app;
            UIDocument uiDoc = app.ActiveUIDocument;
            // Without an open document no action can run, so the error is raised and nothing else
            // happens.
            if (uiDoc == null)
            {
                ErrorOccurred?.Invoke(QUANOVIO.Shared.Lang.T("Dokumen tidak aktif.", "No active document."));
                return;
            }

            Document doc = uiDoc.Document;

            switch (Action)
            {
                case FootingAction.LoadData:
                    LoadFamilies(doc);
                    break;
                case FootingAction.LoadTypes:
                    LoadTypes(doc);
                    break;
                case FootingAction.PickCAD:
                    PickCADFromDrawing(uiDoc);
                    break;
                case FootingAction.PlaceFootings:
                    PlaceFootingsFromCAD(doc);
                    break;
                case FootingAction.CompareRevision:
                    // Compares revisions of the picked drawing against the model. selectedCad is
                    // passed as it stands, including null when nothing has been picked yet.
                    Revision.MatchRevisions(doc, selectedCad, RevisionSide.Primary, null);
                    break;
                case FootingAction.ApplyRevision:
                    Revision.RunApply(doc);
                    break;
            }
        }

        public string GetName()
        {
            return "Footing External Event Handler";
        }

        /// <summary>
        /// Collects every family in the Structural Foundation category, ordered by name with the
        /// natural comparer, and every level ordered by elevation, then raises DataLoaded. Each
        /// list is replaced only after its own query finishes. A failure raises ErrorOccurred
        /// instead of DataLoaded.
        /// </summary>
        private void LoadFamilies(Document doc)
        {
            try
            {
                Families = new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .Where(f => f.FamilyCategoryId.Value == (long)BuiltInCategory.OST_StructuralFoundation)
                    .OrderBy(f => f.Name, QUANOVIO.Column.NaturalStringComparer.Instance)
                    .ToList();

                Levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                DataLoaded?.Invoke();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(QUANOVIO.Shared.Lang.T("Gagal memuat data family: " + ex.Message, "Failed to load family data: " + ex.Message));
            }
        }

        private void LoadTypes(Document doc)
        {
            try
            {
                // With no family chosen the type list is emptied and TypesLoaded still fires, so
                // the UI can clear its display.
                if (SelectedFamily == null)
                {
                    AvailableTypes = new List<Column.TypeItem>();
                    TypesLoaded?.Invoke();
                    return;
                }

                // Ticked names are read from the old list before it is replaced. Matching by name
                // lets a ticked type stay ticked after a reload.
                var checkedNames = QUANOVIO.Shared.TypeReload.CheckedNames(
                    AvailableTypes, typesFamilyId, SelectedFamily.Id,
                    i => i.IsChecked, i => i.Symbol);
                // Recorded only after the old ticks are read, so the next reload compares against
                // this family.
                typesFamilyId = SelectedFamily.Id;

                // The as-cast yields null for any id that is not a FamilySymbol, and the Where
                // drops those entries before sorting.
                AvailableTypes = SelectedFamily.GetFamilySymbolIds()
                    .Select(id => doc.GetElement(id) as FamilySymbol)
                    .Where(s => s != null)
                    .OrderBy(s => s.Name, Column.NaturalStringComparer.Instance)
                    .Select(s => new Column.TypeItem
                    {
                        Symbol = s,
                        IsChecked = checkedNames.Contains(s.Name),
                    })
                    .ToList();

                TypesLoaded?.Invoke();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(QUANOVIO.Shared.Lang.T("Gagal memuat tipe family: " + ex.Message, "Failed to load family types: " + ex.Message));
            }
        }

        /// <summary>
        /// Lets the user click any element of a linked drawing and stores its file path, transform
        /// and type id in selectedCad, along with its level and file name. CADPicked fires once per
        /// call: inside the try on success, or in finally for every other outcome, including an
        /// early return, a cancel or an error.
        /// </summary>
        private void PickCADFromDrawing(UIDocument uiDoc)
        {
            bool pickDone = false;
            try
            {
                // Only the count is used. When nothing is linked, the user gets a clear message
                // and the pick prompt never opens.
                var cadCount = GetAvailableCADs(uiDoc.Document).Count;
                if (cadCount == 0)
                {
                    ErrorOccurred?.Invoke(QUANOVIO.Shared.Lang.T("Tidak ada file CAD yang di-link dalam model. Silakan link file DWG terlebih dahulu.", "No linked CAD files in the model. Please link a DWG first."));
                    return;
                }

                var reference = uiDoc.Selection.PickObject(
                    Autodesk.Revit.UI.Selection.ObjectType.Element,
                    new Column.CADSelectionFilter(),
                    QUANOVIO.Shared.Lang.T("Pilih bagian manapun dari CAD drawing", "Select any part of the CAD drawing"));

                // A null reference ends the call here, and finally still raises CADPicked.
                if (reference == null) return;

                var importInstance = uiDoc.Document.GetElement(reference) as ImportInstance;
                if (importInstance != null)
                {
                    var typeElement = uiDoc.Document.GetElement(importInstance.GetTypeId());
                    var cadType = typeElement as CADLinkType;

                    // An import that does not refer to an external file is rejected, because
                    // placement reopens the drawing from its path on disk.
                    if (cadType != null && cadType.IsExternalFileReference())
                    {
                        var modelPath = cadType.GetExternalFileReference().GetAbsolutePath();
                        var filePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);

                        // This replaces any previous selection only on success. The transform is
                        // applied later to each outline centre once that centre has been converted
                        // to feet.
                        selectedCad = new LinkedFileInfo
                        {
                            FilePath = filePath,
                            Transform = importInstance.GetTransform(),
                            TypeId = importInstance.GetTypeId()
                        };
                        CadLevelId = QUANOVIO.Shared.CadUnits.LevelOf(importInstance);
                        SelectedCADFileName = Path.GetFileName(filePath);
                        pickDone = true;
                        CADPicked?.Invoke();
                    }
                    else
                    {
                        ErrorOccurred?.Invoke(QUANOVIO.Shared.Lang.T("CAD yang dipilih tidak terkait dengan file eksternal. Silakan pilih CAD yang ter-link.", "Selected CAD is not linked to an external file. Please select a linked CAD."));
                    }
                }
                else
                {
                    ErrorOccurred?.Invoke(QUANOVIO.Shared.Lang.T("Objek yang dipilih bukan CAD import. Silakan pilih bagian dari CAD drawing.", "Selected object is not a CAD import. Please select part of a CAD drawing."));
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(QUANOVIO.Shared.Lang.T("Gagal memilih CAD: " + ex.Message, "Failed to pick CAD: " + ex.Message));
            }
            finally
            {
                // Also fire when the pick was cancelled or failed so the UI can refresh its state.
                if (!pickDone)
                {
                    CADPicked?.Invoke();
                }
            }
        }

        // Every linked DWG ImportInstance that resolves to an external file.
        private List<LinkedFileInfo> GetAvailableCADs(Document doc)
        {
            // Any exception ends the scan silently and returns the entries gathered so far. TypeId
            // is not filled in here.
            var cads = new List<LinkedFileInfo>();
            try
            {
                var collector = new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance));

                foreach (ImportInstance import in collector)
                {
                    var typeElement = doc.GetElement(import.GetTypeId());
                    var cadType = typeElement as CADLinkType;

                    if (cadType != null && cadType.IsExternalFileReference())
                    {
                        var extRef = cadType.GetExternalFileReference();
                        var modelPath = extRef.GetAbsolutePath();
                        var filePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);

                        cads.Add(new LinkedFileInfo
                        {
                            FilePath = filePath,
                            Transform = import.GetTransform()
                        });
                    }
                }
            }
            catch { }
            return cads;
        }

        /// <summary>
        /// Opens the file with ACadSharp, as DWG when the extension is .dwg in any case and as DXF
        /// otherwise, and sorts top-level entities into labels and outline segments through
        /// ProcessCADEntity. It then writes a diagnostic summary into DefaultLabel. A read or parse
        /// failure is swallowed, so the summary reports only what was gathered before it.
        /// </summary>
        private ExportData ExtractLinesFromCAD(string filePath, short textColorIndex, short footingColorIndex)
        {
            var result = new ExportData();
            // Counts top-level entities per colour index; -1 marks an entity whose colour could
            // not be read.
            var colorFilterTelemetry = new Dictionary<short, int>();
            int totalEntities = 0;
            int insertCount = 0;

            try
            {
                ACadSharp.CadDocument cadDoc;
                // FileShare.ReadWrite allows the file to be read while another program still holds
                // it open for writing.
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    cadDoc = filePath.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
                        ? DwgReader.Read(stream, null)
                        : DxfReader.Read(stream, null);
                }

                foreach (var entity in cadDoc.Entities)
                {
                    totalEntities++;
                    if (entity is Insert) insertCount++;

                    short entityColor = -1;
                    try { entityColor = entity.Color.Index; } catch { }
                    colorFilterTelemetry[entityColor] = colorFilterTelemetry.TryGetValue(entityColor, out int c) ? c + 1 : 1;

                    ProcessCADEntity(entity, result, textColorIndex, footingColorIndex, null);
                }
            }
            catch (Exception)
            {
                // Skip CAD files that can't be read
            }

            // The ten most frequent colour indices, each with its count, are listed so the user
            // can choose the right indices when a match count is zero.
            var topColors = string.Join(", ", colorFilterTelemetry
                .OrderByDescending(kv => kv.Value)
                .Take(10)
                .Select(kv => QUANOVIO.Shared.Lang.T(
                    $"#{kv.Key}x{kv.Value}",
                    $"color#{kv.Key}x{kv.Value}")));
            result.DefaultLabel =
                QUANOVIO.Shared.Lang.T(
                    $"CAD read: entities={totalEntities}, inserts={insertCount}, ",
                    $"CAD read: entities={totalEntities}, inserts={insertCount}, ") +
                QUANOVIO.Shared.Lang.T(
                    $"textColor={textColorIndex}: textMatches={result.Elements.Count}, ",
                    $"textColor={textColorIndex}: textMatches={result.Elements.Count}, ") +
                QUANOVIO.Shared.Lang.T(
                    $"footingColor={footingColorIndex}: footingSegments={result.Polylines.Count}.",
                    $"footingColor={footingColorIndex}: footingSegments={result.Polylines.Count}.") +
                QUANOVIO.Shared.Lang.T(
                    " Colors top: " + topColors + ".",
                    " Colors top: " + topColors + ".") +
                QUANOVIO.Shared.Lang.T(
                    " Periksa indeks warna bila jumlahnya nol.",
                    " Check the color index if a count is zero.") +
                QUANOVIO.Shared.Lang.T(
                    " Entitas di dalam blok ikut dihitung.",
                    " Entities inside blocks are included.");
            return result;
        }

        /// <summary>
        /// Walks one entity recursively. An Insert is expanded into its block's entities with a
        /// composed transform. Text or MText in the text colour becomes a label, and a polyline or
        /// line in the footing colour becomes a segment. Inside a block, every child is classified
        /// by the colour of the outermost insert, never by its own colour.
        /// </summary>
        private void ProcessCADEntity(ACadSharp.Entities.Entity entity, ExportData result, short textColorIndex, short footingColorIndex, short? inheritedEntityColor = null, Func<XYZ, XYZ> transform = null)
        {
            // Hidden is told whether the entity sits inside a block. A hidden insert drops its
            // whole block.
            if (entity == null || QUANOVIO.Shared.CadLayers.Hidden(entity, inheritedEntityColor.HasValue)) return;
            if (entity is Insert insert)
            {
                // Only the outermost insert reads its own colour; nested inserts pass the
                // inherited value down unchanged.
                var insertColor = inheritedEntityColor ?? GetACadSharpEntityColor(insert);
                var combinedTransform = BuildInsertTransform(insert, transform);
                try
                {
                    var block = insert.Block;
                    if (block != null)
                    {
                        foreach (var child in block.Entities)
                        {
                            ProcessCADEntity(child, result, textColorIndex, footingColorIndex, insertColor, combinedTransform);
                        }
                    }
                }
                catch
                {
                    // Some inserts can have missing block definitions; skip safely.
                }
                // An insert is never itself turned into a label or a segment.
                return;
            }

            var entityColor = inheritedEntityColor ?? GetACadSharpEntityColor(entity);
            // Top-level entities have no transform and keep their drawing coordinates.
            System.Func<XYZ, XYZ> safeT = p => transform != null ? transform(p) : p;

            // When the two colour indices are equal, text still becomes a label and every other
            // entity is then tested as outline geometry.
            if (entityColor == textColorIndex)
            {
                if (entity is ACadSharp.Entities.TextEntity text)
                {
                    result.Elements.Add(new LabelInfo
                    {
                        Text = text.Value,
                        CenterPoint = safeT(GetBestTextPoint(text))
                    });
                    return;
                }
                if (entity is ACadSharp.Entities.MText mtext)
                {
                    result.Elements.Add(new LabelInfo
                    {
                        Text = mtext.Value,
                        CenterPoint = safeT(GetBestMTextPoint(mtext))
                    });
                    return;
                }
            }

            if (entityColor == footingColorIndex)
            {
                // Polyline3D keeps each vertex's Z, while the 2D kinds and Line are flattened to Z
                // 0 before the transform is applied.
                if (entity is Polyline3D polyline3D)
                {
                    var points = polyline3D.Vertices.Select(v => safeT(new XYZ(v.Location.X, v.Location.Y, v.Location.Z))).ToList();
                    // A polyline with fewer than two vertices falls through and adds nothing.
                    if (points.Count >= 2)
                    {
                        result.Polylines.Add(new PolylineData { Points = points });
                        return;
                    }
                }
                else if (entity is LwPolyline lwPolyline)
                {
                    var points = lwPolyline.Vertices.Select(v => safeT(new XYZ(v.Location.X, v.Location.Y, 0))).ToList();
                    if (points.Count >= 2)
                    {
                        result.Polylines.Add(new PolylineData { Points = points });
                        return;
                    }
                }
                else if (entity is ACadSharp.Entities.Polyline2D polyline2D)
                {
                    var points = polyline2D.Vertices.Select(v => safeT(new XYZ(v.Location.X, v.Location.Y, 0))).ToList();
                    if (points.Count >= 2)
                    {
                        result.Polylines.Add(new PolylineData { Points = points });
                        return;
                    }
                }
                else if (entity is ACadSharp.Entities.Line line)
                {
                    var pt1 = safeT(new XYZ(line.StartPoint.X, line.StartPoint.Y, 0));
                    var pt2 = safeT(new XYZ(line.EndPoint.X, line.EndPoint.Y, 0));
                    var points = new List<XYZ> { pt1, pt2 };
                    result.Polylines.Add(new PolylineData { Points = points });
                }
            }
        }

        // Builds the model<-INSERT transform: P -> Rz(rotation) * Scale * (P - BasePoint) + InsertionPoint.
        private Func<XYZ, XYZ> BuildInsertTransform(Insert insert, Func<XYZ, XYZ> inner)
        {
            // The defaults give the identity mapping, and any property that throws keeps its
            // default value.
            double ix = 0, iy = 0, iz = 0;
            double sx = 1, sy = 1, sz = 1;
            double rot = 0;
            double bx = 0, by = 0, bz = 0;
            try { ix = insert.InsertPoint.X; iy = insert.InsertPoint.Y; iz = insert.InsertPoint.Z; } catch { }
            try { sx = insert.XScale; sy = insert.YScale; sz = insert.ZScale; } catch { }
            try { rot = insert.Rotation; } catch { }
            try { var bp = insert.Block.BlockEntity.BasePoint; bx = bp.X; by = bp.Y; bz = bp.Z; } catch { }

            // A zero scale would collapse the block to a point, so it is replaced by 1. A negative
            // scale passes through unchanged and mirrors the block.
            if (sx == 0) sx = 1;
            if (sy == 0) sy = 1;
            if (sz == 0) sz = 1;

            // Math.Cos and Math.Sin take radians, so insert.Rotation is used as a radian angle.
            double cos = Math.Cos(rot), sin = Math.Sin(rot);

            // Worked example: base point (10,0), scale 2, rotation π/2 and insertion point
            // (100,100). The point (11,0) gives local (2,0), rotates to (0,2) and lands at
            // (100,102). Z is scaled and shifted but never rotated.
            Func<XYZ, XYZ> own = p =>
            {
                double lx = (p.X - bx) * sx, ly = (p.Y - by) * sy, lz = (p.Z - bz) * sz;
                return new XYZ(lx * cos - ly * sin + ix, lx * sin + ly * cos + iy, lz + iz);
            };

            // The block's own mapping runs first and the parent's after it, so nested blocks
            // resolve from the innermost outward.
            return inner != null ? p => inner(own(p)) : own;
        }

        /// <summary>
        /// Pairs each label with the segments whose vertex mean lies within a search radius of it,
        /// and turns their combined bounding box into a ColumnMetrics. The radius is 0.7 times the
        /// distance to the nearest other label, so labels 2000 apart search within 1400. A lone
        /// label searches within 5000. Each label is compared with every other label, so the cost
        /// grows with the square of the label count.
        /// </summary>
        private List<ColumnMetrics> AnalyzeBlocks(List<LabelInfo> textEntities, List<PolylineData> lineSegments)
        {
            var entries = new List<ColumnMetrics>();

            foreach (var text in textEntities)
            {
                double minDistance = double.MaxValue;
                foreach (var other in textEntities)
                {
                    // This compares references, so two labels at the same point still measure a
                    // distance of 0 to each other.
                    if (other == text) continue;
                    double d = Distance(text.CenterPoint, other.CenterPoint);
                    if (d < minDistance) minDistance = d;
                }

                double radius = minDistance == double.MaxValue
                    ? 5000.0
                    : minDistance * 0.7;

                var boundaryPoints = new List<XYZ>();
                foreach (var seg in lineSegments)
                {
                    // A segment's position is the plain mean of its vertices, not the centre of
                    // its length or bounding box.
                    var mid = new XYZ((seg.Points.Average(p => p.X)), (seg.Points.Average(p => p.Y)), 0);
                    if (Distance(text.CenterPoint, mid) <= radius)
                    {
                        boundaryPoints.AddRange(seg.Points);
                    }
                }

                var entry = new ColumnMetrics { Anchor = text };
                // With fewer than two points the entry keeps only its Anchor; the size, centre and
                // HasSize fields are not set.
                if (boundaryPoints.Count >= 2)
                {
                    double minX = boundaryPoints.Min(p => p.X);
                    double maxX = boundaryPoints.Max(p => p.X);
                    double minY = boundaryPoints.Min(p => p.Y);
                    double maxY = boundaryPoints.Max(p => p.Y);
                    double widthFt = maxX - minX;
                    double heightFt = maxY - minY;
                    // Each span below 10 is multiplied by 304.8, so a span of 1.2 becomes 365.76.
                    // Spans of 10 or more are kept as measured.
                    if (widthFt < 10) widthFt *= 304.8;
                    if (heightFt < 10) heightFt *= 304.8;
                    // Width receives the box width (X span) and Depth the box height (Y span).
                    // CenterX and CenterY receive the box centre X and Y. HasSize is true only
                    // when both spans exceed 1.0.
                    entry.Width = widthFt;
                    entry.Depth = heightFt;
                    entry.CenterX = (minX + maxX) / 2.0;
                    entry.CenterY = (minY + maxY) / 2.0;
                    entry.HasSize = (widthFt > 1.0 && heightFt > 1.0);
                }

                entries.Add(entry);
            }

            return entries;
        }

        /// <summary>
        /// Chooses a type for one label. The candidates are the given types whose normalised name
        /// contains the normalised label as a whole token. The first candidate whose length
        /// parameters fit width by height wins. Failing that, the first that fits height by width
        /// wins and is flagged Mirrored. With allowTypeOnlyMatch, the first name match is used even
        /// without a size fit, and Description records the drawn size. Otherwise Symbol stays null
        /// and Message explains why.
        /// </summary>
        private SymbolMatch TryFindTypeBySizePairOnly(string textValue, double width, double height, List<FamilySymbol> availableTypes, bool allowTypeOnlyMatch = false)
        {
            var result = new SymbolMatch();
            if (availableTypes == null || availableTypes.Count == 0)
            {
                result.Message = QUANOVIO.Shared.Lang.T("Tidak ada tipe terpilih untuk pencocokan.", "No type selected for matching.");
                return result;
            }

            string normalizedText = NormalizeSizeText(textValue);
            // Example: label "F1" matches type "F1-1200X1200" because a '-' follows it, but not
            // type "F10", because a digit follows it.
            var prefixMatches = availableTypes.Where(s => HasTextPrefix(NormalizeSizeText(s.Name), normalizedText)).ToList();
            if (prefixMatches.Count == 0)
            {
                result.Message = QUANOVIO.Shared.Lang.T($"Tipe {textValue} belum dimuat. Tambahkan family kemudian pilih ulang tipe.", $"Type not loaded, add a family then pick the type again: '{textValue}'");
                return result;
            }

            var hostLengthParam = new List<FamilySymbol>();
            var centerLengthParam = new List<FamilySymbol>();

            foreach (var symbol in prefixMatches)
            {
                var sizes = GetLengthParameterSizesMm(symbol);
                // A symbol lands in at most one list. The winner is the first in SelectedTypes
                // order, not the closest fit.
                if (Matches2Sizes(sizes, width, height)) hostLengthParam.Add(symbol);
                else if (Matches2Sizes(sizes, height, width)) centerLengthParam.Add(symbol);
            }

            if (hostLengthParam.Count > 0)
            {
                result.Symbol = hostLengthParam[0];
                result.Mirrored = false;
                return result;
            }

            if (centerLengthParam.Count > 0)
            {
                result.Symbol = centerLengthParam[0];
                result.Mirrored = true;
                return result;
            }

            if (allowTypeOnlyMatch)
            {
                result.Symbol = prefixMatches[0];
                result.Description = $"{QUANOVIO.Shared.ProjUnits.LenMm(width, false)}x{QUANOVIO.Shared.ProjUnits.LenMm(height, false)} -> {prefixMatches[0].Name}";
                return result;
            }

            result.Message = QUANOVIO.Shared.Lang.T(
                $"'{textValue}' {QUANOVIO.Shared.ProjUnits.LenMm(width, false)}x{QUANOVIO.Shared.ProjUnits.LenMm(height, false)} tidak cocok dengan ukuran tipe manapun yang dipilih.",
                $"Size does not match any selected type: '{textValue}' {QUANOVIO.Shared.ProjUnits.LenMm(width, false)}x{QUANOVIO.Shared.ProjUnits.LenMm(height, false)}");
            return result;
        }

        /// <summary>
        /// Collects every positive Double parameter whose spec is Length and converts it from
        /// Revit's internal feet to millimetres; 3.937 ft gives about 1200 mm. Every such parameter
        /// counts, not only width and depth.
        /// </summary>
        private List<double> GetLengthParameterSizesMm(FamilySymbol symbol)
        {
            var sizes = new List<double>();
            foreach (Parameter param in symbol.Parameters)
            {
                if (param.StorageType != StorageType.Double) continue;
                if (!IsLengthParameter(param)) continue;
                double value = param.AsDouble();
                if (value <= 0) continue;
                sizes.Add(value * 304.8);
            }
            return sizes;
        }

        private bool IsLengthParameter(Parameter param)
        {
            // A parameter whose definition cannot report a data type is treated as not a length.
            try { return param.Definition.GetDataType() == SpecTypeId.Length; }
            catch { return false; }
        }

        /// <summary>
        /// Returns true when one size is within tolerance of the width and a different size is
        /// within tolerance of the height. With sizes [1480, 600] and a drawn 1500 by 1000, the
        /// width fits at 1.3% but the height is 40% off, so the result is false. With fewer than
        /// two sizes the result is always false.
        /// </summary>
        private bool Matches2Sizes(List<double> sizes, double expectedWidth, double expectedHeight)
        {
            if (sizes == null || sizes.Count < 2) return false;

            int widthIndex = -1;
            double bestWidthDiff = double.MaxValue;
            for (int i = 0; i < sizes.Count; i++)
            {
                double diff = Math.Abs(sizes[i] - expectedWidth) / expectedWidth;
                if (diff <= TypeMatchTolerance && diff < bestWidthDiff)
                {
                    bestWidthDiff = diff;
                    widthIndex = i;
                }
            }
            if (widthIndex < 0) return false;

            for (int i = 0; i < sizes.Count; i++)
            {
                // Skipping the width's index stops one parameter from serving both sides of a
                // square footing; sizes [1200, 400] do not fit 1200 by 1200.
                if (i == widthIndex) continue;
                double diff = Math.Abs(sizes[i] - expectedHeight) / expectedHeight;
                if (diff <= TypeMatchTolerance) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the second string appears in the first as a whole token: the two are
        /// equal, the second starts the first and is followed by a non-alphanumeric character, or
        /// it sits anywhere with non-alphanumeric characters or a string end on both sides. An
        /// empty string on either side gives false.
        /// </summary>
        private static bool HasTextPrefix(string textValue, string typeName)
        {
            if (string.IsNullOrEmpty(textValue) || string.IsNullOrEmpty(typeName)) return false;
            if (textValue == typeName) return true;
            if (StartsAtBoundary(textValue, typeName)) return true;
            if (ContainsBounded(textValue, typeName)) return true;
            return false;
        }

        private static bool StartsAtBoundary(string s, string p)
        {
            if (!s.StartsWith(p, StringComparison.Ordinal)) return false;
            if (s.Length == p.Length) return true;
            return !char.IsLetterOrDigit(s[p.Length]);
        }

        private static bool ContainsBounded(string s, string p)
        {
            // Example: searching "FP-F1A/F1" for "F1" rejects the hit at index 3, which is
            // followed by 'A', then resumes one character later and accepts the hit at index 7,
            // which lies between '/' and the end.
            int idx = 0;
            while ((idx = s.IndexOf(p, idx, StringComparison.Ordinal)) >= 0)
            {
                int end = idx + p.Length;
                bool afterOk = end >= s.Length || !char.IsLetterOrDigit(s[end]);
                bool beforeOk = idx == 0 || !char.IsLetterOrDigit(s[idx - 1]);
                if (beforeOk && afterOk) return true;
                idx++;
            }
            return false;
        }

        /// <summary>
        /// Asked once for every footing that has neighbours, and the answer applies to all of them.
        /// Closing the dialog, the Cancel button and the third link all give Cancel. KeepExisting
        /// is never returned.
        /// </summary>
        private ExistingFootingChoice ShowFootingValidationDialog(int totalWarnings)
        {
            var dialog = new TaskDialog("Validation Warnings");
            dialog.MainInstruction = QUANOVIO.Shared.Lang.T($"Terdeteksi {totalWarnings} peringatan dalam blok teks", $"{totalWarnings} warning(s) detected in text blocks");
            dialog.MainContent = QUANOVIO.Shared.Lang.T("Pilih cara menangani elemen yang sudah ada di lokasi yang sama:", "Choose how to handle existing elements at the same location:");
            dialog.AllowCancellation = true;
            dialog.CommonButtons = TaskDialogCommonButtons.Cancel;
            dialog.DefaultButton = TaskDialogResult.Cancel;

            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                QUANOVIO.Shared.Lang.T("Yes - Timpa Ukuran yang Cocok", "Yes - Overlap Matching Size"),
                QUANOVIO.Shared.Lang.T("Hapus elemen yang sudah ada pada lokasi yang sama hanya jika ukurannya cocok", "Delete existing elements at the same location only when their size also matches"));
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                QUANOVIO.Shared.Lang.T("No - Lewati Blok yang Di-support", "No - Skip Supported Blocks"),
                QUANOVIO.Shared.Lang.T("Lewati blok yang sudah terdapat elemen di lokasi yang sama", "Skip blocks that already have elements at the same location"));
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3,
                QUANOVIO.Shared.Lang.T("Cancel - Menghentikan Penempatan", "Cancel - Stop Placement"),
                QUANOVIO.Shared.Lang.T("Penempatan Footing dibatalkan", "Footing placement is cancelled"));

            var result = dialog.Show();
            if (result == TaskDialogResult.CommandLink1) return ExistingFootingChoice.ReplaceExisting;
            if (result == TaskDialogResult.CommandLink2) return ExistingFootingChoice.SkipExisting;
            if (result == TaskDialogResult.CommandLink3) return ExistingFootingChoice.Cancel;
            return ExistingFootingChoice.Cancel;
        }

        /// <summary>
        /// Checks that a CAD is picked and its file exists, that at least one type is ticked and
        /// that a level is chosen. It then reads the candidates and matches each to a type, finds
        /// existing footings nearby and, if any are found, asks once how to handle them. It creates
        /// all instances in one transaction, exports type-only matches and fills the result rows
        /// before raising PlacementCompleted.
        /// </summary>
        private void PlaceFootingsFromCAD(Document doc)
        {
            try
            {
                if (selectedCad == null)
                {
                    ErrorOccurred?.Invoke(QUANOVIO.Shared.Lang.T("Tidak ada CAD yang dipilih. Ulangi pemilihan CAD.", "No CAD selected. Please re-select the CAD."));
                    return;
                }

                if (!File.Exists(selectedCad.FilePath))
                {
                    ErrorOccurred?.Invoke(QUANOVIO.Shared.Lang.T("File CAD tidak ditemukan.", "CAD file not found."));
                    return;
                }

                if (SelectedTypes == null || SelectedTypes.Count == 0)
                {
                    ErrorOccurred?.Invoke(QUANOVIO.Shared.Lang.T("Tidak ada tipe yang dipilih. Pilih minimal satu tipe.", "No type selected. Please select at least one type."));
                    return;
                }

                if (SelectedLevel == null)
                {
                    ErrorOccurred?.Invoke(QUANOVIO.Shared.Lang.T("Tidak ada level yang dipilih. Pilih level terlebih dahulu.", "No level selected. Please select a level first."));
                    return;
                }

                // The unit scale of this link type is set on the shared handler before
                // ReadCadCandidates runs.
                Revision.CadMmPerUnit = QUANOVIO.Shared.CadUnits.MmPerUnit(doc, selectedCad.TypeId);

                var cadData = Revision.ReadCadCandidates(
                    selectedCad.FilePath, TextColor, FootingColor);

                // Maps each skip or failure message to how many times it occurred; this later
                // becomes SkippedRows.
                var placedList = new List<PendingFooting>();
                var panelCounters = new Dictionary<string, int>();

                foreach (var block in cadData)
                {
                    if (!block.HasSize)
                    {
                        AddPanelItem(panelCounters, QUANOVIO.Shared.Lang.T("'" + block.Anchor.Text + "' blok tidak valid - ukuran tidak dapat ditentukan", "Invalid block, size could not be determined: '" + block.Anchor.Text + "'"));
                        continue;
                    }

                    // Matching works on upper-case text with all whitespace removed, so " f 1 " is
                    // handled as "F1".
                    var match = TryFindTypeBySizePairOnly(NormalizeSizeText(block.Anchor.Text), block.Width, block.Depth, SelectedTypes, QUANOVIO.Shared.TypeOnlyMatch.Enabled);
                    if (match.Symbol == null)
                    {
                        AddPanelItem(panelCounters, match.Message);
                        continue;
                    }

                    // CenterX and CenterY carry the outline centre, treated as CAD millimetres.
                    // Dividing by 304.8 gives feet before the link's transform maps the point into
                    // the model. Z is 0 here; the level passed to NewFamilyInstance sets the
                    // height.
                    var modelPoint = selectedCad.Transform.OfPoint(
                        new XYZ(block.CenterX / 304.8, block.CenterY / 304.8, 0));

                    placedList.Add(new PendingFooting
                    {
                        Location = modelPoint,
                        Symbol = match.Symbol,
                        Rotate = match.Mirrored,
                        Text = NormalizeSizeText(block.Anchor.Text),
                        SizeText = QUANOVIO.Shared.ProjUnits.LenMm(block.Width, false) + "x" + QUANOVIO.Shared.ProjUnits.LenMm(block.Depth, false),
                        Segment = block,
                        Status = match.Description,
                    });
                }

                // New and existing footings count as one location when their plan points are
                // within 300 mm, about 0.984 ft.
                double toleranceFt = 300.0 / 304.8;

                // Only instances with a point location take part. Every new footing's neighbours
                // are gathered before anything is deleted or created.
                var existingFootings = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                    .WhereElementIsNotElementType()
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Select(f => new
                    {
                        Id = f.Id,
                        Point = (f.Location as LocationPoint)?.Point,
                        Level = f.LevelId
                    })
                    .Where(x => x.Point != null)
                    .ToList();

                foreach (var placed in placedList)
                {
                    foreach (var existing in existingFootings)
                    {
                        double dx = existing.Point.X - placed.Location.X;
                        double dy = existing.Point.Y - placed.Location.Y;
                        if (Math.Sqrt(dx * dx + dy * dy) > toleranceFt) continue;

                        // A neighbour with a valid level counts only when it sits on the selected
                        // level. A neighbour without one counts when its Z is within 1500 mm of
                        // the level's elevation.
                        if (existing.Level != null && existing.Level != ElementId.InvalidElementId
                            ? existing.Level == SelectedLevel.Id
                            : Math.Abs(existing.Point.Z - SelectedLevel.Elevation) <= 1500.0 / 304.8)
                        {
                            placed.ExistingIds.Add(existing.Id);
                        }
                    }
                }

                // This counts the new footings that have at least one neighbour, not the
                // neighbours themselves. With a count of zero, no dialog is shown.
                var totalExisting = placedList.Count(p => p.ExistingIds.Count > 0);
                var userChoice = ExistingFootingChoice.KeepExisting;
                if (totalExisting > 0)
                {
                    userChoice = ShowFootingValidationDialog(totalExisting);
                    if (userChoice == ExistingFootingChoice.Cancel)
                    {
                        // Cancelling clears both result lists, so the UI shows no rows from an
                        // earlier run.
                        PlacedRows = new List<Column.ColumnResultRow>();
                        SkippedRows = new List<Column.ColumnResultRow>();
                        PlacementSummary = QUANOVIO.Shared.Lang.T("Penempatan footing dibatalkan.", "Footing placement cancelled.");
                        PlacementCompleted?.Invoke(PlacementSummary);
                        return;
                    }
                }

                var placedRecords = new List<(string Text, string Dim, string TypeName, string StatusDetail)>();
                var overlapAssociations = new List<KeyValuePair<ElementId, string>>();
                int okCount = 0, okMovedCount = 0, overlappedCount = 0;

                // All deletions and creations share one transaction. A single failed creation is
                // logged as an issue and the loop moves on to the next footing.
                using (var tx = new Transaction(doc, "Place Footing from CAD"))
                {
                    tx.Start();

                    foreach (var placed in placedList)
                    {
                        bool hasExisting = placed.ExistingIds.Count > 0;
                        if (hasExisting && userChoice == ExistingFootingChoice.SkipExisting)
                        {
                            AddPanelItem(panelCounters, QUANOVIO.Shared.Lang.T(placed.Text + " di-support - sudah terdapat elemen di lokasi yang sama sebelum penempatan", placed.Text + " supported - element already exists at the same location before placement"));
                            continue;
                        }
                        if (hasExisting && userChoice == ExistingFootingChoice.ReplaceExisting)
                        {
                            // Each deletion has its own try, so one failed delete is logged and
                            // the new footing is still placed.
                            foreach (var exId in placed.ExistingIds)
                            {
                                try { doc.Delete(exId); }
                                catch { AddPanelItem(panelCounters, QUANOVIO.Shared.Lang.T(placed.Text + " gagal hapus lama sebelum timpa", placed.Text + " failed to delete old element before overlap")); }
                            }
                        }

                        var symbol = placed.Symbol;
                        // An inactive symbol has to be activated, and the document regenerated,
                        // before NewFamilyInstance can use it.
                        if (!symbol.IsActive)
                        {
                            symbol.Activate();
                            doc.Regenerate();
                        }

                        try
                        {
                            var familyInstance = doc.Create.NewFamilyInstance(
                                placed.Location,
                                symbol,
                                SelectedLevel,
                                StructuralType.Footing);

                            if (familyInstance != null)
                            {
                                string locationNote;

                                // For a height-by-width match the instance turns 90 degrees about
                                // a vertical axis through its point, so the type's first size
                                // lines up with the drawing's Y span.
                                if (placed.Rotate)
                                {
                                    var rotateAxis = Autodesk.Revit.DB.Line.CreateBound(placed.Location, placed.Location + XYZ.BasisZ);
                                    ElementTransformUtils.RotateElement(doc, familyInstance.Id, rotateAxis, Math.PI / 2);
                                }

                                // Stores the source block, file path, both colour indices,
                                // location, symbol and rotation flag on the new instance.
                                ColumnSnapshot.StoreIn(
                                    familyInstance,
                                    ColumnSnapshot.Create(
                                        placed.Segment,
                                        selectedCad.FilePath,
                                        TextColor,
                                        FootingColor,
                                        placed.Location,
                                        symbol,
                                        placed.Rotate));

                                if (hasExisting && userChoice == ExistingFootingChoice.ReplaceExisting)
                                {
                                    locationNote = QUANOVIO.Shared.Lang.T("ditimpa - elemen lama di lokasi yang sama telah dihapus dan diganti", "overlapped - previous element at the same location was deleted and replaced");
                                    overlappedCount++;
                                }
                                else if (hasExisting)
                                {
                                    locationNote = QUANOVIO.Shared.Lang.T("ditempatkan", "placed");
                                    okMovedCount++;
                                }
                                else
                                {
                                    locationNote = QUANOVIO.Shared.Lang.T("ditempatkan", "placed");
                                    okCount++;
                                }

                                var statusDetail = locationNote;
                                // Status is set only by a type-only match. A non-null value tags
                                // the row and queues the instance for TypeOnlyMatch.Export after
                                // the commit.
                                if (placed.Status != null)
                                {
                                    statusDetail += QUANOVIO.Shared.Lang.T(" [cocok tipe saja]", " [type only]");
                                    overlapAssociations.Add(new KeyValuePair<ElementId, string>(
                                        familyInstance.Id, placed.Text + " | " + placed.Status));
                                }

                                placedRecords.Add((
                                    placed.Text,
                                    placed.SizeText,
                                    symbol.Name,
                                    statusDetail));
                            }
                        }
                        catch (Exception createEx)
                        {
                            AddPanelItem(panelCounters, QUANOVIO.Shared.Lang.T("Gagal membuat footing: " + createEx.Message, "Failed to create footing: " + createEx.Message));
                        }
                    }

                    TxCheck.CommitOrThrow(tx);
                }

                QUANOVIO.Shared.TypeOnlyMatch.Export(
                    doc,
                    QUANOVIO.Shared.Lang.T("Pondasi", "Footing"),
                    overlapAssociations);

                // Identical records merge into one counted row: ten footings labelled F1 at the
                // same size, type and status become one row with a count of 10.
                PlacedRows = placedRecords
                    .GroupBy(record => Tuple.Create(record.Text, record.Dim, record.TypeName, record.StatusDetail))
                    .Select(group => new Column.ColumnResultRow
                    {
                        Text = group.Key.Item1,
                        SizeText = group.Key.Item2,
                        TypeName = group.Key.Item3,
                        Status = group.Key.Item4,
                        Count = group.Count()
                    })
                    .OrderBy(flow => flow.Text, Column.NaturalStringComparer.Instance)
                    .ThenBy(flow => flow.SizeText)
                    .ToList();
                // Skip reasons are listed with the most frequent first.
                SkippedRows = panelCounters
                    .Select(kv => new Column.ColumnResultRow
                    {
                        Text = kv.Key,
                        Status = QUANOVIO.Shared.Lang.T("Tidak ditempatkan", "Not placed"),
                        Count = kv.Value
                    })
                    .OrderByDescending(flow => flow.Count)
                    .ToList();

                // Issues adds up every logged message, including each failed deletion, so it can
                // exceed the number of labels.
                int totalWithIssue = panelCounters.Values.Sum();
                var summaryMsg = QUANOVIO.Shared.Lang.T(
                    $"Baru: {okCount}, timpa: {overlappedCount}, tetap: {okMovedCount}, Bermasalah: {totalWithIssue}",
                    $"Footing placement complete. New: {okCount}, overlap: {overlappedCount}, kept: {okMovedCount}, Issues: {totalWithIssue}");
                PlacementSummary = summaryMsg;
                PlacementCompleted?.Invoke(summaryMsg);
            }
            catch (Exception ex)
            {
                // The stack trace is appended to the message, so a failure shown in the UI
                // includes where it happened.
                ErrorOccurred?.Invoke(QUANOVIO.Shared.Lang.T("Gagal menempatkan footing: " + ex.Message + "\n" + ex.StackTrace, "Failed to place footing: " + ex.Message + "\n" + ex.StackTrace));
            }
        }

        /// <summary>
        /// A null or empty message is counted under "Unknown", so every skip is still tallied.
        /// </summary>
        private void AddPanelItem(Dictionary<string, int> counters, string key)
        {
            if (string.IsNullOrEmpty(key)) key = QUANOVIO.Shared.Lang.T("Tidak diketahui", "Unknown");
            if (!counters.ContainsKey(key)) counters[key] = 0;
            counters[key]++;
        }

        /// <summary>
        /// This is the distance in plan; Z is ignored.
        /// </summary>
        private static double Distance(XYZ a, XYZ b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// An unreadable colour gives 0 here, unlike the -1 used in the colour counts, so such an
        /// entity matches only when an index of 0 is chosen.
        /// </summary>
        private static short GetACadSharpEntityColor(ACadSharp.Entities.Entity entity)
        {
            try { return entity.Color.Index; } catch { return 0; }
        }

        /// <summary>
        /// Removes all whitespace, inner spaces included, and upper-cases the rest, so " fp 1a "
        /// becomes "FP1A". Null and empty input give an empty string.
        /// </summary>
        private static string NormalizeSizeText(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            value = value.Trim();
            value = Regex.Replace(value, @"\s+", "");
            return value.ToUpper();
        }

        /// <summary>
        /// Left-baseline text is placed by its insertion point and every other alignment by its
        /// alignment point. If the chosen point is (0,0) in plan, the other point is used when it
        /// is not also (0,0).
        /// </summary>
        private static XYZ GetBestTextPoint(ACadSharp.Entities.TextEntity text)
        {
            bool left = text.HorizontalAlignment == ACadSharp.Entities.TextHorizontalAlignment.Left &&
                        text.VerticalAlignment == ACadSharp.Entities.TextVerticalAlignmentType.Baseline;
            var p1 = left ? text.InsertPoint : text.AlignmentPoint;
            if (p1.X == 0 && p1.Y == 0)
            {
                var p2 = left ? text.AlignmentPoint : text.InsertPoint;
                if (p2.X != 0 || p2.Y != 0) p1 = p2;
            }
            return new XYZ(p1.X, p1.Y, p1.Z);
        }

        /// <summary>
        /// MText always prefers its insertion point and falls back to the alignment point only when
        /// the insertion point is (0,0) in plan.
        /// </summary>
        private static XYZ GetBestMTextPoint(ACadSharp.Entities.MText text)
        {
            var p = text.InsertPoint;
            if (p.X == 0 && p.Y == 0)
            {
                var a = text.AlignmentPoint;
                if (a.X != 0 || a.Y != 0) p = a;
            }
            return new XYZ(p.X, p.Y, p.Z);
        }

        /// <summary>
        /// Result of one type lookup: a null Symbol means failure with Message set. Description is
        /// filled only for a type-only match.
        /// </summary>
        private class SymbolMatch
        {
            public FamilySymbol Symbol;
            public bool Mirrored;
            public string Message;
            public string Description;
        }

        /// <summary>
        /// A footing waiting to be created. ExistingIds holds nearby footings on the same level and
        /// is filled before the dialog is shown.
        /// </summary>
        private class PendingFooting
        {
            public XYZ Location;
            public FamilySymbol Symbol;
            public bool Rotate;
            public string Text;
            public string SizeText;
            public ColumnMetrics Segment;
            public string Status;
            public List<ElementId> ExistingIds = new List<ElementId>();
        }

        /// <summary>
        /// KeepExisting is the starting value, used when no neighbours are found; the dialog never
        /// returns it.
        /// </summary>
        private enum ExistingFootingChoice
        {
            Cancel,
            ReplaceExisting,
            KeepExisting,
            SkipExisting
        }
    }
}

/*
 * Revit external-event handler for the column tool. The UI sets Action plus settings such as
 * colors, family, level and chosen types, then raises the event; Execute dispatches to one step.
 * The steps are loading families and levels, loading types, picking a linked CAD, analyzing,
 * placing, or the revision compare and apply. Drawings are read with ACadSharp. Texts of the text
 * color become labels, and entities of the column color become polylines, with block contents
 * expanded through their transforms and scaled to mm. BuildMetrics gives each label a center, size
 * and angle, DetectSteel can add a steel core, and MatchType or MatchSteelType pick a type by name
 * token and 5% size tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.Shared;
using QUANOVIO.AutoStructure;
using App.Geometry;
using ACadSharp.IO;           // DxfReader, DwgReader
using DwgReader = ACadSharp.IO.DwgReader;
using Strings = global::Resources.Strings;

namespace QUANOVIO.Column
{
    public partial class ColumnEventHandler : IExternalEventHandler, IRevisionMatcher
    {
        /// <summary>
        /// Relative tolerance used by Near and MatchesPair. Against a target of 400, values 380 to
        /// 420 match, and 379 does not (21/400 = 0.0525).
        /// </summary>
        private const double SizeTolerance = 0.05;

        // 全体の制御用プロパティ
        public UIApplication UIApplication { get; set; }
        public ColumnAction Action { get; set; }
        public ColumnMode Mode { get; set; }

        // 設定値
        public Family SelectedFamily { get; set; }
        public Level SelectedLevel { get; set; }

        /// <summary>
        /// Compared with each entity's color index in CollectEntity. A SteelColor below zero makes
        /// DetectSteel reuse the column-color geometry.
        /// </summary>
        public short TextColor { get; set; } = 7;
        public short ColumnColor { get; set; } = 2;
        public short SteelColor { get; set; } = -1;
        public List<FamilySymbol> SelectedTypes { get; set; } = new List<FamilySymbol>();

        // UI画面と共有するデータ（バインド用）
        public List<Family> Families { get; private set; } = new List<Family>();
        public List<Level> Levels { get; private set; } = new List<Level>();
        public List<TypeItem> AvailableTypes { get; private set; } = new List<TypeItem>();
        public List<ColumnSizeInfo> AnalyzeResult { get; private set; } = new List<ColumnSizeInfo>();
        public List<ColumnResultRow> PlacedRows { get; private set; } = new List<ColumnResultRow>();
        public List<ColumnResultRow> SkippedRows { get; private set; } = new List<ColumnResultRow>();
        public string PlacementSummary { get; private set; } = "";

        // 読み込んだ図面のファイル名（画面の表示用）
        public string SelectedCADFileName { get; private set; } = "";
        /// <summary>
        /// True once PickCAD or MatchRevisions has set cadInfo.
        /// </summary>
        public bool HasSelectedCAD { get => cadInfo != null; }

        /// <summary>
        /// Shared by analyze, place, compare and apply. TypeId is used for unit scaling and for
        /// reloading after apply.
        /// </summary>
        private LinkedFileInfo cadInfo;
        /// <summary>
        /// The family whose types were last listed. LoadTypes uses it to tell whether the family
        /// changed.
        /// </summary>
        private ElementId selectedFamilyId;

        public event Action DataLoaded;
        public event Action TypesLoaded;
        public event Action CADPicked;

        /// <summary>
        /// Level of the picked CAD instance, set only by PickCAD.
        /// </summary>
        public ElementId CadLevelId { get; private set; } = ElementId.InvalidElementId;

        public event Action AnalyzeCompleted;
        public event Action<string> PlacementCompleted;
        public event Action<string> ErrorOccurred;

        // ---------------------------------------------------
        // 実行命令書き込み箇所：画面から依頼された処理を振り分けて実行
        // ---------------------------------------------------
        public void Execute(UIApplication app)
        {
            // Exceptions are reported, and a throwing ErrorOccurred subscriber is itself
            // swallowed, so nothing propagates out of Execute.
            try {
                ExecuteCore(app);
            } catch (Exception ex) {
                try {
                    ErrorOccurred?.Invoke(ex.Message);
                } catch { }
            }
        }

        private void ExecuteCore(UIApplication app)
        {
            // Stored on each run, so UIApplication holds the application from the last event.
            UIApplication = app;
            var uidoc = app.ActiveUIDocument;
            // With no active document, every action stops here with an error.
            if (uidoc == null) { ErrorOccurred?.Invoke(Lang.T("Please open a drawing first.", "先に図面を開いてください。")); return; }
            Document doc = uidoc.Document;

            switch (Action) {
                case ColumnAction.LoadData:
                    LoadData(doc);
                    break;
                case ColumnAction.LoadTypes:
                    LoadTypes(doc);
                    break;
                case ColumnAction.PickCAD:
                    PickCAD(uidoc);
                    break;
                case ColumnAction.AnalyzeCAD:
                    AnalyzeCAD(doc);
                    break;
                case ColumnAction.PlaceColumns:
                    PlaceColumns(doc);
                    break;
                case ColumnAction.CompareRevision:
                    CompareRevision(doc);
                    break;
                case ColumnAction.ApplyRevision:
                    ApplyRevision(doc);
                    break;
            }
        }

        public string GetName()
        {
            return "PPCOLUMN_v2027 PPCOLUMN";
        }

        // ---------------------------------------------------
        // 処理ごとの実行用メソッド
        // ---------------------------------------------------

        // プロジェクト内の「族」と「配置レベル」を取得して画面へ送る
        private void LoadData(Document doc)
        {
            try {
                // Lists only families whose category is structural columns, sorted in natural
                // order.
                Families = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                    .Where(f => f.FamilyCategoryId.Value == (long)BuiltInCategory.OST_StructuralColumns)
                    .OrderBy(f => f.Name, NaturalStringComparer.Instance).ToList();

                // Levels are sorted by elevation. PlaceColumns separately finds the next level
                // above the selected one.
                Levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                DataLoaded?.Invoke();
            } catch (Exception ex) { ErrorOccurred?.Invoke(Lang.T("Failed to load data: " + ex.Message, "データの読み込みに失敗しました: " + ex.Message)); }
        }

        // 選択された族に含まれる「タイプ（サイズ）」を取得して画面へ送る
        // 族が切り替わった時点でリストを作り直し、直前まで
        // チェックしていたサイズ名があれば新しいリストで自動チェックし直す
        private void LoadTypes(Document doc)
        {
            try {
                // Clearing the family empties the type list and still raises TypesLoaded, so the
                // view refreshes.
                if (SelectedFamily == null) { AvailableTypes = new List<TypeItem>(); TypesLoaded?.Invoke(); return; }
                // Names checked in the current list are collected before selectedFamilyId is
                // overwritten, because the helper receives both the old and the new family id. New
                // items whose names are in that set start checked.
                var checkedNames = TypeReload.CheckedNames(AvailableTypes, selectedFamilyId,
                    SelectedFamily.Id, x => x.IsChecked, x => x.Symbol);
                selectedFamilyId = SelectedFamily.Id;
                AvailableTypes = SelectedFamily.GetFamilySymbolIds().Select(id => doc.GetElement(id) as FamilySymbol)
                    .Where(fs => fs != null).OrderBy(fs => fs.Name, NaturalStringComparer.Instance).Select(fs => new TypeItem { Symbol = fs, IsChecked = checkedNames.Contains(fs.Name) }).ToList();
                TypesLoaded?.Invoke();
            } catch (Exception ex) { ErrorOccurred?.Invoke(Lang.T("Failed to load types: " + ex.Message, "タイプの読み込みに失敗しました: " + ex.Message)); }
        }

        // 図面上でCADデータ（※1）を選択し、そのファイルパスと配置情報を保持する
        private void PickCAD(UIDocument uidoc)
        {
            // The finally block raises CADPicked whenever the pick did not succeed, including
            // cancel and errors, so the UI is always told the pick ended.
            bool pickedOk = false;
            try {
                // Fails fast when the project has no external DWG/DXF link, before prompting the
                // user.
                if (GetLinkedCADs(uidoc.Document).Count == 0) { ErrorOccurred?.Invoke(Lang.T("No linked DWG/DXF file found in this project.", "この案件に、リンク済みのDWG/DXFファイルがありません。")); return; }
                var reference = uidoc.Selection.PickObject(ObjectType.Element, new CADSelectionFilter(), Lang.T("Please select the CAD data for columns.", "柱情報が入ったCADデータを選択してください。"));
                if (reference == null) return;
                var instance = uidoc.Document.GetElement(reference) as ImportInstance;
                if (instance != null) {
                    // Only instances whose type is an external file reference are accepted. An
                    // import with no external reference is rejected with the same message as a
                    // non-CAD pick.
                    if (uidoc.Document.GetElement(instance.GetTypeId()) is CADLinkType linkType && linkType.IsExternalFileReference()) {
                        string filePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(linkType.GetExternalFileReference().GetAbsolutePath());
                        // The transform maps drawing feet into model coordinates. PlaceColumns and
                        // ToProject apply it after converting mm to feet.
                        cadInfo = new LinkedFileInfo { FilePath = filePath, Transform = instance.GetTransform(), TypeId = instance.GetTypeId() };
                        CadLevelId = CadUnits.LevelOf(instance);
                        SelectedCADFileName = System.IO.Path.GetFileName(filePath);   // 画面の表示に反映
                        pickedOk = true;
                        CADPicked?.Invoke();
                    } else { ErrorOccurred?.Invoke(Lang.T("Please select a linked CAD file.", "リンク済みのCADファイルを選択してください。")); }
                } else { ErrorOccurred?.Invoke(Lang.T("Please select a linked CAD file.", "リンク済みのCADファイルを選択してください。")); }
                // ※1 CADデータとは：外部から読み込んで図面上に表示されているDXF/DWGファイル
            } catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
                // 選択を途中でキャンセルした場合は何もしない
            } catch (Exception ex) { ErrorOccurred?.Invoke(Lang.T("Failed to pick CAD: " + ex.Message, "CADの選択に失敗しました: " + ex.Message)); }
            finally { if (!pickedOk) CADPicked?.Invoke(); }
        }

        // このプロジェクトに読み込まれている全CADを（表示設定に関係なく）列挙する。
        private List<LinkedFileInfo> GetLinkedCADs(Document doc)
        {
            var list = new List<LinkedFileInfo>();
            try {
                // Collects every ImportInstance backed by an external CAD link. Errors are
                // swallowed and yield whatever was gathered so far.
                foreach (ImportInstance inst in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance))) {
                    if (!(doc.GetElement(inst.GetTypeId()) is CADLinkType link) || !link.IsExternalFileReference()) continue;
                    ExternalFileReference fileRef = link.GetExternalFileReference();
                    list.Add(new LinkedFileInfo { FilePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(fileRef.GetAbsolutePath()), Transform = inst.GetTransform() });
                }
            } catch { }
            return list;
        }

        // ---------------------------------------------------
        // 図面を読み込む
        // ---------------------------------------------------

        internal double CadMmPerUnit { get; set; } = 1.0;
        /// <summary>
        /// When false, circles, two-bulge rings and near-full arcs are not turned into circle
        /// outlines. Arcs are then sampled as open curves.
        /// </summary>
        internal bool ReadCircles { get; set; } = true;

        // ファイルから文字と柱形状を読み取る (DXF も DWG も ACadSharp で読む)
        internal ExportData ReadCadFile(string path, short textColor, short columnColor)
        {
            var data = new ExportData();
            // A non-positive scale falls back to 1. A scale of exactly 1 skips the mapping
            // function, and coordinates pass through unchanged.
            double scale = CadMmPerUnit > 0 ? CadMmPerUnit : 1.0;
            Func<XYZ, XYZ> toMm = Math.Abs(scale - 1.0) < 1e-12 ? null : new Func<XYZ, XYZ>(p => new XYZ(p.X * scale, p.Y * scale, p.Z * scale));
            var colorCounts = new Dictionary<short, int>();
            int total = 0;
            int inserts = 0;
            try {
                // Opened with ReadWrite sharing, so a drawing still open in another program can be
                // read.
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)) {
                    // The reader is chosen by extension: ".dwg" in any case uses the DWG reader,
                    // and anything else is read as DXF.
                    var cad = path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ? DwgReader.Read(fs) : DxfReader.Read(fs);
                    foreach (ACadSharp.Entities.Entity e in cad.Entities) {
                        total++;
                        if (e is ACadSharp.Entities.Insert) inserts++;
                        short color = -1;
                        // Color is recorded as -1 when it cannot be read. It is used only for the
                        // statistics text.
                        try { color = e.Color.Index; } catch { }
                        colorCounts[color] = colorCounts.TryGetValue(color, out int n) ? n + 1 : 1;
                        CollectEntity(e, data, textColor, columnColor, null, toMm, null);
                    }
                }
            } catch (Exception) { }

            // The ten most frequent top-level colors with their counts, for the diagnostic text.
            string topColors = string.Join(Strings.Bz(), colorCounts.OrderByDescending(kv => kv.Value).Take(10)
                .Select(kv => Lang.T($"{Strings.ccW()}{kv.Key}{Strings.cE()}{kv.Value}{Strings.Tb()}", $"{Strings.ccw()}{kv.Key}{Strings.cE()}{kv.Value}")));

            var parts = new string[6];
            parts[0] = Lang.T($"{Strings.amk()}{total}{Strings.Cgv()}{inserts}{Strings.CgW()}", $"{Strings.Cgw()}{total}{Strings.CgX()}{inserts}{Strings.Rh()}");
            parts[1] = Lang.T($"{Strings.Cgx()}{textColor}{Strings.CgY()}{data.Elements.Count}{Strings.amM()}", $"{Strings.Cgy()}{textColor}{Strings.CgZ()}{data.Elements.Count}{Strings.aC()}");
            parts[2] = Lang.T($"{Strings.cMy()}{columnColor}{Strings.cMZ()}{data.Polylines.Count}{Strings.amM()}", $"{Strings.cMz()}{columnColor}{Strings.CsJ()}{data.Polylines.Count}{Strings.aC()}");
            parts[3] = Lang.T(Strings.CHb() + topColors + Strings.aC(), Strings.CHC() + topColors + Strings.aC());
            parts[4] = Lang.T(Strings.CHc(), Strings.CHD());
            parts[5] = Lang.T(Strings.cmA(), Strings.cma());
            // DefaultLabel carries this diagnostic. AnalyzeCAD appends it to its error when no
            // size groups are found.
            data.DefaultLabel = string.Concat(parts);
            return data;
        }

        // 図形1つを振り分ける。ブロック参照は中身を親の色・座標変換で読む
        private void CollectEntity(ACadSharp.Entities.Entity entity, ExportData data, short textColor, short columnColor, short? inheritedColor = null, Func<XYZ, XYZ> outer = null, string ownerHandle = null)
        {
            // Entities that CadLayers.Hidden rejects are dropped, together with any block contents
            // beneath them.
            if (entity == null || CadLayers.Hidden(entity, inheritedColor.HasValue)) return;
            // Nested entities take the handle of the outermost insert, so every text and curve
            // from one block shares a single handle.
            string handle = ownerHandle ?? HandleOf(entity);

            if (entity is ACadSharp.Entities.Insert insert) {
                // Block contents take the insert's color, or the color inherited from further out.
                // A child's own color is never read once a color is inherited.
                short blockColor = inheritedColor ?? ColorOf(insert);
                // Transforms compose: a child of a nested block is mapped by the inner insert and
                // then the outer one.
                Func<XYZ, XYZ> inner = InsertTransform(insert, outer);
                try {
                    var block = insert.Block;
                    if (block != null) {
                        foreach (ACadSharp.Entities.Entity child in block.Entities)
                            CollectEntity(child, data, textColor, columnColor, blockColor, inner, handle);
                    }
                } catch { }
                return;
            }

            short color = inheritedColor ?? ColorOf(entity);
            Func<XYZ, XYZ> map = p => outer != null ? outer(p) : p;
            // Attribute definitions are skipped. Only plain and multi-line texts of the text color
            // become labels.
            if (entity is ACadSharp.Entities.AttributeDefinition) return;

            if (color == textColor) {
                if (entity is ACadSharp.Entities.TextEntity text) {
                    data.Elements.Add(new LabelInfo { Text = text.Value, CenterPoint = map(TextPoint(text)), Handle = handle });
                    return;
                }
                if (entity is ACadSharp.Entities.MText mtext) {
                    data.Elements.Add(new LabelInfo { Text = mtext.Value, CenterPoint = map(TextPoint(mtext)), Handle = handle });
                    return;
                }
            }

            // Texts of the text color returned above. Anything else must have the column color to
            // count as outline geometry.
            if (color != columnColor) return;

            // Arcs are excluded here and handled below, where only near-full arcs become circles.
            if (ReadCircles && entity is ACadSharp.Entities.Circle circle && !(entity is ACadSharp.Entities.Arc)) {
                AddCircle(data, circle.Center.X, circle.Center.Y, circle.Radius, map, handle);
                return;
            }
            // A closed polyline with two vertices and both bulges near ±1 is two half-circles.
            // Example: vertices (0,0) and (600,0) give center (300,0) and radius 300.
            if (ReadCircles && entity is ACadSharp.Entities.LwPolyline ring && ring.IsClosed && ring.Vertices.Count == 2
                && Math.Abs(Math.Abs(ring.Vertices[0].Bulge) - 1.0) < 0.02 && Math.Abs(Math.Abs(ring.Vertices[1].Bulge) - 1.0) < 0.02) {
                var p0 = ring.Vertices[0].Location;
                var p1 = ring.Vertices[1].Location;
                double r = Math.Sqrt((p0.X - p1.X) * (p0.X - p1.X) + (p0.Y - p1.Y) * (p0.Y - p1.Y)) / 2.0;
                AddCircle(data, (p0.X + p1.X) / 2.0, (p0.Y + p1.Y) / 2.0, r, map, handle);
                return;
            }

            // Curves with fewer than two points are dropped. Lightweight and 2D polyline vertices
            // are taken flat at Z = 0, and bulges are not followed.
            if (entity is ACadSharp.Entities.Polyline3D poly3) {
                var pts = poly3.Vertices.Select(v => map(new XYZ(v.Location.X, v.Location.Y, v.Location.Z))).ToList();
                if (pts.Count >= 2) data.Polylines.Add(new PolylineData { Points = pts, Handle = handle });
            } else if (entity is ACadSharp.Entities.LwPolyline lw) {
                var pts = lw.Vertices.Select(v => map(new XYZ(v.Location.X, v.Location.Y, 0))).ToList();
                if (pts.Count >= 2) data.Polylines.Add(new PolylineData { Points = pts, Handle = handle });
            } else if (entity is ACadSharp.Entities.Polyline2D poly2) {
                var pts = poly2.Vertices.Select(v => map(new XYZ(v.Location.X, v.Location.Y, 0))).ToList();
                if (pts.Count >= 2) data.Polylines.Add(new PolylineData { Points = pts, Handle = handle });
            } else if (entity is ACadSharp.Entities.Line line) {
                data.Polylines.Add(new PolylineData {
                    Points = new List<XYZ> { map(new XYZ(line.StartPoint.X, line.StartPoint.Y, 0)), map(new XYZ(line.EndPoint.X, line.EndPoint.Y, 0)) },
                    Handle = handle });
            } else if (entity is ACadSharp.Entities.Arc arc) {
                // Wrapping the end angle past the start keeps the span positive for arcs that
                // cross angle zero.
                double start = arc.StartAngle;
                double end = arc.EndAngle;
                if (end < start) end += 2 * Math.PI;
                // ほぼ一周する円弧は円として扱う
                if (ReadCircles && end - start >= 6.108652381980153) {
                    AddCircle(data, arc.Center.X, arc.Center.Y, arc.Radius, map, handle);
                    return;
                }
                var pts = new List<XYZ>();
                // Nine points, eight equal steps, from start to end.
                for (int i = 0; i <= 8; i++) {
                    double a = start + (end - start) * i / 8.0;
                    pts.Add(map(new XYZ(arc.Center.X + arc.Radius * Math.Cos(a), arc.Center.Y + arc.Radius * Math.Sin(a), 0)));
                }
                data.Polylines.Add(new PolylineData { Points = pts, Handle = handle });
            }
        }

        private static void AddCircle(ExportData data, double centerX, double centerY, double radius, Func<XYZ, XYZ> map, string handle)
        {
            // The radius is measured after mapping, so block X scale and unit scale apply. The
            // outline is a 33-point loop whose last point repeats the first.
            if (radius <= 1e-9) return;
            XYZ center = map(new XYZ(centerX, centerY, 0));
            XYZ edge = map(new XYZ(centerX + radius, centerY, 0));
            double r = Math.Sqrt((edge.X - center.X) * (edge.X - center.X) + (edge.Y - center.Y) * (edge.Y - center.Y));
            var pts = new List<XYZ>();
            for (int i = 0; i <= 32; i++) {
                double a = i * Math.PI * 2.0 / 32.0;
                pts.Add(new XYZ(center.X + r * Math.Cos(a), center.Y + r * Math.Sin(a), 0));
            }
            // Circle holds the mapped center X, center Y and radius. TryGetLargestCircle reads
            // these three entries.
            data.Polylines.Add(new PolylineData { Points = pts, Handle = handle, Circle = new double[] { center.X, center.Y, r } });
        }

        // 最大の円が周囲の図形全体を包むなら、その直径と中心を返す
        internal static bool TryGetLargestCircle(IEnumerable<PolylineData> polylines, out double diameter, out double centerX, out double centerY)
        {
            // Outputs are zero whenever the result is false.
            diameter = centerX = centerY = 0;
            var list = polylines.ToList();
            var largest = list.Where(p => p.Circle != null).OrderByDescending(p => p.Circle[2]).FirstOrDefault();
            if (largest == null) return false;
            var points = list.SelectMany(p => p.Points).ToList();
            // Extent is the larger of the X and Y spans over every point, circles included.
            double extent = Math.Max(points.Max(p => p.X) - points.Min(p => p.X), points.Max(p => p.Y) - points.Min(p => p.Y));
            double d = largest.Circle[2] * 2.0;
            // Example: a 600 circle with other lines spanning 610 passes (600 ≥ 591.7). A span of
            // 700 fails (600 < 679).
            if (d < extent * 0.97) return false;
            diameter = d;
            centerX = largest.Circle[0];
            centerY = largest.Circle[1];
            return true;
        }

        internal static bool IsColumnName(string name)
        {
            // Case-insensitive pattern test on a family name. Null or empty names always fail.
            return !string.IsNullOrEmpty(name) && System.Text.RegularExpressions.Regex.IsMatch(name, Strings.cmB(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // タイプのパラメータから円形柱の直径(mm)を得る
        internal static bool TryGetSizeFromName(FamilySymbol symbol, out double diameter)
        {
            // Reads parameters, despite the name. The first list gives a diameter directly. Only
            // when the family name passes IsColumnName are the second list (diameter) and third
            // list (radius, doubled) tried. Values are feet converted to mm.
            diameter = 0;
            if (symbol == null) return false;
            Func<string, double> read = name => {
                Parameter p = symbol.LookupParameter(name);
                if (p == null || p.StorageType != StorageType.Double || !(p.AsDouble() > 0)) return 0;
                return p.AsDouble() * 304.8;
            };
            foreach (string name in new[] { Strings.Csc(), Strings.CfQ(), Strings.Cfq(), Strings.CfR(), Strings.cmb(), Strings.cmC() }) {
                double v = read(name);
                if (v > 0) { diameter = v; return true; }
            }
            string familyName = null;
            try { familyName = symbol.FamilyName; } catch { }
            if (!IsColumnName(familyName)) return false;
            foreach (string name in new[] { Strings.BcV(), Strings.Bhe(), Strings.CfS(), Strings.cmc(), Strings.cmD() }) {
                double v = read(name);
                if (v > 0) { diameter = v; return true; }
            }
            foreach (string name in new[] { Strings.cmd(), Strings.CfW(), Strings.BcT() }) {
                double v = read(name);
                if (v > 0) { diameter = v * 2.0; return true; }
            }
            return false;
        }

        private static short ColorOf(ACadSharp.Entities.Entity entity)
        {
            // Falls back to 0 when the color cannot be read, which differs from the -1 used in
            // ReadCadFile's statistics.
            try { return entity.Color.Index; } catch { return 0; }
        }

        private static string HandleOf(ACadSharp.Entities.Entity entity)
        {
            // Formats the handle with a format string from the resources. A failure returns null,
            // and such entities match by distance only.
            try { return entity.Handle.ToString(Strings.Bbn()); } catch { return null; }
        }

        private static XYZ TextPoint(ACadSharp.Entities.TextEntity text)
        {
            // Left and baseline text is located by its insert point, and other alignments by their
            // alignment point. A point at exactly (0,0) falls back to the other point when that
            // one is non-zero.
            bool atInsert = text.HorizontalAlignment == ACadSharp.Entities.TextHorizontalAlignment.Left
                && text.VerticalAlignment == ACadSharp.Entities.TextVerticalAlignmentType.Baseline;
            var p = atInsert ? text.InsertPoint : text.AlignmentPoint;
            if (p.X == 0 && p.Y == 0) {
                var alt = atInsert ? text.AlignmentPoint : text.InsertPoint;
                if (alt.X != 0 || alt.Y != 0) p = alt;
            }
            return new XYZ(p.X, p.Y, p.Z);
        }

        private static XYZ TextPoint(ACadSharp.Entities.MText text)
        {
            // MText uses its insert point, falling back to the alignment point only when the
            // insert point is (0,0).
            var p = text.InsertPoint;
            if (p.X == 0 && p.Y == 0) {
                var alt = text.AlignmentPoint;
                if (alt.X != 0 || alt.Y != 0) p = alt;
            }
            return new XYZ(p.X, p.Y, p.Z);
        }

        // ブロック参照の挿入点・尺度・回転・基点からブロック内座標の変換を作る
        private Func<XYZ, XYZ> InsertTransform(ACadSharp.Entities.Insert insert, Func<XYZ, XYZ> outer)
        {
            // Each insert property is read separately, so one failure leaves that value at its
            // default: insert at origin, scale 1, rotation 0, base at origin.
            double ix = 0, iy = 0, iz = 0;
            double sx = 1, sy = 1, sz = 1;
            double rotation = 0;
            double bx = 0, by = 0, bz = 0;
            try {
                ix = insert.InsertPoint.X;
                iy = insert.InsertPoint.Y;
                iz = insert.InsertPoint.Z;
            } catch { }
            try {
                sx = insert.XScale;
                sy = insert.YScale;
                sz = insert.ZScale;
            } catch { }
            try { rotation = insert.Rotation; } catch { }
            try {
                var bp = insert.Block.BlockEntity.BasePoint;
                bx = bp.X;
                by = bp.Y;
                bz = bp.Z;
            } catch { }
            // Zero scales are treated as 1, so a malformed insert does not collapse its block to a
            // point.
            if (sx == 0) sx = 1;
            if (sy == 0) sy = 1;
            if (sz == 0) sz = 1;
            double cos = Math.Cos(rotation), sin = Math.Sin(rotation);
            // Subtracts the base point, scales, rotates, then translates. Example: base (0,0),
            // insert (1000,500), rotation π/2 and point (100,0) give (1000,600).
            Func<XYZ, XYZ> local = p => {
                double x = (p.X - bx) * sx;
                double y = (p.Y - by) * sy;
                double z = (p.Z - bz) * sz;
                return new XYZ(x * cos - y * sin + ix, x * sin + y * cos + iy, z + iz);
            };
            if (outer != null) return p => outer(local(p));
            return local;
        }

        // 拾った図形の重心に、この文字より半分以下の距離で近い別の文字があるか
        private static bool IsLabelCrowded(List<PolylineData> polylines, LabelInfo label, List<LabelInfo> labels)
        {
            // Uses the centroid of every vertex collected for this label. Another label nearer
            // than half this label's distance marks it crowded. Example: own distance 400 and
            // another label at 150 returns true.
            double cx = 0, cy = 0;
            int count = 0;
            foreach (var pl in polylines) {
                foreach (XYZ p in pl.Points) {
                    cx += p.X;
                    cy += p.Y;
                    count++;
                }
            }
            if (count == 0) return false;
            cx /= count;
            cy /= count;
            Func<LabelInfo, double> dist = l => Math.Sqrt((l.CenterPoint.X - cx) * (l.CenterPoint.X - cx) + (l.CenterPoint.Y - cy) * (l.CenterPoint.Y - cy));
            double own = dist(label);
            foreach (var other in labels) {
                if (!ReferenceEquals(other, label) && dist(other) < own * 0.5) return true;
            }
            return false;
        }

        // 文字ごとに周囲の柱形状を集め、柱の中心・寸法・角度を求める
        private List<ColumnMetrics> BuildMetrics(ExportData data)
        {
            // Each label's search radius is 0.7 times the distance to its nearest other label, or
            // 5000 when it is the only label.
            var result = new List<ColumnMetrics>();
            List<LabelInfo> labels = data.Elements;
            foreach (LabelInfo label in labels) {
                double nearest = double.MaxValue;
                foreach (LabelInfo other in labels) {
                    if (ReferenceEquals(other, label)) continue;
                    double d = Distance2D(label.CenterPoint, other.CenterPoint);
                    if (d < nearest) nearest = d;
                }
                double radius = nearest == double.MaxValue ? 5000.0 : nearest * 0.7;
                var points = new List<XYZ>();
                var handles = new List<string>();
                List<PolylineData> nearby = ColumnGeometry.CollectNearbyCurves(data.Polylines, label.CenterPoint.X, label.CenterPoint.Y, radius, Target == PointTarget.Footing ? 12000.0 : 3500.0);
                // On a crowded label all gathered geometry is dropped. The metric then has no
                // size, and later steps skip it.
                if (nearby.Count > 0 && IsLabelCrowded(nearby, label, labels)) nearby = new List<PolylineData>();
                foreach (var pl in nearby) {
                    points.AddRange(pl.Points);
                    if (pl.Handle != null && !handles.Contains(pl.Handle)) handles.Add(pl.Handle);
                }
                // Handles collects the distinct handles of all geometry used for this label.
                var metric = new ColumnMetrics { Anchor = label, Handles = handles };
                // For circles, Width and Depth both hold the diameter, CenterX and CenterY hold the
                // center, and IsCircle marks the circle. HasSize needs a diameter over 1.
                if (points.Count >= 2 && TryGetLargestCircle(nearby, out double diameter, out double circleX, out double circleY)) {
                    // The outline's center and diameter replace the label position entirely, so
                    // the column goes on the circle, not on the text.
                    metric.Width = metric.Depth = diameter;
                    metric.CenterX = circleX;
                    metric.CenterY = circleY;
                    metric.IsCircle = true;
                    metric.HasSize = diameter > 1.0;
                    // When a section is found inside the circle, its axis becomes the angle and
                    // HasSection is set. Matching later reads HasSection to require plate-parameter
                    // types.
                    if (TypeMakerHandler.TryGetSectionSizeDetailed(nearby, out _, out _, out _, out _, out double axisX, out double axisY)) {
                        // The axis angle is folded into (−π/2, π/2], since a section looks the
                        // same turned by π.
                        double angle = Math.Atan2(axisY, axisX);
                        while (angle <= -Math.PI / 2) angle += Math.PI;
                        while (angle > Math.PI / 2) angle -= Math.PI;
                        metric.Angle = angle;
                        metric.HasSection = true;
                    }
                } else if (points.Count >= 2) {
                    // Starts from the axis-aligned bounding box of all nearby points.
                    double minX = points.Min(p => p.X);
                    double maxX = points.Max(p => p.X);
                    double minY = points.Min(p => p.Y);
                    double maxY = points.Max(p => p.Y);
                    double width = maxX - minX;
                    double depth = maxY - minY;
                    double centerX = (minX + maxX) / 2.0;
                    double centerY = (minY + maxY) / 2.0;
                    double angle = 0;
                    var coords = points.Select(p => new double[] { p.X, p.Y }).ToList();
                    // The minimum-area rectangle is used when the classifier returns 1. On 2, its
                    // sides are swapped and the angle turned by π/2. Otherwise it is used only
                    // when tilted more than 1°: a 0.5° rectangle keeps the axis-aligned box.
                    if (ColumnGeometry.ComputeMinAreaRectangle(coords, out double rectW, out double rectH, out double rectAngle, out double rectX, out double rectY)) {
                        int orientation = ColumnGeometry.ClassifyLinearOrientation(coords, rectAngle, rectX, rectY, rectW, rectH);
                        if (orientation == 1) {
                            width = rectW;
                            depth = rectH;
                            centerX = rectX;
                            centerY = rectY;
                            angle = rectAngle;
                        } else if (orientation == 2) {
                            width = rectH;
                            depth = rectW;
                            centerX = rectX;
                            centerY = rectY;
                            angle = rectAngle + Math.PI / 2;
                        } else if (Math.Abs(rectAngle) > Math.PI / 180.0) {
                            width = rectW;
                            depth = rectH;
                            centerX = rectX;
                            centerY = rectY;
                            angle = rectAngle;
                        }
                    }
                    // For rectangles: Width = width along the angle, Depth = depth, Angle =
                    // angle in radians, CenterX/CenterY = center X/Y, all in mm. Both sides must
                    // exceed 1 for HasSize.
                    metric.Width = width;
                    metric.Depth = depth;
                    metric.Angle = angle;
                    metric.CenterX = centerX;
                    metric.CenterY = centerY;
                    metric.HasSize = width > 1.0 && depth > 1.0;
                }
                // Every label yields a metric, sized or not. Callers check HasSize.
                result.Add(metric);
            }
            return result;
        }

        // ---------------------------------------------------
        // 図面を解析する
        // ---------------------------------------------------

        // ファイルから柱情報を読み取り、柱情報の文字からサイズの候補を集計する
        private void AnalyzeCAD(Document doc)
        {
            // Preconditions: a picked CAD whose file still exists.
            try {
                if (cadInfo == null) { ErrorOccurred?.Invoke(Lang.T("Please pick the CAD data first.", "先にCADデータを選択してください。")); return; }
                if (!System.IO.File.Exists(cadInfo.FilePath)) { ErrorOccurred?.Invoke(Lang.T("CAD file not found.", "CADファイルが見つかりません。")); return; }

                // The scale must be current before reading, because ReadCadFile converts to mm
                // with it.
                CadMmPerUnit = CadUnits.MmPerUnit(doc, cadInfo.TypeId);
                var data = ReadCadFile(cadInfo.FilePath, TextColor, ColumnColor);
                var metrics = BuildMetrics(data);
                // Steel cores are searched only in Src mode. They change Width, Depth and Angle
                // for rectangles, and the grouping key.
                if (Mode == ColumnMode.Src) DetectSteel(metrics, data);

                var selected = SelectedTypes ?? new List<FamilySymbol>();
                var groups = new Dictionary<string, List<ColumnMetrics>>(StringComparer.Ordinal);
                foreach (var metric in metrics) {
                    if (!metric.HasSize) continue;
                    string label = NormText(metric.Anchor.Text);
                    if (string.IsNullOrEmpty(label)) continue;
                    // Sizes are rounded for grouping, so 599.6 and 600.2 share key 600. Circles
                    // key on the diameter alone, and steel cores add their rounded SteelDepth and
                    // SteelWidth.
                    long w = (long)Math.Round(metric.Width);
                    long h = (long)Math.Round(metric.Depth);
                    // Circle keys use the diameter only. Rectangle keys use width and depth.
                    string key = metric.IsCircle ? $"{label}{Strings.cmE()}{w}" : $"{label}{Strings.gS()}{w}{Strings.PU()}{h}";
                    if (metric.HasSteel) key += $"{Strings.cka()}{Math.Round(metric.SteelDepth)}{Strings.PU()}{Math.Round(metric.SteelWidth)}";
                    if (!groups.ContainsKey(key)) groups[key] = new List<ColumnMetrics>();
                    groups[key].Add(metric);
                }

                // One summary row per key, sorted naturally by label and then by width.
                AnalyzeResult = groups.Select(kv => BuildSizeInfo(kv.Value, selected))
                    .OrderBy(x => x.TextValue, NaturalStringComparer.Instance).ThenBy(x => x.Width_mm).ToList();
                // An empty result reports an error with the read diagnostics, but AnalyzeCompleted
                // still fires.
                if (AnalyzeResult.Count == 0) ErrorOccurred?.Invoke(Lang.T(Strings.cme(), Strings.cmF()) + data.DefaultLabel);
                AnalyzeCompleted?.Invoke();
            } catch (Exception ex) { ErrorOccurred?.Invoke(Lang.T("Failed to analyze CAD: " + ex.Message, "CADの解析に失敗しました: " + ex.Message)); }
        }

        private ColumnSizeInfo BuildSizeInfo(List<ColumnMetrics> group, List<FamilySymbol> selected)
        {
            // Label, shape and steel data come from the group's first metric. Width and depth are
            // group averages rounded to whole numbers.
            ColumnMetrics first = group[0];
            string label = NormText(first.Anchor.Text);
            double width = Math.Round(group.Average(x => x.Width));
            double depth = Math.Round(group.Average(x => x.Depth));
            string matchInfo;
            if (selected.Count == 0) {
                matchInfo = Lang.T(Strings.Chi(), Strings.cNK());
            } else {
                // Analysis matching never falls back. Src rectangles use the steel matcher, and
                // everything else uses MatchType on the averaged size.
                PlacementResult result = Mode == ColumnMode.Src && !first.IsCircle
                    ? MatchSteelType(label, first, selected, false)
                    : MatchType(label, width, depth, FilterByShape(selected, first), first.IsCircle, false, null);
                if (result.Symbol == null) {
                    matchInfo = Strings.aXU() + result.Reason;
                } else {
                    string prefix = result.Rotated
                        ? Lang.T(Strings.alt() + ProjUnits.AngDeg(90.0, true) + Strings.cNl(), Strings.alt() + ProjUnits.AngDeg(90.0, true) + Strings.cNM())
                        : Strings.alt();
                    matchInfo = prefix + result.Symbol.Name;
                }
            }
            return new ColumnSizeInfo {
                TextValue = label,
                Width_mm = width,
                Height_mm = depth,
                SizeText = first.HasSteel ? FormatCandidate(first) : FormatSize(width, depth, first.IsCircle),
                Count = group.Count,
                MatchInfo = matchInfo
            };
        }

        internal static string FormatSize(double width, double depth, bool isCircle)
        {
            // Rectangles print width then depth. Circles print a prefix and the diameter, since
            // Width holds it.
            if (!isCircle) return ProjUnits.LenMm(width, false) + Strings.bcR() + ProjUnits.LenMm(depth, false);
            return Strings.CSR() + ProjUnits.LenMm(width, false);
        }

        internal static string FormatCandidate(ColumnMetrics metric)
        {
            string text = FormatSize(metric.Width, metric.Depth, metric.IsCircle);
            // Steel adds SteelDepth and SteelWidth. WebThickness and FlangeThickness are added only when both are
            // positive.
            if (metric.HasSteel) {
                text = text + Strings.CSq() + ProjUnits.LenMm(metric.SteelDepth, false) + Strings.COy() + ProjUnits.LenMm(metric.SteelWidth, false)
                    + (metric.WebThickness > 0 && metric.FlangeThickness > 0 ? Strings.COy() + ProjUnits.LenMm(metric.WebThickness, false) + Strings.COy() + ProjUnits.LenMm(metric.FlangeThickness, false) : "")
                    + Strings.bA();
            }
            return text;
        }

        // 柱形状の内側にある鉄骨の線を探し、鉄骨の寸法と向きを記録する
        private void DetectSteel(List<ColumnMetrics> metrics, ExportData data)
        {
            // When SteelColor is set and differs from the column color, the file is read again
            // with that color as the outline color. Circle outlines and curves with fewer than two
            // points are excluded.
            List<PolylineData> steel = SteelColor < 0 || SteelColor == ColumnColor ? data.Polylines : ReadCadFile(cadInfo.FilePath, TextColor, SteelColor).Polylines;
            steel = steel.Where(p => p.Circle == null && !(p.Points.Count < 2)).ToList();
            foreach (var metric in metrics) {
                if (!metric.HasSize) continue;
                List<PolylineData> inside;
                if (metric.IsCircle) {
                    double radius = metric.Width / 2.0;
                    // Every point must lie within the radius minus 2%. Example: radius 300 leaves
                    // 294.
                    double margin = radius * 0.02;
                    inside = steel.Where(pl => pl.Points.All(p =>
                        Math.Sqrt((p.X - metric.CenterX) * (p.X - metric.CenterX) + (p.Y - metric.CenterY) * (p.Y - metric.CenterY)) < radius - margin)).ToList();
                } else {
                    double cos = Math.Cos(metric.Angle);
                    double sin = Math.Sin(metric.Angle);
                    // Points are rotated into the outline's own axes and must lie within half of
                    // each side, minus 1% of the longer side.
                    double margin = Math.Max(metric.Width, metric.Depth) * 0.01;
                    inside = steel.Where(pl => pl.Points.All(p => {
                        double dx = p.X - metric.CenterX;
                        double dy = p.Y - metric.CenterY;
                        double lx = dx * cos + dy * sin;
                        double ly = -dx * sin + dy * cos;
                        return Math.Abs(lx) < metric.Width / 2.0 - margin && Math.Abs(ly) < metric.Depth / 2.0 - margin;
                    })).ToList();
                }
                // Outputs s, t, u and v go to SteelWidth, SteelDepth, WebThickness and
                // FlangeThickness, in that order.
                if (inside.Count == 0 || !TypeMakerHandler.TryGetSectionSizeDetailed(inside, out double s, out double t, out double u, out double v, out double axisX, out double axisY)) continue;

                // SteelDepth and SteelWidth are later compared with the type's flange and web values,
                // and WebThickness and FlangeThickness with its plate values.
                metric.HasSteel = true;
                metric.SteelDepth = t;
                metric.SteelWidth = s;
                metric.WebThickness = u;
                metric.FlangeThickness = v;
                foreach (var pl in inside) {
                    // Steel curve handles are added to the metric's handles without duplicates.
                    if (pl.Handle != null && !metric.Handles.Contains(pl.Handle)) metric.Handles.Add(pl.Handle);
                }
                double angle = Math.Atan2(axisY, axisX);
                while (angle <= -Math.PI / 2) angle += Math.PI;
                while (angle > Math.PI / 2) angle -= Math.PI;
                // For circles only the angle changes, and HasSection is set the same way as in
                // BuildMetrics.
                if (metric.IsCircle) {
                    metric.HasSection = true;
                    metric.Angle = angle;
                } else {
                    // 柱形状の四隅を鉄骨の軸で測り直す
                    double cos = Math.Cos(metric.Angle);
                    double sin = Math.Sin(metric.Angle);
                    // The outline corners are re-measured along the steel axis, and Angle then
                    // follows the steel. A 600×400 outline at 0 rad with the axis at 90° becomes
                    // Width 400, Depth 600.
                    double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
                    foreach (int sxSign in new[] { -1, 1 }) {
                        foreach (int sySign in new[] { -1, 1 }) {
                            double lx = sxSign * metric.Width / 2.0;
                            double ly = sySign * metric.Depth / 2.0;
                            double wx = lx * cos - ly * sin;
                            double wy = lx * sin + ly * cos;
                            double ax = wx * axisX + wy * axisY;
                            double ay = -wx * axisY + wy * axisX;
                            minX = Math.Min(minX, ax);
                            maxX = Math.Max(maxX, ax);
                            minY = Math.Min(minY, ay);
                            maxY = Math.Max(maxY, ay);
                        }
                    }
                    metric.Width = maxX - minX;
                    metric.Depth = maxY - minY;
                    metric.Angle = angle;
                }
            }
        }

        /// <summary>
        /// Takes the first parameter whose definition name matches exactly and holds a positive
        /// length, converted from feet to mm. Returns 0 when none does.
        /// </summary>
        private static double ReadDimension(FamilySymbol symbol, params string[] names)
        {
            foreach (string name in names) {
                Parameter p = symbol.LookupParameter(name);
                if (p != null && p.Definition != null && string.Equals(p.Definition.Name, name, StringComparison.Ordinal)
                    && p.StorageType == StorageType.Double && p.AsDouble() > 0) {
                    return p.AsDouble() * 304.8;
                }
            }
            return 0;
        }

        private static bool TryGetSteelDimensions(FamilySymbol symbol, out double width, out double depth, out double flange, out double web)
        {
            width = ReadDimension(symbol, Strings.BcV(), Strings.BEM(), Strings.CVg(), Strings.CUh());
            depth = ReadDimension(symbol, Strings.CKr(), Strings.BEN(), Strings.CVJ(), Strings.CVK(), Strings.CUi());
            flange = ReadDimension(symbol, Strings.abX(), Strings.CSz(), Strings.CsA(), Strings.Csa(), Strings.cmf(), Strings.CVL());
            web = ReadDimension(symbol, Strings.buN(), Strings.CsB(), Strings.Csb(), Strings.CsC(), Strings.cmG(), Strings.CVM());
            // A type counts as a steel type only when all four values are positive.
            return width > 0 && depth > 0 && flange > 0 && web > 0;
        }

        // 鉄骨入りの角柱に合うタイプを探す
        private PlacementResult MatchSteelType(string label, ColumnMetrics metric, List<FamilySymbol> types, bool allowFallback)
        {
            // Filters in order: any types at all, steel found, name token match, steel dimensions
            // present. Each filter has its own reason text.
            if (types == null || types.Count == 0) return new PlacementResult { Reason = Lang.T(Strings.CHe(), Strings.CHF()) };
            if (!metric.HasSteel) return new PlacementResult { Reason = Lang.T(Strings.Bv() + label + Strings.cmg(), Strings.Bv() + label + Strings.cmH()) };
            string key = NormText(label);
            var named = types.Where(t => IsNameMatch(NormText(t.Name), key)).ToList();
            if (named.Count == 0) {
                return new PlacementResult { Reason = Lang.T(Strings.CHf() + label + Strings.CHG(), Strings.CHg() + label + Strings.Bv()) + DescribeCandidates(types) };
            }
            var steelTypes = named.Where(t => TryGetSteelDimensions(t, out _, out _, out _, out _)).ToList();
            if (steelTypes.Count == 0) return new PlacementResult { Reason = Lang.T(Strings.Bv() + label + Strings.cmh(), Strings.Bv() + label + Strings.cmI()) };
            foreach (var t in steelTypes) {
                TryGetSteelDimensions(t, out double w, out double d, out double flange, out double web);
                // Outline width and depth and both steel sizes must each be within 5%, and the
                // plate check must also pass. The first such type in list order wins.
                if (Near(w, metric.Width) && Near(d, metric.Depth) && Near(flange, metric.SteelDepth) && Near(web, metric.SteelWidth) && PlateMatches(t, metric))
                    return new PlacementResult { Symbol = t };
            }
            string size = FormatCandidate(metric);
            // With fallback allowed, the first steel type is used and Fallback records the
            // measured size next to that type's name.
            if (allowFallback) return new PlacementResult { Symbol = steelTypes[0], Fallback = size + Strings.bj() + steelTypes[0].Name };
            return new PlacementResult { Reason = Lang.T($"{Strings.Bv()}{label}{Strings.bPV()}{size}{Strings.cmi()}", Strings.cmJ() + label + Strings.bPV() + size) };
        }

        private static bool PlateMatches(FamilySymbol symbol, ColumnMetrics metric)
        {
            // A missing value on either side passes. Otherwise the tolerance is the larger of 1 mm
            // and 10% of the measured value: 1 for 9, 2.5 for 25.
            Func<double, double, bool> close = (a, b) => a <= 0 || b <= 0 || Math.Abs(a - b) <= Math.Max(1.0, b * 0.1);
            return close(ReadDimension(symbol, Strings.CSs(), Strings.CST(), Strings.CSt(), Strings.CSu(), Strings.CSv()), metric.WebThickness)
                && close(ReadDimension(symbol, Strings.CSW(), Strings.CSw(), Strings.CSX(), Strings.CSY(), Strings.CSZ()), metric.FlangeThickness);
        }

        // 鉄骨入りの円柱では、板寸法を持つタイプを鉄骨寸法で絞り込む
        private List<FamilySymbol> FilterByShape(List<FamilySymbol> types, ColumnMetrics metric)
        {
            // Applies only to circles with a steel core. Any other case returns the list
            // unchanged.
            if (types == null || metric == null || !metric.IsCircle || !metric.HasSteel) return types;
            return types.Where(t => {
                // Types without plate parameters are kept. Types with them must match the steel
                // sizes and plates.
                if (!HasPlateParams(t)) return true;
                double flange = ReadDimension(t, Strings.abX(), Strings.CSz(), Strings.CsA(), Strings.Csa(), Strings.cmf(), Strings.CVL());
                double web = ReadDimension(t, Strings.buN(), Strings.CsB(), Strings.Csb(), Strings.CsC(), Strings.cmG(), Strings.CVM());
                if ((flange <= 0 || Near(flange, metric.SteelDepth)) && (web <= 0 || Near(web, metric.SteelWidth))) return PlateMatches(t, metric);
                return false;
            }).ToList();
        }

        private static bool HasPlateParams(FamilySymbol symbol)
        {
            // True when the type has any one of the ten plate parameter names.
            foreach (string name in new[] { Strings.CSs(), Strings.CST(), Strings.CSt(), Strings.CSW(), Strings.CSw(), Strings.CSX(), Strings.CSu(), Strings.CSY(), Strings.CSv(), Strings.CSZ() }) {
                if (symbol.LookupParameter(name) != null) return true;
            }
            return false;
        }

        // 文字とサイズに合うタイプを探す (円柱は直径、角柱は幅・奥行き)
        private PlacementResult MatchType(string label, double width, double depth, List<FamilySymbol> types, bool isCircle = false, bool allowFallback = false, bool? wantPlates = null)
        {
            // Name matching comes first. With no named type, the reason lists candidate types from
            // the first type's family.
            if (types == null || types.Count == 0) return new PlacementResult { Reason = Lang.T(Strings.CHe(), Strings.CHF()) };
            string key = NormText(label);
            var named = types.Where(t => IsNameMatch(NormText(t.Name), key)).ToList();
            if (named.Count == 0) {
                return new PlacementResult { Reason = Lang.T(Strings.CHf() + label + Strings.CHG(), Strings.CHg() + label + Strings.Bv()) + DescribeCandidates(types) };
            }

            if (isCircle) {
                // For circles, wantPlates keeps only types whose plate parameters are present
                // (true) or absent (false). Null skips this filter.
                if (wantPlates.HasValue) {
                    var shaped = named.Where(t => HasPlateParams(t) == wantPlates.Value).ToList();
                    if (shaped.Count == 0) {
                        return new PlacementResult {
                            Reason = wantPlates.Value
                                ? Lang.T(Strings.Bv() + label + Strings.cmk(), Strings.Bv() + label + Strings.cmL())
                                : Lang.T(Strings.Bv() + label + Strings.cmj(), Strings.Bv() + label + Strings.cmK())
                        };
                    }
                    named = shaped;
                }
                foreach (var t in named) {
                    // The first named type whose diameter is within 5% of the measured diameter
                    // wins.
                    if (TryGetSizeFromName(t, out double diameter) && Near(diameter, width)) return new PlacementResult { Symbol = t };
                }
                if (allowFallback) {
                    var fallback = named.FirstOrDefault(t => TryGetSizeFromName(t, out _)) ?? named[0];
                    return new PlacementResult { Symbol = fallback, Fallback = Strings.CSR() + ProjUnits.LenMm(width, false) + Strings.bj() + fallback.Name };
                }
                return new PlacementResult {
                    Reason = Lang.T($"{Strings.Bv()}{label}{Strings.cml()}{ProjUnits.LenMm(width, false)}{Strings.cmM()}",
                        Strings.cmm() + label + Strings.cml() + ProjUnits.LenMm(width, false))
                };
            }

            var direct = new List<FamilySymbol>();
            var rotated = new List<FamilySymbol>();
            foreach (var t in named) {
                // Types that report a diameter are left out of rectangle matching.
                if (TryGetSizeFromName(t, out _)) continue;
                // Named width and depth parameters are tried first. When they miss, any two
                // distinct length parameters of the type may match the pair.
                if (TryGetWidthDepth(t, out double w, out double d)) {
                    if (Near(w, width) && Near(d, depth)) { direct.Add(t); continue; }
                    if (Near(w, depth) && Near(d, width)) { rotated.Add(t); continue; }
                }
                var lengths = GetLengthValues(t);
                if (MatchesPair(lengths, width, depth)) direct.Add(t);
                else if (MatchesPair(lengths, depth, width)) rotated.Add(t);
            }
            // An unturned match is preferred. A turned match means placing the type rotated by
            // 90°.
            if (direct.Count > 0) return new PlacementResult { Symbol = direct[0], Rotated = false };
            if (rotated.Count > 0) return new PlacementResult { Symbol = rotated[0], Rotated = true };

            if (allowFallback) {
                var fallback = named.FirstOrDefault(t => !TryGetSizeFromName(t, out _)) ?? named[0];
                // The fallback is turned only when neither the type nor the drawing is square and
                // their longer sides point different ways. Example: drawing 600×400 with type
                // 400×600 turns it.
                bool turn = TryGetWidthDepth(fallback, out double typeWidth, out double typeDepth) && Math.Abs(typeWidth - typeDepth) > 1.0 && Math.Abs(width - depth) > 1.0 && !(typeWidth > typeDepth == width > depth);
                return new PlacementResult {
                    Symbol = fallback,
                    Rotated = turn,
                    Fallback = $"{ProjUnits.LenMm(width, false)}{Strings.PU()}{ProjUnits.LenMm(depth, false)}{Strings.bj()}{fallback.Name}"
                };
            }
            return new PlacementResult {
                Reason = Lang.T($"{Strings.Bv()}{label}{Strings.bPV()}{ProjUnits.LenMm(width, false)}{Strings.PU()}{ProjUnits.LenMm(depth, false)}{Strings.CHH()}",
                    $"{Strings.CHh()}{label}{Strings.bPV()}{ProjUnits.LenMm(width, false)}{Strings.PU()}{ProjUnits.LenMm(depth, false)}")
            };
        }

        private bool Near(double value, double target)
        {
            // Measured relative to the target, and false whenever the target is zero or negative.
            return target > 0 && Math.Abs(value - target) / target <= SizeTolerance;
        }

        private static string DescribeCandidates(List<FamilySymbol> types)
        {
            try {
                if (types == null || types.Count == 0) return "";
                string family = null;
                try { family = types[0].FamilyName; } catch { }
                var names = types.Select(t => t.Name).Take(4).ToList();
                // Shows the first four type names and the count of the remaining ones.
                string more = types.Count <= 4
                    ? ""
                    : Lang.T($"{Strings.aGf()}{types.Count - 4}{Strings.Tb()}", $"{Strings.aIG()}{types.Count - 4}{Strings.dy()}");
                return Lang.T(Strings.cmN() + family + Strings.aGn(), Strings.cmn() + family + Strings.aGn()) + string.Join(Strings.Bz(), names) + more;
            } catch {
                return "";
            }
        }

        private static bool TryGetWidthDepth(FamilySymbol symbol, out double width, out double depth)
        {
            width = depth = 0;
            // Takes the first positive value in each name list. Unlike ReadDimension, it does not
            // also compare the definition name.
            Func<string[], double> read = names => {
                foreach (string name in names) {
                    Parameter p = symbol.LookupParameter(name);
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0) return p.AsDouble() * 304.8;
                }
                return 0;
            };
            width = read(new[] { Strings.BcV(), Strings.buN(), Strings.CVg(), Strings.CVH(), Strings.CUh(), Strings.BEM(), Strings.CVI() });
            depth = read(new[] { Strings.CKr(), Strings.abX(), Strings.CVJ(), Strings.Bhe(), Strings.CfS(), Strings.CUi(), Strings.BEN(), Strings.CVK() });
            return width > 0 && depth > 0;
        }

        private List<double> GetLengthValues(FamilySymbol symbol)
        {
            var values = new List<double>();
            // Collects every positive length-type parameter of the type, converted from feet to
            // mm.
            foreach (Parameter p in symbol.Parameters) {
                if (p.StorageType == StorageType.Double && IsLengthParam(p)) {
                    double v = p.AsDouble();
                    if (!(v <= 0)) values.Add(v * 304.8);
                }
            }
            return values;
        }

        private bool IsLengthParam(Parameter p)
        {
            try {
                return p.Definition.GetDataType() == SpecTypeId.Length;
            } catch {
                return false;
            }
        }

        // 一方の寸法に最も近い値と、それとは別の値でもう一方の寸法が揃うか
        private bool MatchesPair(List<double> values, double first, double second)
        {
            // Picks the value closest to first (within 5%), then looks for a different entry near
            // second. Example: values [600, 400, 50] with first 400 and second 600 returns true. A
            // single value never matches.
            if (values == null || values.Count < 2) return false;
            int best = -1;
            double bestDiff = double.MaxValue;
            for (int i = 0; i < values.Count; i++) {
                double diff = Math.Abs(values[i] - first) / first;
                if (diff <= SizeTolerance && diff < bestDiff) {
                    bestDiff = diff;
                    best = i;
                }
            }
            if (best < 0) return false;
            for (int i = 0; i < values.Count; i++) {
                if (i != best && Math.Abs(values[i] - second) / second <= SizeTolerance) return true;
            }
            return false;
        }

        private static bool IsNameMatch(string typeName, string label)
        {
            // Matches on an equal name, a leading token, or a token anywhere bounded by
            // non-alphanumerics. Label "C1" matches "C1-600X600" and "SRC_C1" but not "C10" or
            // "C1A".
            if (string.IsNullOrEmpty(typeName) || string.IsNullOrEmpty(label)) return false;
            if (typeName == label) return true;
            if (StartsWithToken(typeName, label)) return true;
            if (ContainsToken(typeName, label)) return true;
            return false;
        }

        // 既存の柱と重なる場合にどうするかを尋ねる
        private PlacementChoice AskExistingChoice(int count)
        {
            // Cancel is both the default and the result of closing the dialog. CommandLink1
            // returns Place, CommandLink2 Replace and CommandLink3 Skip, and PlaceColumns decides
            // what each one does.
            var dialog = new TaskDialog(Strings.cmO());
            dialog.MainInstruction = Lang.T($"{Strings.cmo()}{count}{Strings.bxs()}", $"{Strings.bxT()}{count}{Strings.cmP()}");
            dialog.MainContent = Lang.T(Strings.cmp(), Strings.cmQ());
            dialog.AllowCancellation = true;
            dialog.CommonButtons = TaskDialogCommonButtons.Cancel;
            dialog.DefaultButton = TaskDialogResult.Cancel;
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Lang.T(Strings.CHk(), Strings.CHL()), Lang.T(Strings.cmq(), Strings.cmR()));
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Lang.T(Strings.bxX(), Strings.bxx()), Lang.T(Strings.cmr(), Strings.cmS()));
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, Lang.T(Strings.CHn(), Strings.CHO()), Lang.T(Strings.cms(), Strings.cmT()));
            TaskDialogResult result = dialog.Show();
            if (result == TaskDialogResult.CommandLink1) return PlacementChoice.Place;
            if (result == TaskDialogResult.CommandLink2) return PlacementChoice.Replace;
            if (result == TaskDialogResult.CommandLink3) return PlacementChoice.Skip;
            return PlacementChoice.Cancel;
        }

        // ---------------------------------------------------
        // 柱を配置する
        // ---------------------------------------------------
        private void PlaceColumns(Document doc)
        {
            // Requires a picked CAD with an existing file, at least one selected type, and a base
            // level.
            try {
                if (cadInfo == null) { ErrorOccurred?.Invoke(Lang.T(Strings.CHp(), Strings.CHQ())); return; }
                if (!System.IO.File.Exists(cadInfo.FilePath)) { ErrorOccurred?.Invoke(Lang.T("CAD file not found.", "CADファイルが見つかりません。")); return; }
                if (SelectedTypes == null || SelectedTypes.Count == 0) { ErrorOccurred?.Invoke(Lang.T(Strings.CHq(), Strings.CHR())); return; }
                if (SelectedLevel == null) { ErrorOccurred?.Invoke(Lang.T(Strings.CHr(), Strings.CHS())); return; }

                CadMmPerUnit = CadUnits.MmPerUnit(doc, cadInfo.TypeId);
                var data = ReadCadFile(cadInfo.FilePath, TextColor, ColumnColor);
                var metrics = BuildMetrics(data);
                if (Mode == ColumnMode.Src) DetectSteel(metrics, data);

                // The top is the lowest level above the selected one. When there is none, columns
                // get a fixed length instead.
                Level topLevel = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation).FirstOrDefault(l => l.Elevation > SelectedLevel.Elevation);

                var planned = new List<PlacedColumn>();
                var skipped = new Dictionary<string, int>();
                foreach (var metric in metrics) {
                    // Unsized labels are tallied as skip reasons rather than silently dropped.
                    if (!metric.HasSize) {
                        CountReason(skipped, Lang.T(string.Concat(Strings.Bv(), metric.Anchor.Text, Strings.CHs()), string.Concat(Strings.CHT(), metric.Anchor.Text, Strings.Bv())));
                        continue;
                    }
                    PlacementResult result;
                    // For circles the HasSection flag (steel section found) is passed as wantPlates.
                    // Rectangles in Src mode go to the steel matcher.
                    if (Mode != ColumnMode.Src || metric.IsCircle) {
                        // TypeOnlyMatch.Enabled permits fallback picks, which are recorded in
                        // Fallback and exported after placing.
                        result = MatchType(NormText(metric.Anchor.Text), metric.Width, metric.Depth, FilterByShape(SelectedTypes, metric),
                            metric.IsCircle, TypeOnlyMatch.Enabled, metric.IsCircle ? metric.HasSection : (bool?)null);
                    } else {
                        result = MatchSteelType(NormText(metric.Anchor.Text), metric, SelectedTypes, TypeOnlyMatch.Enabled);
                    }
                    if (result.Symbol == null) {
                        CountReason(skipped, result.Reason);
                        continue;
                    }
                    // The mm center becomes feet and then model coordinates through the link
                    // transform.
                    var local = new XYZ(metric.CenterX / 304.8, metric.CenterY / 304.8, 0);
                    planned.Add(new PlacedColumn {
                        Point = cadInfo.Transform.OfPoint(local),
                        Symbol = result.Symbol,
                        Rotated = result.Rotated,
                        Label = NormText(metric.Anchor.Text),
                        SizeText = FormatCandidate(metric),
                        Metrics = metric,
                        Fallback = result.Fallback
                    });
                }

                // 300mm 以内にあり、高さ方向に重なる既存の柱を探す
                double nearFt = 300.0 / 304.8;
                // Existing columns come from the whole model, on every level. Only their location
                // point and bounding box are kept.
                var existing = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().Cast<FamilyInstance>()
                    .Select(fi => new { fi.Id, Pt = (fi.Location as LocationPoint)?.Point, Box = fi.get_BoundingBox(null) })
                    .Where(x => x.Pt != null).ToList();
                double baseZ = SelectedLevel.Elevation;
                // With no upper level the checked height range is 3000 mm (in feet) above the
                // base.
                double topZ = topLevel != null ? topLevel.Elevation : baseZ + 3000.0 / 304.8;
                double epsilon = 10.0 / 304.8;
                foreach (var col in planned) {
                    foreach (var other in existing) {
                        double dx = other.Pt.X - col.Point.X;
                        double dy = other.Pt.Y - col.Point.Y;
                        if (Math.Sqrt(dx * dx + dy * dy) > nearFt) continue;
                        // An existing column without a bounding box always counts. Otherwise it
                        // counts unless it ends within 10 mm above the base or starts within 10 mm
                        // below the top. Example: one whose top sits 5 mm above the base does not
                        // count.
                        if (other.Box == null || !(other.Box.Max.Z <= baseZ + epsilon) && !(other.Box.Min.Z >= topZ - epsilon)) col.Existing.Add(other.Id);
                    }
                }

                int duplicates = planned.Count(c => c.Existing.Count > 0);
                // With no overlaps the dialog is not shown, and the choice has no effect.
                PlacementChoice choice = PlacementChoice.Skip;
                if (duplicates > 0) {
                    choice = AskExistingChoice(duplicates);
                    // Cancel ends before the transaction starts and clears both result lists.
                    if (choice == PlacementChoice.Cancel) {
                        PlacedRows = new List<ColumnResultRow>();
                        SkippedRows = new List<ColumnResultRow>();
                        PlacementSummary = Lang.T(Strings.CHt(), Strings.CHU());
                        PlacementCompleted?.Invoke(PlacementSummary);
                        return;
                    }
                }

                var placed = new List<Tuple<string, string, string, string>>();
                var fallbacks = new List<KeyValuePair<ElementId, string>>();
                int newCount = 0;
                int overlapCount = 0;
                int replacedCount = 0;
                using (var tx = new Transaction(doc, Strings.cmt())) {
                    tx.Start();
                    foreach (var col in planned) {
                        bool hasExisting = col.Existing.Count > 0;
                        // With Place chosen, overlapping columns are left out and tallied. With
                        // Skip chosen, they fall through and are placed beside the existing ones
                        // as overlaps.
                        if (hasExisting && choice == PlacementChoice.Place) {
                            CountReason(skipped, Lang.T(string.Concat(Strings.Bv(), col.Label, Strings.cmU()), string.Concat(Strings.Bv(), col.Label, Strings.cmu())));
                            continue;
                        }
                        if (hasExisting && choice == PlacementChoice.Replace) {
                            // A failed delete is tallied, and the new column is still placed.
                            foreach (ElementId id in col.Existing) {
                                try {
                                    doc.Delete(id);
                                } catch {
                                    CountReason(skipped, Lang.T(string.Concat(Strings.Bv(), col.Label, Strings.cmV()), string.Concat(Strings.Bv(), col.Label, Strings.cmv())));
                                }
                            }
                        }
                        FamilySymbol symbol = col.Symbol;
                        if (!symbol.IsActive) {
                            symbol.Activate();
                            doc.Regenerate();
                        }
                        try {
                            // A null instance is passed over with no tally.
                            FamilyInstance inst = doc.Create.NewFamilyInstance(col.Point, symbol, SelectedLevel, StructuralType.Column);
                            if (inst == null) continue;
                            // With a top level, both offsets are set to zero. Without one, the
                            // column gets a fixed 3000 mm length.
                            if (topLevel != null) {
                                SetParam(inst, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, topLevel.Id);
                                SetParam(inst, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, 0.0);
                                SetParam(inst, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, 0.0);
                            } else {
                                SetParam(inst, BuiltInParameter.INSTANCE_LENGTH_PARAM, 3000.0 / 304.8);
                            }
                            // A turned type adds 90° to the measured angle. Example: an angle of
                            // 0.1 rad on a turned type gives π/2 + 0.1.
                            double angle = (col.Rotated ? Math.PI / 2 : 0) + (col.Metrics?.Angle ?? 0);
                            if (Math.Abs(angle) > 1e-9) {
                                Line axis = Line.CreateBound(col.Point, col.Point + XYZ.BasisZ);
                                ElementTransformUtils.RotateElement(doc, inst.Id, axis, angle);
                            }
                            // The record keeps the handler's colors, symbol and turned state.
                            // CompareRevision later reads these colors back to re-read the
                            // drawing.
                            ColumnSnapshot.StoreIn(inst, ColumnSnapshot.Create(col.Metrics, cadInfo.FilePath, TextColor, ColumnColor, col.Point, symbol, col.Rotated));

                            string status;
                            if (hasExisting && choice == PlacementChoice.Replace) {
                                status = Lang.T(Strings.bYk(), Strings.ayV());
                                replacedCount++;
                            } else if (hasExisting) {
                                status = Lang.T(Strings.CHX(), Strings.bYK());
                                overlapCount++;
                            } else {
                                status = Lang.T(Strings.CHx(), Strings.bYJ());
                                newCount++;
                            }
                            if (col.Fallback != null) {
                                status += Lang.T(Strings.CHY(), Strings.CHy());
                                // Fallback picks are collected per element for
                                // TypeOnlyMatch.Export after the commit.
                                fallbacks.Add(new KeyValuePair<ElementId, string>(inst.Id, string.Concat(col.Label, Strings.oZ(), col.Fallback)));
                            }
                            placed.Add(Tuple.Create(col.Label, col.SizeText, symbol.Name, status));
                        } catch (Exception ex) {
                            CountReason(skipped, Lang.T(string.Concat(Strings.CHZ(), ex.Message), string.Concat(Strings.CHz(), ex.Message)));
                        }
                    }
                    TxCheck.CommitOrThrow(tx);
                }

                TypeOnlyMatch.Export(doc, Lang.T("column", Strings.cmW()), fallbacks);

                // Identical label, size, type and status rows are merged with a count.
                PlacedRows = placed.GroupBy(t => new { t.Item1, t.Item2, t.Item3, t.Item4 })
                    .Select(g => new ColumnResultRow { Text = g.Key.Item1, SizeText = g.Key.Item2, TypeName = g.Key.Item3, Status = g.Key.Item4, Count = g.Count() })
                    .OrderBy(r => r.Text, NaturalStringComparer.Instance).ThenBy(r => r.SizeText).ToList();
                SkippedRows = skipped.Select(kv => new ColumnResultRow { Text = kv.Key, Status = Lang.T(Strings.cIl(), Strings.aNZ()), Count = kv.Value })
                    .OrderByDescending(r => r.Count).ToList();
                int skippedCount = skipped.Values.Sum();
                PlacementSummary = Lang.T(
                    $"{Strings.bYN()}{newCount}{Strings.bYn()}{replacedCount}{Strings.bYO()}{overlapCount}{Strings.bYo()}{skippedCount}",
                    $"{Strings.bYP()}{newCount}{Strings.bYp()}{replacedCount}{Strings.bYQ()}{overlapCount}{Strings.aQW()}{skippedCount}");
                PlacementCompleted?.Invoke(PlacementSummary);
            } catch (Exception ex) {
                // The error text includes the stack trace as well as the message.
                ErrorOccurred?.Invoke(Lang.T(string.Concat(Strings.Cha(), ex.Message, Strings.gz(), ex.StackTrace), string.Concat(Strings.ChB(), ex.Message, Strings.gz(), ex.StackTrace)));
            }
        }

        private void CountReason(Dictionary<string, int> counts, string reason)
        {
            // A missing reason is tallied under a shared default text.
            if (string.IsNullOrEmpty(reason)) reason = Lang.T(Strings.Cgb(), Strings.CgC());
            if (!counts.ContainsKey(reason)) counts[reason] = 0;
            counts[reason]++;
        }

        private void SetParam(FamilyInstance inst, BuiltInParameter bip, object value)
        {
            // A missing or read-only parameter is skipped silently. Only ElementId and double
            // values are written; any other value type is ignored.
            Parameter p = inst.get_Parameter(bip);
            if (p == null || p.IsReadOnly) return;
            if (value is ElementId id) {
                p.Set(id);
                return;
            }
            if (value is double d) p.Set(d);
        }

        private static double Distance2D(XYZ a, XYZ b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static bool StartsWithToken(string text, string token)
        {
            // The token must end at the string's end or before a non-alphanumeric character.
            if (!text.StartsWith(token, StringComparison.Ordinal)) return false;
            if (text.Length == token.Length) return true;
            return !char.IsLetterOrDigit(text[token.Length]);
        }

        private static bool ContainsToken(string text, string token)
        {
            int index = 0;
            // Searches on from one past each hit, so overlapping occurrences are also tested.
            while ((index = text.IndexOf(token, index, StringComparison.Ordinal)) >= 0) {
                int end = index + token.Length;
                bool endOk = end >= text.Length || !char.IsLetterOrDigit(text[end]);
                if ((index == 0 || !char.IsLetterOrDigit(text[index - 1])) & endOk) return true;
                index++;
            }
            return false;
        }

        private static string NormText(string s)
        {
            // Example: " c 1 " becomes "C1". Null or empty input becomes "".
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Trim();
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", "");
            return s.ToUpper();
        }

        /// <summary>
        /// Symbol is null when Reason explains the miss. Fallback is set only when a type was
        /// picked without a size match.
        /// </summary>
        private class PlacementResult
        {
            public FamilySymbol Symbol;
            public bool Rotated;
            public string Reason;
            public string Fallback;
        }

        /// <summary>
        /// Existing is filled by the overlap scan in PlaceColumns and drives the dialog and
        /// per-column handling.
        /// </summary>
        private class PlacedColumn
        {
            public XYZ Point;
            public FamilySymbol Symbol;
            public bool Rotated;
            public string Label;
            public string SizeText;
            public ColumnMetrics Metrics;
            public string Fallback;
            public List<ElementId> Existing = new List<ElementId>();
        }

        /// <summary>
        /// PlaceColumns decides what each value does: Replace deletes overlapping columns, Place
        /// leaves the new ones out, and Skip places them anyway.
        /// </summary>
        private enum PlacementChoice
        {
            Cancel = 0,
            Replace = 1,
            Skip = 2,
            Place = 3,
        }
    }
}

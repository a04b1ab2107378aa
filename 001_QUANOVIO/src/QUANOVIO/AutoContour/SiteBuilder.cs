/*
 * Turns a SiteDataset into Revit geometry by extruding each building outline into a Mass-category
 * DirectShape solid, then hands terrain creation to one of three builders chosen by the options'
 * Style. ComputeAnchor gives the XY origin that every coordinate is shifted by before conversion
 * to feet, so Build and the terrain builders must receive that same anchor for buildings and
 * ground to line up. Buildings are seated on the ground: a TerrainZ sampler over the contours
 * gives each footprint's ground height, optionally floored to a step, and the solid starts 0.5
 * units below it. Counts and messages are gathered in one SiteBuildResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Failures;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoContour
{
    /// <summary>
    /// 依 <see cref="SiteDataset"/> 建樓體（DirectShape 實體）與「地形」外觀。
    /// 地形依 <see cref="SiteOptions.Style"/> 建成堆疊薄板、Mesh 或 Toposolid。
    /// </summary>
    public static class SiteBuilder
    {
        /// <summary>1 m = 3.280839895 ft（Revit .NET API 的長度單位是「呎」）。</summary>
        private const double FeetPerMeter = 3.280839895013123;

        // -------- 與地形共用的定位 --------

        /// <summary>
        /// 算出統一座標原點 (<paramref name="ax"/>、<paramref name="ay"/>)：
        /// 有等高線就取等高線範圍的中心；否則取建物輪廓與等高線全部點的範圍中心；
        /// 都沒有點就是 (0, 0)。
        /// </summary>
        public static void ComputeAnchor(SiteDataset set, out double ax, out double ay)
        {
            // When the contour box is valid, the anchor is its centre and buildings are ignored.
            // For example, contours spanning X 100..300 and Y 50..150 give (200, 100).
            if (set != null && set.Contours != null && set.Contours.Count > 0)
            {
                // 等高線範圍（Bounding Box）的中心
                var box = SiteBounds.FromPoints(set.Contours.SelectMany(c => c.Points));
                // A null or invalid box falls through to the fallback below, which also includes
                // building outlines.
                if (box != null && box.IsValid)
                {
                    ax = (box.MinX + box.MaxX) / 2.0;
                    ay = (box.MinY + box.MaxY) / 2.0;
                    return;
                }
            }

            // 沒有等高線（例如只匯了建物）——退回整個資料集的範圍
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            bool anyPoint = false;
            // Shared min/max accumulator for outlines and contours; anyPoint stays false only if
            // neither list has a single point.
            Action<IEnumerable<SitePoint>> acc = pts =>
            {
                foreach (var p in pts)
                {
                    if (p.X < minX) minX = p.X; if (p.Y < minY) minY = p.Y;
                    if (p.X > maxX) maxX = p.X; if (p.Y > maxY) maxY = p.Y;
                    anyPoint = true;
                }
            };
            // Buildings are accumulated first, then contours. On this path both lists are read
            // without null checks, so the dataset and its lists must be non-null here.
            foreach (var b in set.Buildings) acc(b.Outline);
            foreach (var c in set.Contours) acc(c.Points);
            // No point in either list gives an anchor of (0, 0).
            if (!anyPoint) { ax = 0; ay = 0; return; }
            ax = (minX + maxX) / 2.0; ay = (minY + maxY) / 2.0;
        }

        /// <summary>
        /// 棟高：有 Height 就用上；否則若有樓層就用「樓層 × 層高」；
        /// 兩者都沒有 → 用 <see cref="SiteOptions.DefaultHeight"/>。
        /// </summary>
        public static double HeightOf(SiteBuilding b, SiteOptions opt)
        {
            // A height only counts when it is above 0.1, so zero or tiny source heights fall
            // through. For example, Floors = 5 with FloorHeight = 3 gives 15.
            if (b.Height.HasValue && b.Height.Value > 0.1) return b.Height.Value;
            if (b.Floors.HasValue && b.Floors.Value > 0) return b.Floors.Value * opt.FloorHeight;
            return opt.DefaultHeight;
        }

        // ======================================================== 主流程：建物 + 地形

        /// <summary>
        /// 把 <see cref="SiteDataset"/> 的每棟建物變成 DirectShape，地形依
        /// <see cref="SiteOptions.Style"/> 建成外觀：
        /// - <see cref="TerrainStyle.Mesh"/>：地形=Mesh；
        /// - <see cref="TerrainStyle.StackedSlabs"/>：地形=每階堆疊薄板；
        /// - 其他：地形=Toposolid。
        /// </summary>
        public static SiteBuildResult Build(Document doc, SiteDataset set, SiteOptions opt, double anchorX, double anchorY)
        {
            // The anchor is stored in the result so later steps can reuse the same origin.
            var result = new SiteBuildResult { AnchorX = anchorX, AnchorY = anchorY };
            var shapes = new List<GeometryObject>();
            var perBuilding = new List<KeyValuePair<SiteBuilding, Solid>>();

            // 先建高程取樣器（給每棟建物底面取 Z）
            var terrain = new TerrainZ(set, 20);
            // 堆疊薄板時的每階高度
            double stepH = opt.Style == TerrainStyle.StackedSlabs && opt.StepHeight > 0 ? opt.StepHeight : 0;

            // Each building is either skipped with a counter or yields one Solid. The stacked-slab
            // step height from the options is passed on so bases snap to the same steps as the
            // slab terrain.
            foreach (var b in set.Buildings)
            {
                // Fewer than three outline points cannot form a polygon.
                if (b.Outline == null || b.Outline.Count < 3) { result.SkippedBadShape++; continue; }

                // 只處理靠近站區的建物（若有指定站區）
                if (opt.Clip != null)
                {
                    // The clip test uses the plain average of the vertices, not the area centroid.
                    // For example, the square (0,0),(10,0),(10,10),(0,10) gives (5,5). A repeated
                    // closing vertex shifts this average toward that vertex.
                    double cx = 0, cy = 0;
                    foreach (var p in b.Outline) { cx += p.X; cy += p.Y; }
                    cx /= b.Outline.Count; cy /= b.Outline.Count;
                    if (!opt.Clip.Contains(cx, cy)) { result.SkippedFarAway++; continue; }
                }

                Solid solid;
                // Any exception from building the loops or the extrusion is swallowed and counted
                // as a bad shape, like a null result.
                try { solid = BuildingSolid(b, opt, anchorX, anchorY, terrain, stepH); }
                catch { solid = null; }
                if (solid == null) { result.SkippedBadShape++; continue; }

                // In merge mode only the solids are kept. Otherwise the building is kept with its
                // solid so its name and parameters can be written.
                if (opt.MergeIntoOneElement) shapes.Add(solid);
                else perBuilding.Add(new KeyValuePair<SiteBuilding, Solid>(b, solid));
            }

            // Creating DirectShapes changes the document, so Build must be called inside an open
            // Revit transaction.
            var cat = new ElementId(BuiltInCategory.OST_Mass);
            if (opt.MergeIntoOneElement)
            {
                // No element is created when every building was skipped.
                if (shapes.Count > 0)
                {
                    var ds = DirectShape.CreateElement(doc, cat);
                    ds.Name = Lang.T("控狛笋", "Site building model (batch)") + (set.Source ?? "");
                    ds.SetShape(shapes);
                    // Created counts solids inside the single element, not elements.
                    result.Created = shapes.Count;
                }
            }
            else
            {
                foreach (var kv in perBuilding)
                {
                    // One DirectShape per building, named from the source name or a fallback text.
                    var ds = DirectShape.CreateElement(doc, cat);
                    ds.Name = string.IsNullOrWhiteSpace(kv.Key.Name) ? Lang.T("名名窟惺癒", "Building (unnamed)") : kv.Key.Name;
                    ds.SetShape(new List<GeometryObject> { kv.Value });
                    // Comment parameters are written only in per-building mode. The merged element
                    // has just a name.
                    WriteBuildingParams(ds, kv.Key, opt);
                    result.Created++;
                }
            }

            // 地形外觀（依 Style）
            if (opt.CreateTerrain)
            {
                // A terrain failure is turned into a note. Building elements created above stay in
                // the document.
                try
                {
                    // The stacked-slab builder reports a slab count in TerrainSlabs. The Mesh and
                    // Toposolid builders report a point count in TerrainPoints.
                    if (opt.Style == TerrainStyle.StackedSlabs)
                        result.TerrainSlabs = ContourSolidBuilder.BuildContourSolids(doc, set, opt, anchorX, anchorY, result.Notes);
                    else if (opt.Style == TerrainStyle.Mesh)
                        result.TerrainPoints = TerrainMeshBuilder.BuildTerrainMesh(doc, set, opt, anchorX, anchorY, result.Notes);
                    else
                        result.TerrainPoints = SiteTerrain.Build(doc, set, opt, anchorX, anchorY, result.Notes);
                }
                catch (Exception ex) { result.Notes.Add(Lang.T("控地佗方磐", "Terrain build error: ") + ex.Message); }
            }

            // One summary note covers every building skipped as a bad shape: too few points,
            // degenerate loops or failed extrusion.
            if (result.SkippedBadShape > 0)
                result.Notes.Add(string.Format(Lang.T("控 {0} 湖怠棟佳棲渦怖、項章隆音棟、儀子蕉婆。", "Skipped {0} buildings with TOO_FEW_POINTS, span too small, or too few points."), result.SkippedBadShape));

            return result;
        }

        /// <summary>單棟建物 → Solid；把 X/Y 換算成 Revit ft。</summary>
        private static Solid BuildingSolid(SiteBuilding b, SiteOptions opt, double ax, double ay, TerrainZ terrain, double stepHeight)
        {
            // UnitScale turns source units into metres, then FeetPerMeter turns metres into Revit
            // feet. A non-positive scale is treated as 1.
            double unitScale = opt.UnitScale > 0 ? opt.UnitScale : 1.0;   // source units → m
            double baseZ = 0;
            // Without contours the base stays at Z = 0.
            if (terrain != null && !terrain.IsEmpty)
            {
                // 底面 = 建物中心的地形高 − 0.5（埋入地面）；有階距時先對齊到所在的階
                double cx = 0, cy = 0;
                foreach (var p in b.Outline) { cx += p.X; cy += p.Y; }
                cx /= b.Outline.Count; cy /= b.Outline.Count;
                // The ground height is the elevation of the contour point nearest the vertex
                // average.
                double groundZ = terrain.ZAt(cx, cy);
                if (stepHeight > 0)
                    groundZ = Math.Floor(groundZ / stepHeight) * stepHeight;
                // The base is sunk 0.5 units below ground. For example, groundZ 12 with UnitScale
                // 1 gives 11.5 × 3.2808 ≈ 37.73 ft.
                baseZ = (groundZ - 0.5) * unitScale * FeetPerMeter;
            }

            var loops = new List<CurveLoop>();
            // A degenerate outer ring makes the whole building be skipped.
            var outer = LoopOf(b.Outline, ax, ay, unitScale, baseZ);
            if (outer == null) return null;   // 外輪廓本身太短 / 共點
            loops.Add(outer);
            // 內部洞口
            if (b.Holes != null)
                foreach (var hole in b.Holes)
                {
                    // Degenerate holes are dropped silently and the building is still extruded.
                    // The outer loop stays first in the list.
                    var holeLoop = LoopOf(hole, ax, ay, unitScale, baseZ);
                    if (holeLoop != null) loops.Add(holeLoop);
                }

            // Adding 0.5 cancels the sink, so the top lands at ground + HeightOf. For example,
            // height 15 extrudes 15.5 from groundZ − 0.5.
            double height = HeightOf(b, opt) + 0.5;
            double heightFt = height * unitScale * FeetPerMeter;
            if (heightFt <= 1e-6) return null;   // 高度太小，不交給 Extrusion API

            // Extrudes every loop upward along +Z from baseZ by heightFt.
            return GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, heightFt);
        }

        /// <summary>輪廓多邊形 → Revit CurveLoop；過近的點合併，退化的輪廓回 null。</summary>
        private static CurveLoop LoopOf(List<SitePoint> ring, double ax, double ay, double unitScale, double z)
        {
            // Points are built already in feet, so the 0.005 thresholds below are in feet, about
            // 1.5 mm.
            var pts = new List<XYZ>();
            foreach (var p in ring)
            {
                // 以定位原點為中心換算，避免遠離原點的大座標
                double wx = (p.X - ax) * unitScale * FeetPerMeter;
                double wy = (p.Y - ay) * unitScale * FeetPerMeter;
                var v = new XYZ(wx, wy, z);
                // Drops a point that is closer than the threshold to the previous kept point,
                // which merges near-duplicates along the ring.
                if (pts.Count > 0 && pts[pts.Count - 1].DistanceTo(v) < 0.005) continue;
                pts.Add(v);
            }
            // 收尾點與起點重合時移除
            while (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 0.005) pts.RemoveAt(pts.Count - 1);
            // After merging and trimming a closing point that repeats the first, fewer than three
            // points cannot form a loop.
            if (pts.Count < 3) return null;

            var loop = new CurveLoop();
            for (int i = 0; i < pts.Count; i++)
            {
                var cur = pts[i];
                var nxt = pts[(i + 1) % pts.Count];
                // Line.CreateBound rejects segments that are too short, so such a ring is returned
                // as null instead of throwing.
                if (cur.DistanceTo(nxt) < 0.005) return null;
                // Segments follow ring order, and the modulo makes the last one return to the
                // first point, closing the loop.
                loop.Append(Line.CreateBound(cur, nxt));
            }

            return loop;
        }

        /// <summary>
        /// Builds a comment text from floors, basements, usage and height, joined by a
        /// language-dependent separator, and writes it to the instance Comments parameter.
        /// </summary>
        private static void WriteBuildingParams(DirectShape ds, SiteBuilding b, SiteOptions opt)
        {
            try
            {
                var notes = new List<string>();
                if (b.Floors.HasValue) notes.Add(Lang.T("怪万", "") + b.Floors.Value + Lang.T("尫", "F"));
                if (b.Basements.HasValue && b.Basements.Value > 0) notes.Add(Lang.T("抗衲", "") + b.Basements.Value + Lang.T("尫", "F"));
                if (!string.IsNullOrWhiteSpace(b.Usage)) notes.Add(b.Usage);
                // Height is always appended. It comes from HeightOf without the 0.5 sink added to
                // the solid.
                notes.Add(Lang.T("<氯軋", "Height ") + HeightOf(b, opt).ToString("0.##") + Lang.T(" m>", " m>"));
                var notesText = string.Join(Lang.T("；", "; "), notes);

                // 寫入備註——用 BuiltInParameter 而不是按名稱，兼顧各國語系
                var p = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                // A missing or read-only parameter is skipped, and any exception is swallowed so
                // the geometry stays.
                if (p != null && !p.IsReadOnly) p.Set(notesText);
            }
            catch { /* 參數寫失敗不影響幾何 */ }
        }
    }
}

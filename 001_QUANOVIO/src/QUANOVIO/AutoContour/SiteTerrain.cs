/*
 * Builds a Revit Toposolid from contour points. The points are first thinned on an XY grid so
 * their number fits TerrainMaxPoints, with part of that budget held back for grid fill points.
 * Those fill points cover flat areas between contours and get inverse-distance-weighted heights
 * from TerrainZ. BuildContourPoints hands its cell-key set to AddFieldGridPoints, so a fill point
 * never lands in a cell a contour point already holds. Coordinates are shifted by the anchor and
 * converted to feet. The points are then passed to Toposolid.Create with the first Toposolid type
 * and the lowest Level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoContour
{
    /// <summary>
    /// 把等高線資料變 Revit Toposolid（3D 地形面），放在最低的 Level 上。
    /// 白話：點太密就先抽疏再建，範圍內再補一批網格點。
    /// </summary>
    public static class SiteTerrain
    {
        /// <summary>
        /// Same metre-to-foot factor as SiteBuilder. Elevations here are converted with it too.
        /// </summary>
        private const double FeetPerMeter = 3.280839895013123;
        /// <summary>預留給網格補點的點數上限</summary>
        private const int DefaultMaxBoundaryPointsLimit = 2500;

        /// <summary>
        /// 建出 Toposolid。回傳實際塞進去的點數。
        /// </summary>
        public static int Build(Document doc, SiteDataset set, SiteOptions opt, double anchorX, double anchorY, List<string> notes)
        {
            // No contours returns 0 without adding a note.
            if (set == null || set.Contours == null || set.Contours.Count == 0) return 0;

            var pts = PrepareBoundaryPoints(set, opt, anchorX, anchorY, notes);
            if (pts.Count < 3) { notes.Add(Lang.T("控韶繁進譚稱國桌提冉禦，侵入債梃 Toposolid。", "Contours too few or span too small, Toposolid not created.")); return 0; }

            var topoTypeId = FindTopoType(doc);
            var levelId = FindLowLevel(doc);
            if (topoTypeId == null || levelId == null) { notes.Add(Lang.T("怪数絵浪、妓女圈板猛起逗行、侵入債梃 Toposolid。", "No Toposolid type/disallowed place, Toposolid not created.")); return 0; }

            // Creates an element, so the caller must hold an open transaction.
            Toposolid.Create(doc, pts, topoTypeId, levelId);
            return pts.Count;
        }

        // =============================================================== 點抽疏

        /// <summary>
        /// 把全部等高線點收成一組去重的點，並依 <see cref="SiteOptions.TerrainMaxPoints"/>
        /// 放大 <see cref="SiteOptions.TerrainPointSpacing"/>——使最終數目落在上限以下，再補網格點。
        /// 白話：挑一批不算太密也不算太疏的點給 Revit。
        /// </summary>
        private static IList<XYZ> PrepareBoundaryPoints(SiteDataset set, SiteOptions opt, double anchorX, double anchorY, List<string> notes)
        {
            // Cell keys are computed on anchor-shifted source coordinates, so spacing is in source
            // units with a floor of 0.5.
            double spacing = Math.Max(0.5, opt.TerrainPointSpacing);
            double unitScale = opt.UnitScale > 0 ? opt.UnitScale : 1.0;
            // For example, TerrainMaxPoints 10000 reserves min(2000, 2500) = 2000 for the grid,
            // leaving 8000 for contours. A value of 0 means no limit, reserves 2500, and leaves
            // int.MaxValue − 2500.
            int request = opt.TerrainMaxPoints > 0 ? opt.TerrainMaxPoints : int.MaxValue;
            int reserveForGrid = request == int.MaxValue ? DefaultMaxBoundaryPointsLimit : Math.Max(1, Math.Min(request / 5, DefaultMaxBoundaryPointsLimit));
            int contourLimit = Math.Max(1, request - reserveForGrid);

            HashSet<long> seen;
            var result = BuildContourPoints(set, anchorX, anchorY, spacing, unitScale, out seen);

            // 點數超過上限就放大間距重算，最多 8 次
            double curSpacing = spacing;
            // Each retry grows the spacing by at least 1.25, and more when far over the limit. For
            // example, 32000 points against 8000 gives sqrt(4) = 2, so the spacing doubles. The
            // loop makes at most eight rebuilds.
            for (int retry = 0; retry < 8 && result.Count > contourLimit; retry++)
            {
                curSpacing *= Math.Max(1.25, Math.Sqrt((double)result.Count / contourLimit));
                result = BuildContourPoints(set, anchorX, anchorY, curSpacing, unitScale, out seen);
            }
            // If still over the limit, the points beyond it are cut off in contour order, so later
            // contours lose points first.
            if (result.Count > contourLimit) result.RemoveRange(contourLimit, result.Count - contourLimit);

            // Notes only when the spacing actually grew beyond rounding.
            if (curSpacing > spacing * 1.01)
                notes.Add(string.Format(Lang.T("共包下載事故項目至項目示節 ({0})，依導引設定トコン為 {1} 公尺。", "Total nodes over node limit ({0}).  Adjusted grid spacing to {1} m."), request, curSpacing.ToString("0.#")));

            // The grid budget is whatever the request leaves after the contour points. The same
            // seen set and the final spacing keep grid cells aligned with the contour cells.
            int gridOnly = AddFieldGridPoints(set, opt, anchorX, anchorY, curSpacing, request - result.Count, seen, result);
            if (gridOnly > 0)
                notes.Add(string.Format(Lang.T("共 {0} 嬰地面闊滲點補完，保證地形面均勻多相湊。", "Additional {0} ground ground slab points finalized, ensure generial face is supporbed."), gridOnly));
            return result;
        }

        /// <summary>
        /// 產生抽疏後的等高線點（每格只留一點）。
        /// </summary>
        private static List<XYZ> BuildContourPoints(SiteDataset set, double anchorX, double anchorY, double spacing, double unitScale, out HashSet<long> seen)
        {
            // A fresh set on every call, so each retry deduplicates from scratch and the caller
            // gets the set matching the returned points.
            seen = new HashSet<long>();
            var result = new List<XYZ>();
            foreach (var c in set.Contours)
            {
                double z = c.Elevation * unitScale * FeetPerMeter;
                foreach (var p in c.Points)
                {
                    double x = p.X - anchorX;
                    double y = p.Y - anchorY;
                    // The first point to land in a cell wins; later points in that cell are
                    // dropped regardless of elevation.
                    if (!seen.Add(GridKey(x, y, spacing))) continue;
                    result.Add(new XYZ(x * unitScale * FeetPerMeter, y * unitScale * FeetPerMeter, z));
                }
            }
            return result;
        }

        /// <summary>網格鍵：把 (x, y) 依間距落到格子，用於去重。</summary>
        private static long GridKey(double x, double y, double spacing)
        {
            // The high 32 bits hold the column and the low 32 bits the row. For example, x 7.3, y
            // −1.2, spacing 2 gives gx 3 and gy −1, so the key is (3 << 32) ^ 0xFFFFFFFF.
            long gx = (long)Math.Floor(x / spacing);
            long gy = (long)Math.Floor(y / spacing);
            return (gx << 32) ^ (gy & 0xFFFFFFFFL);
        }

        /// <summary>
        /// 在等高線範圍內補網格點：先補四個角，再由外圈往內一圈圈掃，
        /// 高程用 <see cref="TerrainZ.ZSmooth"/> 取得，點數不超過 <paramref name="available"/>。
        /// 白話：等高線之間的平地也要有點，地形面才不會空。
        /// </summary>
        private static int AddFieldGridPoints(SiteDataset set, SiteOptions opt, double anchorX, double anchorY, double spacing, int available, HashSet<long> seen, IList<XYZ> result)
        {
            // Returns how many points were added to result.
            if (available <= 0) return 0;

            // The sampler uses coarser cells, at least 10 units, because it only needs
            // neighbourhoods for smoothing.
            var tz = new TerrainZ(set, Math.Max(10, spacing * 5));
            // A flat or empty extent would give zero grid steps.
            if (tz.IsEmpty || tz.MaxX <= tz.MinX || tz.MaxY <= tz.MinY) return 0;

            double unitScale = opt.UnitScale > 0 ? opt.UnitScale : 1.0;
            int added = 0;

            // Each probe checks the budget, rejects an occupied cell, then adds a point with a
            // smoothed height. It returns whether a point was added.
            Func<double, double, bool> probe = (x, y) =>
            {
                if (added >= available) return false;
                double wx = x - anchorX, wy = y - anchorY;
                if (!seen.Add(GridKey(wx, wy, spacing))) return false;

                result.Add(new XYZ(wx * unitScale * FeetPerMeter, wy * unitScale * FeetPerMeter, tz.ZSmooth(x, y) * unitScale * FeetPerMeter));
                added++;
                return true;
            };

            // 先補四個角
            probe(tz.MinX, tz.MinY);
            // The box corners are tried first so the extent is covered even when the budget is
            // tiny.
            probe(tz.MinX, tz.MaxY);
            probe(tz.MaxX, tz.MinY);
            probe(tz.MaxX, tz.MaxY);

            // 網格分割數：24～48，且不超過可用點數
            int n = (int)Math.Round(Math.Max(tz.MaxX - tz.MinX, tz.MaxY - tz.MinY) / Math.Max(25, spacing * 10));
            // For example, a 2000-unit extent with spacing 2 divides by max(25, 20) = 25 to give
            // 80, which is clamped to 48. With 500 available points the loop below lowers n to 21,
            // since 22² = 484. The n > 4 floor can exceed the budget, but probe enforces it.
            if (n < 24) n = 24;
            if (n > 48) n = 48;
            while (n > 4 && (n + 1) * (n + 1) > available) n--;

            // Node positions run from Min to Max inclusive, so there are n + 1 nodes per axis.
            double stepX = (tz.MaxX - tz.MinX) / n;
            double stepY = (tz.MaxY - tz.MinY) / n;
            if (stepX <= 0 || stepY <= 0) return added;

            // Ring 0 is the outer border and each next ring moves one node inward. Only border
            // nodes of each ring are probed, so a short budget fills the perimeter first. The
            // corner nodes of ring 0 repeat the corner probes and are rejected by seen.
            for (int ring = 0; ring * 2 <= n && added < available; ring++)
            {
                for (int i = ring; i <= n - ring; i++)
                    for (int j = ring; j <= n - ring; j++)
                        if (i == ring || i == n - ring || j == ring || j == n - ring)
                            probe(tz.MinX + stepX * i, tz.MinY + stepY * j);
            }
            return added;
        }

        // =============================================================== Toposolid 類型與 Level

        /// <summary>
        /// 找第一個 Toposolid 類型；找不到回 null。
        /// </summary>
        private static ElementId FindTopoType(Document doc)
        {
            try
            {
                // FirstElementId gives InvalidElementId when no Toposolid type exists, and that is
                // turned into null.
                var id = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Toposolid).WhereElementIsElementType().FirstElementId();
                return id != null && id != ElementId.InvalidElementId ? id : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// 找高程最低的 Level；找不到回 null。
        /// </summary>
        private static ElementId FindLowLevel(Document doc)
        {
            try
            {
                // Sorted by Elevation, so the first level is the lowest. A document without levels
                // gives null.
                var lv = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
                return lv != null ? lv.Id : null;
            }
            catch { return null; }
        }
    }
}

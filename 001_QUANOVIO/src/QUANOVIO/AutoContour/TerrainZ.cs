/*
 * Samples ground elevation from contour points. The constructor buckets every point into square
 * cells of at least 1 unit, keyed by a hash of the cell indices, and records the count, the
 * elevation sum and the XY bounds. ZAt returns the elevation of the single nearest point. ZSmooth
 * returns an inverse-squared-distance average of the nearest six. Both gather candidates through
 * QueryHits, which scans rings of cells outward from the query cell and stops one ring after it
 * has enough.
 */
using System;
using System.Collections.Generic;

namespace QUANOVIO.AutoContour
{
    /// <summary>
    /// 高程取樣器——把等高線點放進 XY 網格雜湊桶，依 (X, Y) 找附近的等高線點取高程。
    /// 附近的格子找不到點時，逐圈向外擴大搜尋。
    /// </summary>
    public class TerrainZ
    {
        private readonly double _cellSize;
        private readonly Dictionary<long, List<SamplePoint>> _grid = new Dictionary<long, List<SamplePoint>>();
        private double _sumZ;
        private int _count;
        /// <summary>
        /// The ring limit starts at 40 and is raised in the constructor so a query anywhere in the
        /// extent can reach the far side.
        /// </summary>
        private int _gridQueryRange = 40;   // 預設最多向外搜尋的圈數

        public bool IsEmpty => _count == 0;
        public double AverageZ => _count > 0 ? _sumZ / _count : 0;

        /// <summary>
        /// These are public fields that stay at the sentinel values when no point was added, so
        /// callers check IsEmpty before using them.
        /// </summary>
        public double MinX = double.MaxValue, MinY = double.MaxValue;
        public double MaxX = double.MinValue, MaxY = double.MinValue;

        public TerrainZ(SiteDataset set, double cellMeters)
        {
            // Coordinates are in source units; cells smaller than 1 are raised to 1.
            _cellSize = Math.Max(1.0, cellMeters);
            if (set == null || set.Contours == null) return;

            foreach (var c in set.Contours)
            {
                foreach (var p in c.Points)
                {
                    var cand = new SamplePoint { X = p.X, Y = p.Y, Elevation = c.Elevation };
                    var k = Key(cand.X, cand.Y);
                    if (!_grid.TryGetValue(k, out var lst)) { lst = new List<SamplePoint>(); _grid[k] = lst; }
                    lst.Add(cand);

                    _sumZ += cand.Elevation; _count++;
                    if (cand.X < MinX) MinX = cand.X;
                    if (cand.Y < MinY) MinY = cand.Y;
                    if (cand.X > MaxX) MaxX = cand.X;
                    if (cand.Y > MaxY) MaxY = cand.Y;
                }
            }

            // 搜尋圈數至少要能涵蓋整個範圍
            if (_count > 0)
            {
                double span = Math.Max(MaxX - MinX, MaxY - MinY);
                // For example, a span of 1000 with cell 20 gives 50 + 2 = 52 rings, while a span
                // of 300 gives 17, which is raised to 40.
                _gridQueryRange = (int)Math.Ceiling(span / _cellSize) + 2;
                if (_gridQueryRange < 40) _gridQueryRange = 40;
            }
        }

        private long Key(double x, double y)
        {
            long gx = (long)Math.Floor(x / _cellSize), gy = (long)Math.Floor(y / _cellSize);
            // AddBucket repeats this hash inline, so both must stay identical or lookups will miss
            // their buckets.
            return gx * 73856093L ^ gy * 19349663L;
        }

        /// <summary>
        /// 最近的等高線點的 Z 值；找不到點時回平均高程。
        /// </summary>
        public double ZAt(double x, double y)
        {
            if (_count == 0) return 0.0;

            var hits = new List<KeyValuePair<double, double>>();   // dist² → z
            // One hit is enough here; the extra ring scanned by QueryHits still catches a closer
            // point in the next ring.
            QueryHits(x, y, 1, hits);
            if (hits.Count == 0) return AverageZ;

            double best = double.MaxValue, bestZ = AverageZ;
            foreach (var h in hits)
            {
                // Keys are squared distances, so the comparison works without taking square roots.
                if (h.Key < best) { best = h.Key; bestZ = h.Value; }
            }
            return bestZ;
        }

        /// <summary>
        /// 平滑 Z：取最近 6 個點，以反距離加權（Inverse Distance Weighted）取平均，使等高線之間是平滑的面。
        /// ZAt 只取最近的點（piecewise-constant）。
        /// </summary>
        public double ZSmooth(double x, double y)
        {
            if (_count == 0) return 0.0;

            var hits = new List<KeyValuePair<double, double>>();
            QueryHits(x, y, 6, hits);
            if (hits.Count == 0) return AverageZ;

            // Sorting by squared distance puts the nearest candidates first.
            hits.Sort((a, b) => a.Key.CompareTo(b.Key));   // 依 dist² 由近到遠
            int take = hits.Count < 6 ? hits.Count : 6;

            double sumW = 0, sumWZ = 0;
            for (int i = 0; i < take; i++)
            {
                // Keys are squared distances, so the weight is 1/d². The 1e-6 floor lets an exact
                // hit dominate without dividing by zero. For example, d² of 1 and 4 with z 10 and
                // 20 gives (10 + 5) / 1.25 = 12.
                double w = 1.0 / Math.Max(hits[i].Key, 1e-6);   // Inverse Distance Weight
                sumW += w;
                sumWZ += w * hits[i].Value;
            }
            // Guards against a sum that is not positive, which includes NaN.
            if (!(sumW > 0)) return hits[0].Value;
            return sumWZ / sumW;
        }

        private void QueryHits(double x, double y, int wantMin, List<KeyValuePair<double, double>> hits)
        {
            var cx = (long)Math.Floor(x / _cellSize);
            var cy = (long)Math.Floor(y / _cellSize);

            // 由中心格逐圈往外收集；收集夠點之後再多掃一圈就停
            int stop = int.MaxValue;
            // A point in the next ring can be nearer than one found in the current ring, so after
            // wantMin is reached one more ring is scanned, then the loop stops.
            for (int r = 0; r <= _gridQueryRange && r <= stop; r++)
            {
                if (r == 0)
                {
                    AddBucket(cx, cy, x, y, hits);
                }
                else
                {
                    // The top and bottom rows span the full ring width.
                    for (long dx = cx - r; dx <= cx + r; dx++)
                    {
                        AddBucket(dx, cy - r, x, y, hits);
                        AddBucket(dx, cy + r, x, y, hits);
                    }
                    // The side columns skip the rows already covered, so no cell is visited twice.
                    for (long dy = cy - r + 1; dy <= cy + r - 1; dy++)
                    {
                        AddBucket(cx - r, dy, x, y, hits);
                        AddBucket(cx + r, dy, x, y, hits);
                    }
                }

                if (stop == int.MaxValue && hits.Count >= wantMin) stop = r + 1;
            }
        }

        private void AddBucket(long gx, long gy, double x, double y, List<KeyValuePair<double, double>> hits)
        {
            // Must match Key. Cells that are absent have no points and add nothing.
            long k = gx * 73856093L ^ gy * 19349663L;
            if (!_grid.TryGetValue(k, out var bucket)) return;

            foreach (var cand in bucket)
            {
                double dx = cand.X - x, dy = cand.Y - y;
                // Each hit is stored as (squared distance, elevation).
                hits.Add(new KeyValuePair<double, double>(dx * dx + dy * dy, cand.Elevation));
            }
        }

        private struct SamplePoint
        {
            public double X;
            public double Y;
            public double Elevation;
        }
    }
}

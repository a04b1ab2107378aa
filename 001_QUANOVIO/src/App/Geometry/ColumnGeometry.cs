/*
 * Groups polyline strokes around a seed point into the outline of one rectangle, fits a
 * minimum-area oriented rectangle to a point set, and classifies where points fall inside that
 * rectangle. CollectNearbyCurves picks a seed stroke near the given point. It then either gathers
 * the strokes lying inside the seed's circle, or grows a bounding box by absorbing touching
 * strokes until a pass adds nothing. ComputeMinAreaRectangle builds a convex hull with the private
 * monotone-chain helper and tries each hull edge as a rectangle direction. Its angle, centre and
 * sizes match the parameters ClassifyLinearOrientation takes. Every bounding box here is an array
 * of minX, minY, maxX, maxY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace App.Geometry
{
    /// <summary>
    /// Stroke clustering, minimum-area rectangle and convex-hull math.
    /// </summary>
    internal static class ColumnGeometry
    {
        /// <summary>
        /// Default for searchCap: strokes larger than this are skipped in the fallback seed choice
        /// and in the growth pass, and it also caps extendLimit.
        /// </summary>
        public const double DefaultTolerance = 3500.0;
        public const double MaxSpacing = 12000.0;
        /// <summary>
        /// Lower bound on the search radius in CollectNearbyCurves.
        /// </summary>
        public const double MinSpacing = 2500.0;

        // ----------------------------------------------------------------
        //  Reconstruct a rectangle from cluster members
        // ----------------------------------------------------------------
        /// <summary>
        /// Takes ALL strokes of one rectangle (donuts, long sides, short side)
        /// and returns the members that form its outer boundary.
        /// </summary>
        public static List<PolylineData> CollectNearbyCurves(
            IList<PolylineData> cluster,
            double seedX, double seedY,
            double searchRadius,
            double searchCap = DefaultTolerance)
        {
            // A zero or tiny searchRadius still searches 2500 around the seed point.
            double maxRadius = Math.Max(searchRadius, MinSpacing);

            // Collect candidates — ALL members, no bulge filter
            var seedsInRange = cluster.Where(m =>
            {
                // Strokes with fewer than two points are dropped here and in every later pass,
                // since they have no segment to measure.
                if (m.Points.Count < 2) return false;
                // Distance is taken from the average of the stroke's vertices, so a long stroke
                // passing near the seed can still fall outside the radius.
                return StrokeDist(m, seedX, seedY) <= maxRadius;
            }).ToList();

            // No candidates gives an empty list, and no seed is chosen.
            if (seedsInRange.Count == 0) return seedsInRange;

            // Build bbox cache
            var bboxCache = new Dictionary<PolylineData, double[]>();
            // Memoises each stroke's box so the repeated growth passes don't rescan its points.
            Func<PolylineData, double[]> getBbox = m =>
            {
                if (!bboxCache.TryGetValue(m, out var bb))
                    bboxCache[m] = bb = GetBbox(m);
                return bb;
            };

            // Circle is read as centre X, centre Y, radius; this keeps candidates whose circle
            // contains the seed point.
            var seedsNearCircles = seedsInRange.Where(m =>
                m.Circle != null &&
                Math.Sqrt(
                    (m.Circle[0] - seedX) * (m.Circle[0] - seedX) +
                    (m.Circle[1] - seedY) * (m.Circle[1] - seedY))
                <= m.Circle[2])
                .ToList();

            // Seed priority: the smallest circle containing the point, else the nearest stroke no
            // larger than searchCap, else the nearest stroke of any size. The final First cannot
            // throw because seedsInRange is non-empty here.
            var seed = seedsNearCircles.OrderBy(m => m.Circle[2]).FirstOrDefault()
                    ?? seedsInRange.Where(m => GetElementScale(getBbox(m)) <= searchCap)
                                   .OrderBy(m => PointStrokeDist(m, seedX, seedY)).FirstOrDefault()
                    ?? seedsInRange.OrderBy(m => PointStrokeDist(m, seedX, seedY)).First();

            // The result always starts with the seed.
            var cluster2 = new List<PolylineData> { seed };
            var sBbox = getBbox(seed);

            // Circles: thicken containment check by 2% of radius to recover
            // circle-to-circle chord artifacts.
            if (seed.Circle != null)
            {
                // Example: a radius of 500 gives grow = 10, so a member's box may reach 10 past
                // the seed's box and its points may lie up to 510 from the centre.
                double grow = seed.Circle[2] * 0.02;
                // Scans the whole cluster, not only seedsInRange, so strokes beyond the search
                // radius are kept if they sit inside the circle.
                foreach (var m in cluster)
                {
                    if (ReferenceEquals(m, seed) || m.Points.Count < 2) continue;
                    double[] mBbox = getBbox(m);
                    // A cheap box-containment test comes first; the per-point circle test runs
                    // only for boxes that pass.
                    if (mBbox[0] >= sBbox[0] - grow && mBbox[2] <= sBbox[2] + grow &&
                        mBbox[1] >= sBbox[1] - grow && mBbox[3] <= sBbox[3] + grow)
                    {
                        double circleX = seed.Circle[0];
                        double circleY = seed.Circle[1];
                        double radius = seed.Circle[2] + grow;
                        if (m.Points.All(p =>
                                (p.X - circleX) * (p.X - circleX) +
                                (p.Y - circleY) * (p.Y - circleY) <= radius * radius))
                            cluster2.Add(m);
                    }
                }
                // Circle seeds return here and skip the touch-growth loop below.
                return cluster2;
            }

            // Example: a seed 400 across gives 720, which is raised to 1200; a seed 2500 across
            // gives 4500, which is capped to 3500 by the default searchCap.
            double extendLimit = Math.Min(searchCap,
                Math.Max(GetElementScale(sBbox) * 1.8, 1200.0));
            // A search window around the seed box, widened by extendLimit on every side,
            // prefilters the candidates.
            double nearMmX = sBbox[0] - extendLimit;
            double nearMmY = sBbox[1] - extendLimit;
            double farMmX  = sBbox[2] + extendLimit;
            double farMmY  = sBbox[3] + extendLimit;

            var remaining = cluster
                .Where(m => !ReferenceEquals(m, seed) && m.Points.Count >= 2)
                .Where(m =>
                {
                    double[] bb = getBbox(m);
                    return bb[2] >= nearMmX && bb[0] <= farMmX &&
                           bb[3] >= nearMmY && bb[1] <= farMmY &&
                           GetElementScale(bb) <= searchCap;
                })
                .ToList();

            // sBbox grows as strokes are absorbed, so a stroke that did not touch earlier may
            // touch now; passes repeat until one adds nothing.
            bool changed = true;
            while (changed)
            {
                changed = false;
                // Tolerance is recomputed from the current box on each pass, e.g. a box 1200
                // across gives 60. The 1e-6 keeps it positive for a zero-size box.
                double tol = GetElementScale(sBbox) * 0.05 + 1e-6;

                // Walking backwards lets RemoveAt drop the current entry without skipping the next
                // one.
                for (int i = remaining.Count - 1; i >= 0; i--)
                {
                    var m = remaining[i];
                    double[] mBbox = getBbox(m);

                    // Touch or overlap — use 5% of stroke scale as tolerance
                    bool touches =
                        mBbox[0] <= sBbox[2] + tol && mBbox[2] >= sBbox[0] - tol &&
                        mBbox[1] <= sBbox[3] + tol && mBbox[3] >= sBbox[1] - tol;

                    if (!touches) continue;

                    // Reject if too large relative to cluster
                    double[] merged = new double[]
                    {
                        Math.Min(sBbox[0], mBbox[0]),
                        Math.Min(sBbox[1], mBbox[1]),
                        Math.Max(sBbox[2], mBbox[2]),
                        Math.Max(sBbox[3], mBbox[3])
                    };

                    // The combined box may not exceed extendLimit on either side; this bounds how
                    // far the cluster can spread from the seed.
                    if (GetElementScale(merged) > extendLimit) continue;

                    cluster2.Add(m);
                    // Later strokes in the same pass are tested against the enlarged box.
                    sBbox = merged;
                    remaining.RemoveAt(i);
                    changed = true;
                }
            }

            return cluster2;
        }

        // ----------------------------------------------------------------
        //  Minimum area enclosing rectangle
        // ----------------------------------------------------------------
        /// <summary>Computes the oriented bounding box.</summary>
        public static bool ComputeMinAreaRectangle(List<double[]> points2D,
            out double width, out double height,
            out double angle,   // radians
            out double cx, out double cy)  // center
        {
            // The outputs are zeroed so callers see zeros whenever false is returned.
            width = height = angle = cx = cy = 0;
            var hull = ConvexHull(points2D);
            // Fewer than three distinct points, or collinear points (the hull drops collinear
            // ones), yield no rectangle.
            if (hull.Count < 3) return false;

            double best = double.MaxValue;
            // Each hull edge is tried as the direction of one rectangle side.
            for (int i = 0; i < hull.Count; i++)
            {
                double[] p0 = hull[i];
                double[] p1 = hull[(i + 1) % hull.Count];
                double ex = p1[0] - p0[0];
                double ey = p1[1] - p0[1];
                double len = Math.Sqrt(ex * ex + ey * ey);
                // Zero-length edges have no direction and are skipped.
                if (len < 1e-9) continue;

                double ux = ex / len, uy = ey / len;

                double rMin = double.MaxValue, rMax = double.MinValue;
                double sMin = double.MaxValue, sMax = double.MinValue;
                foreach (var p in hull)
                {
                    // r is the projection along the edge and s the projection across it; their
                    // ranges give the rectangle's two side lengths.
                    double r = p[0] * ux + p[1] * uy;
                    double s = -p[0] * uy + p[1] * ux;
                    rMin = Math.Min(rMin, r); rMax = Math.Max(rMax, r);
                    sMin = Math.Min(sMin, s); sMax = Math.Max(sMax, s);
                }

                double area = (rMax - rMin) * (sMax - sMin);
                // Only a strictly smaller area replaces the best one, so on ties the earliest edge
                // wins.
                if (area >= best - 1e-9) continue;
                best = area;

                double midR = (rMin + rMax) / 2;
                double midS = (sMin + sMax) / 2;
                // The midpoint in edge coordinates is rotated back into world X and Y.
                cx = midR * ux - midS * uy;
                cy = midR * uy + midS * ux;

                // The edge angle is first folded into the range from just above -90 to 90 degrees.
                double a = Math.Atan2(uy, ux);
                while (a <= -Math.PI / 2) a += Math.PI;
                while (a > Math.PI / 2) a -= Math.PI;

                // It is then folded to within 45 degrees, swapping the sides. Example: a 60 degree
                // edge becomes -30 degrees, with width taken from the s range and height from the
                // r range.
                if (Math.Abs(a) <= Math.PI / 4 + 1e-6)
                { angle = a; width = rMax - rMin; height = sMax - sMin; }
                else
                { angle = a > 0 ? a - Math.PI / 2 : a + Math.PI / 2; width = sMax - sMin; height = rMax - rMin; }
            }
            // False only if every hull edge was degenerate.
            return best < double.MaxValue;
        }

        // ----------------------------------------------------------------
        //  Detect orientation of linear point bands
        // ----------------------------------------------------------------
        /// <summary>
        /// Returns 1 when points fall only in the central band across the width,
        /// 2 when they fall only in the central band across the height, else 0.
        /// </summary>
        public static int ClassifyLinearOrientation(
            List<double[]> pts,
            double angle,
            double cx, double cy,
            double width, double height)
        {
            // Fewer than eight points, or a non-positive size, always gives 0.
            if (pts == null || pts.Count < 8 || width <= 0 || height <= 0) return 0;

            double cosA = Math.Cos(angle);
            double sinA = Math.Sin(angle);

            bool strokesAlongWidth  = false;
            bool strokesAlongOffset = false;

            foreach (var p in pts)
            {
                // Shift to local centred space
                double dx = p[0] - cx, dy = p[1] - cy;

                // Rotate into local coords: lx along width, ly along offset
                double lx = dx * cosA + dy * sinA;
                // Rotating by minus angle places points in the rectangle's frame, with both sides
                // centred on zero.
                double ly = -dx * sinA + dy * cosA;

                // Example with width 1000 and height 400: a point at lx 100, ly 150 is within 150
                // and 196, so it flags the width band. The 0.49 limit leaves out points on the
                // outline at plus or minus one half.
                if (Math.Abs(lx) <= 0.15 * width  && Math.Abs(ly) < 0.49 * height) strokesAlongWidth  = true;
                if (Math.Abs(ly) <= 0.15 * height && Math.Abs(lx) < 0.49 * width)  strokesAlongOffset = true;
            }

            // One band gives 1 or 2; both bands or neither give 0. A point near the centre sets
            // both flags and forces 0.
            if (strokesAlongWidth && !strokesAlongOffset) return 1;
            if (strokesAlongOffset && !strokesAlongWidth) return 2;
            return 0;
        }

        // ----------------------------------------------------------------
        //  Private helpers
        // ----------------------------------------------------------------
        private static double[] GetBbox(PolylineData m) =>
            new double[]
            {
                m.Points.Min(p => p.X), m.Points.Min(p => p.Y),
                m.Points.Max(p => p.X), m.Points.Max(p => p.Y)
            };

        /// <summary>
        /// Scale is the longer side of a box.
        /// </summary>
        private static double GetElementScale(double[] bb) =>
            Math.Max(bb[2] - bb[0], bb[3] - bb[1]);

        /// <summary>Distance from the average point of the stroke.</summary>
        private static double StrokeDist(PolylineData m,
            double cx, double cy) =>
            Math.Sqrt(Math.Pow(m.Points.Average(p => p.X) - cx, 2) +
                      Math.Pow(m.Points.Average(p => p.Y) - cy, 2));

        /// <summary>Point-to-stroke perpendicular distance.</summary>
        private static double PointStrokeDist(PolylineData m,
            double px, double py)
        {
            // A one-point stroke never enters the loop and reports double.MaxValue.
            double minDist = double.MaxValue;
            for (int i = 0; i < m.Points.Count - 1; i++)
            {
                var a = m.Points[i]; var b = m.Points[i + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double lenSq = dx * dx + dy * dy;
                // t is clamped to 0..1 so the nearest point stays on the segment; a zero-length
                // segment uses its start point.
                double t = lenSq < 1e-12 ? 0.0
                         : Math.Max(0, Math.Min(1, ((px - a.X) * dx + (py - a.Y) * dy) / lenSq));
                double ex = px - (a.X + dx * t), ey = py - (a.Y + dy * t);
                minDist = Math.Min(minDist, Math.Sqrt(ex * ex + ey * ey));
            }
            return minDist;
        }

        /// <summary>
        /// Andrew's monotone chain convex hull.
        /// Deduplicates near-duplicate points before computing hull.
        /// Returns the unique points if fewer than 3 remain.
        /// </summary>
        private static List<double[]> ConvexHull(List<double[]> pts)
        {
            // Round to 4 decimals to deduplicate floating point artifacts
            var unique = pts
                .GroupBy(p => (Math.Round(p[0], 4), Math.Round(p[1], 4)))
                .Select(g => g.First())
                .OrderBy(p => p[0]).ThenBy(p => p[1])
                .ToList();

            // With fewer than three unique points, those points come back sorted instead of a
            // hull.
            if (unique.Count < 3) return unique;

            Func<double[], double[], double[], double> cross =
                (o, a, b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);

            var lower = new List<double[]>();
            var upper = new List<double[]>();

            // Lower hull
            foreach (var p in unique)
            {
                // Removing on zero as well as negative cross products drops collinear points, so
                // the hull keeps only corner vertices, in counter-clockwise order.
                while (lower.Count >= 2 && cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }

            // Upper hull
            for (int i = unique.Count - 1; i >= 0; i--)
            {
                var p = unique[i];
                while (upper.Count >= 2 && cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }

            // Remove last point of each half (duplicate of the other half's first)
            lower.RemoveAt(lower.Count - 1);
            // Each half ends on the first point of the other half, so both last points are removed
            // before joining.
            upper.RemoveAt(upper.Count - 1);

            lower.AddRange(upper);
            return lower;
        }
    }
}

/*
 * Derives section type labels (widths, thicknesses or outline items) from CAD polylines on one
 * layer. BuildTypes turns the columns into point lists and then takes one of four routes. It can
 * measure gaps between parallel edges, outline each cluster of overlapping boxes, size each
 * cluster from its near-vertical edges, or measure only the largest cluster, possibly as a round
 * section. The static helpers are plain geometry. A monotone-chain convex hull feeds the
 * minimum-area-rectangle searches in MeasureBoundingBox and TryMeasureSectionDetailed, and the
 * latter also reads web and flange thicknesses from clustered coordinate levels. RoundToGrid reads
 * the shared Imperial setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.AutoStructure
{
    public partial class TypeMakerHandler : IExternalEventHandler
    {
        /// <summary>
        /// Returns an empty list when there are no columns. Otherwise the flags pick one branch:
        /// flat, grouped with sectionMode, grouped alone, or the default single-cluster
        /// measurement. charmode is passed on to BuildOutlineItem and decides whether MinValue or
        /// Depth marks a usable item.
        /// </summary>
        List<LabelSource> BuildTypes(string layer0, string layer, List<CadSegment> columns, bool flat, bool grouped, bool detectRound, bool sectionMode, bool charmode)
        {
            var graph = new PolylineGraph();
            graph.Elements = columns;
            var result = new List<LabelSource>();
            if (graph.Elements.Count == 0) return result;
            // The scale is set before any measurement, because the round-section check below
            // multiplies by it.
            graph.Scale = activeMmPerUnit;
            graph.Segments = graph.Elements.Select(graph.GetSegmentsOf).ToList();
            if (flat)
            {
                var depthFilter = new MinDepthFilter();
                var aus = new List<BoundsRecord>();
                foreach (var pl in graph.Segments)
                    for (int i = 0; i + 1 < pl.Count; i++)
                    {
                        // Each consecutive point pair is one edge. Edges of 1e-6 or less are
                        // dropped, because dividing by their length would give no usable
                        // direction.
                        double ax = pl[i + 1][0] - pl[i][0], ay = pl[i + 1][1] - pl[i][1];
                        double L = Math.Sqrt(ax * ax + ay * ay);
                        if (L > 1e-6)
                            aus.Add(new BoundsRecord { StartX = pl[i][0], StartY = pl[i][1], EndX = pl[i + 1][0], EndY = pl[i + 1][1], DirX = ax / L, DirY = ay / L, Length = L });
                    }
                if (aus.Count == 0) return result;

                // The longest edge sets the depth threshold, so only edges that the filter accepts
                // against that length take part in width measurement.
                depthFilter.MinDepth = aus.Max(e => e.Length);
                var cands = aus.Where(depthFilter.IsDeepEnough).ToList();
                var widthSet = new HashSet<double>();
                foreach (var ea in cands)
                {
                    double bestDist = double.MaxValue;
                    foreach (var eb in cands)
                    {
                        if (ReferenceEquals(ea, eb)) continue;
                        // The cross product of two unit directions is the sine of the angle
                        // between them. A limit of 0.0175 allows about one degree of deviation,
                        // and both same and opposite directions pass.
                        if (Math.Abs(ea.DirX * eb.DirY - ea.DirY * eb.DirX) > 0.0175) continue; // not parallel
                        // This is the perpendicular distance from eb's start to the line through
                        // ea. Only gaps from 50 to 3000 count as a width.
                        double d = Math.Abs(-(eb.StartX - ea.StartX) * ea.DirY + (eb.StartY - ea.StartY) * ea.DirX);
                        if (d < 50 || d > 3000) continue;
                        // t1 and t2 project eb's ends onto ea's direction, measured from ea's
                        // start. Example: for ea of length 1000 and eb projecting to 200..1500,
                        // overlap is min(1000,1500) - max(0,200) = 800, which passes the 30% rule
                        // while eb is shorter than about 2667.
                        double t1 = (eb.StartX - ea.StartX) * ea.DirX + (eb.StartY - ea.StartY) * ea.DirY;
                        double t2 = (eb.EndX - ea.StartX) * ea.DirX + (eb.EndY - ea.StartY) * ea.DirY;
                        double overlap = Math.Min(ea.Length, Math.Max(t1, t2)) - Math.Max(0, Math.Min(t1, t2));
                        if (overlap < Math.Min(ea.Length, eb.Length) * 0.3) continue;
                        bestDist = Math.Min(bestDist, d);
                    }
                    // Rounded widths go into a set, so the same gap found from both faces yields
                    // one label, and labels come out in ascending width.
                    if (bestDist < double.MaxValue) widthSet.Add(RoundToCoarseGrid(bestDist));
                }
                foreach (var width in widthSet.OrderBy(v => v))
                    result.Add(new LabelSource { Key = layer0, Name = layer, Width = width });
                return result;
            }

            // Each box is [minX, minY, maxX, maxY] of one point list.
            var boxes = graph.Segments.Select(pl => new[] { pl.Min(p => p[0]), pl.Min(p => p[1]), pl.Max(p => p[0]), pl.Max(p => p[1]) }).ToList();
            // Union-find: every index starts as its own parent, and overlapping boxes are joined
            // by pointing one root at the other.
            graph.Parents = Enumerable.Range(0, graph.Segments.Count).ToArray();
            graph.FindRootFunc = graph.FindRootOf;
            for (int i = 0; i < graph.Segments.Count; i++)
            {
                for (int j = i + 1; j < graph.Segments.Count; j++)
                {
                    double[] bi = boxes[i];
                    double[] bj = boxes[j];
                    // The tolerance is 1% of the largest side of either box plus 1e-6, so touching
                    // or slightly separated outlines still join. Example: boxes with largest sides
                    // 400 and 300 give a tolerance of about 4.
                    double tol = Math.Max(Math.Max(bi[2] - bi[0], bi[3] - bi[1]), Math.Max(bj[2] - bj[0], bj[3] - bj[1])) * 0.01 + 1e-6;
                    if (bi[0] <= bj[2] + tol && bj[0] <= bi[2] + tol && bi[1] <= bj[3] + tol && bj[1] <= bi[3] + tol)
                        graph.Parents[graph.FindRootFunc(i)] = graph.FindRootFunc(j);
                }
            }
            // Each group lists the point-list indices that share one root, that is, one connected
            // cluster of overlapping boxes.
            var group = Enumerable.Range(0, graph.Segments.Count).GroupBy(graph.FindRootFunc).Select(g => g.ToList()).ToList();

            if (grouped && sectionMode)
            {
                foreach (var gi in group)
                {
                    if (charmode)
                    {
                        var rr = BuildOutlineItem(layer0, gi.Select(graph.SegmentsAt).ToList(), true, true);
                        // Items that fail the check are dropped, and kept items take the layer
                        // name.
                        if (rr != null && rr.MinValue > 0)
                        {
                            rr.Name = layer;
                            result.Add(rr);
                        }
                    }
                    else
                    {
                        var u = BuildOutlineItem(layer0, gi.Select(graph.SegmentsCopy).ToList(), true, false);
                        if (u != null && u.Depth > 0)
                        {
                            u.Name = layer;
                            result.Add(u);
                        }
                    }
                }
                return result;
            }

            if (grouped)
            {
                foreach (var gi in group)
                {
                    var heightFilter = new MinHeightFilter();
                    var verticals = new List<double[]>();
                    foreach (int index in gi)
                    {
                        var pl = graph.Segments[index];
                        for (int i = 0; i + 1 < pl.Count; i++)
                        {
                            double dx = pl[i + 1][0] - pl[i][0], dy = pl[i + 1][1] - pl[i][1];
                            double L = Math.Sqrt(dx * dx + dy * dy);
                            // Near-vertical edges are those whose horizontal component is at most
                            // 1.75% of their length. Each one is stored as its midpoint x and its
                            // length.
                            if (L > 1e-6 && Math.Abs(dx) <= L * 0.0175)
                                verticals.Add(new[] { (pl[i][0] + pl[i + 1][0]) / 2, L });
                        }
                    }
                    // A cluster needs at least two such edges to have a measurable spread.
                    if (verticals.Count < 2) continue;

                    // The verticals-based size is reached only when neither outline attempt
                    // reports a positive Depth or MinValue. A cluster for which one does is passed
                    // over here without adding a label.
                    var r = BuildOutlineItem(layer0, gi.Select(graph.SegmentsView).ToList(), true, false);
                    if (r != null && r.Depth > 0) continue;

                    var r2 = BuildOutlineItem(layer0, gi.Select(graph.SegmentsList).ToList(), true, true);
                    if (r2 != null && r2.MinValue > 0) continue;

                    // Only verticals that the filter accepts against the tallest one set the
                    // width, which is the horizontal distance between the outermost of them. The
                    // tallest length becomes the thickness.
                    heightFilter.MinHeight = verticals.Max(v => v[1]);
                    var tall = verticals.Where(heightFilter.IsTallEnough).ToList();
                    double spread = tall.Max(v => v[0]) - tall.Min(v => v[0]);
                    // Clusters whose spread is under 1, or whose rounded height is under 1, add
                    // nothing.
                    if (spread < 1 || RoundToCoarseGrid(heightFilter.MinHeight) < 1) continue;
                    result.Add(new LabelSource { Key = layer0, Name = layer, Width = RoundToCoarseGrid(spread), Thickness = RoundToCoarseGrid(heightFilter.MinHeight) });
                }
                return result;
            }

            // Only the cluster with the largest ComputeExtent is measured in this branch; the
            // others are ignored.
            var best = group.OrderByDescending(graph.ComputeExtent).First();
            var ext = best.SelectMany(graph.NeighborsView).ToList();
            // maxExtent is the larger side of the axis-aligned box around that cluster's points.
            double maxExtent = Math.Max(ext.Max(p => p[0]) - ext.Min(p => p[0]), ext.Max(p => p[1]) - ext.Min(p => p[1]));
            var circle = best.Where(graph.HasGeometry).OrderByDescending(graph.GeometryHeight).Select(graph.GeometryOf).FirstOrDefault();
            // The third entry of the geometry with the greatest GeometryHeight is doubled and
            // scaled. If it reaches 97% of the cluster extent, the cluster is labelled round, with
            // equal width and thickness, and no outline is built.
            if (detectRound && !sectionMode && circle != null && circle[2] * 2 * graph.Scale >= maxExtent * 0.97)
            {
                double diameter = RoundToCoarseGrid(circle[2] * 2 * graph.Scale);
                if (diameter >= 1)
                    result.Add(new LabelSource { Key = layer0, Name = layer, Width = diameter, Thickness = diameter, IsActive = true });
                return result;
            }

            // A null outline result leaves the list empty.
            var section = BuildOutlineItem(layer0, best.Select(graph.SegmentsFor).ToList(), sectionMode, charmode);
            if (section != null)
            {
                section.Name = layer;
                result.Add(section);
            }
            return result;
        }

        /// <summary>
        /// Finds the minimum-area enclosing rectangle by trying each hull edge as one side. span is
        /// the side nearer the X axis and height is the other. It returns false, with both outputs
        /// at 0, when there are fewer than three distinct non-collinear points.
        /// </summary>
        static bool MeasureBoundingBox(List<double[]> points, out double span, out double height)
        {
            span = height = 0;
            var hull = ConvexHull(points);
            if (hull.Count < 3) return false;
            double bestArea = double.MaxValue;
            for (int i = 0; i < hull.Count; i++)
            {
                double[] p = hull[i];
                double[] q = hull[(i + 1) % hull.Count];
                double dx = q[0] - p[0], dy = q[1] - p[1];
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) continue;
                double ux = dx / len, uy = dy / len;
                double minU = double.MaxValue, maxU = double.MinValue;
                double minV = double.MaxValue, maxV = double.MinValue;
                foreach (var pt in hull)
                {
                    // pu is the coordinate along the edge direction, and pv is the coordinate
                    // along its left perpendicular.
                    double pu = pt[0] * ux + pt[1] * uy;
                    double pv = -pt[0] * uy + pt[1] * ux;
                    minU = Math.Min(minU, pu);
                    maxU = Math.Max(maxU, pu);
                    minV = Math.Min(minV, pv);
                    maxV = Math.Max(maxV, pv);
                }
                double area = (maxU - minU) * (maxV - minV);
                // A new rectangle must be smaller by more than 1e-9, so among near-equal areas the
                // earliest hull edge wins.
                if (area < bestArea - 1e-9)
                {
                    bestArea = area;
                    // The edge angle is folded into (-π/2, π/2], so opposite edge directions give
                    // the same orientation, and about 45 degrees or less counts as along X.
                    // Example: an edge at 120 degrees folds to -60, so span takes the
                    // perpendicular extent.
                    double angle = Math.Atan2(uy, ux);
                    while (angle <= -Math.PI / 2) angle += Math.PI;
                    while (angle > Math.PI / 2) angle -= Math.PI;
                    bool alongX = Math.Abs(angle) <= 0.7853991633974483;
                    span = alongX ? maxU - minU : maxV - minV;
                    height = alongX ? maxV - minV : maxU - minU;
                }
            }
            return bestArea < double.MaxValue;
        }

        static double RoundToGrid(double value)
        {
            if (!Imperial)
                return Math.Round(value * 2, MidpointRounding.AwayFromZero) / 2;
            return Math.Round(value / 25.4 * 16, MidpointRounding.AwayFromZero) / 16 * 25.4;
        }

        /// <summary>
        /// Same as TryMeasureSectionDetailed, with the orientation discarded.
        /// </summary>
        static bool TryMeasureSection(List<double[]> points, out double width, out double depth, out double webThickness, out double flangeThickness)
        {
            double dirX, dirY;
            return TryMeasureSectionDetailed(points, out width, out depth, out webThickness, out flangeThickness, out dirX, out dirY);
        }

        /// <summary>
        /// Aligns the points with their minimum-area rectangle, then tries both axis orders,
        /// looking for a base edge, clustered height and x levels, and a central left/right pair of
        /// x levels. It accepts the first order where every proportion test holds. On failure all
        /// sizes are 0 and the direction is (1, 0).
        /// </summary>
        static bool TryMeasureSectionDetailed(List<double[]> points, out double width, out double depth, out double webThickness, out double flangeThickness, out double dirX, out double dirY)
        {
            var frame = new RotationFrame();
            width = depth = webThickness = flangeThickness = 0;
            dirX = 1;
            dirY = 0;
            var hull = ConvexHull(points);
            if (hull.Count < 3) return false;
            double bestArea = double.MaxValue;
            frame.Cos = 1;
            frame.Sin = 0;
            for (int i = 0; i < hull.Count; i++)
            {
                double[] p = hull[i];
                double[] q = hull[(i + 1) % hull.Count];
                double dx = q[0] - p[0], dy = q[1] - p[1];
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) continue;
                double ux = dx / len, uy = dy / len;
                double minU = double.MaxValue, maxU = double.MinValue;
                double minV = double.MaxValue, maxV = double.MinValue;
                foreach (var pt in hull)
                {
                    double pu = pt[0] * ux + pt[1] * uy;
                    double pv = -pt[0] * uy + pt[1] * ux;
                    minU = Math.Min(minU, pu);
                    maxU = Math.Max(maxU, pu);
                    minV = Math.Min(minV, pv);
                    maxV = Math.Max(maxV, pv);
                }
                double area = (maxU - minU) * (maxV - minV);
                // Unlike MeasureBoundingBox there is no tie tolerance; the strict comparison keeps
                // the first of exactly equal areas.
                if (area < bestArea)
                {
                    bestArea = area;
                    frame.Cos = ux;
                    frame.Sin = uy;
                }
            }

            var rotated = points.Select(frame.Rotate).ToList();
            for (int pass = 0; pass < 2; pass++)
            {
                var band = new BandCandidate();
                // Pass 1 swaps x and y, so the same tests run with the rectangle's axes exchanged.
                var pts = pass == 0 ? rotated : rotated.Select(p => new[] { p[1], p[0] }).ToList();
                band.XOrigin = pts.Min(p => p[0]);
                double maxX = pts.Max(p => p[0]);
                band.Baseline = pts.Min(p => p[1]);
                double maxY = pts.Max(p => p[1]);
                double w = maxX - band.XOrigin;
                // band.CenterX holds the extent along y, which is reported as depth.
                band.CenterX = maxY - band.Baseline;
                // Band is 0.2% of the larger extent plus 1e-6, and it serves as both the edge
                // tolerance and the clustering gap. Example: extents of 200 by 400 give 0.800001.
                band.Band = Math.Max(w, band.CenterX) * 0.002 + 1e-6;
                var edge = pts.Where(band.IsWithinBand).ToList();
                if (edge.Count < 2) continue;
                // The points the band accepts must number at least two and reach across 90% of w;
                // otherwise this orientation is rejected.
                if (edge.Max(p => p[0]) - edge.Min(p => p[0]) < w * 0.9) continue;

                var levelsY = ClusterValues(pts.Select(band.HeightAboveBaseline), band.Band);
                var levelsX = ClusterValues(pts.Select(band.XFromOrigin), band.Band);
                if (levelsY.Count < 4 || levelsX.Count < 4) continue;

                // levelsY is sorted ascending, so levelsY[1] is the second-lowest height level,
                // and it is taken as the flange thickness.
                band.Spread = levelsY[1];
                band.CenterY = w / 2;
                // DefaultIfEmpty(NaN) turns a missing side into a rejection below, where Max or
                // Min on an empty sequence would throw.
                double left = levelsX.Where(band.IsBelowBand).DefaultIfEmpty(double.NaN).Max();
                double right = levelsX.Where(band.IsAboveBand).DefaultIfEmpty(double.NaN).Min();
                if (double.IsNaN(left) || double.IsNaN(right)) continue;

                double web = right - left;
                // The flange must be under half the depth, and the web under half the width.
                if (band.Spread <= 0 || band.Spread >= band.CenterX / 2 || web <= 0 || web >= w / 2) continue;

                band.Margin = Math.Max(band.Band, band.CenterX * 0.01);
                // All remaining ratios must hold. Some height level must lie near the centre, and
                // the web midpoint must be within 5% of w from the middle. The web must be at most
                // 20% of w and 25% of depth. The flange must be at most 20% of depth and at least
                // 60% of the web. The web must be at least 3.5 and at least 2.5% of w, and w at
                // most 1.15 times depth.
                if (levelsY.Any(band.IsNearCenter)
                    && !(Math.Abs((left + right) / 2 - band.CenterY) > w * 0.05)
                    && !(web > w * 0.2)
                    && !(web > band.CenterX * 0.25)
                    && !(band.Spread > band.CenterX * 0.2)
                    && !(web < 3.5)
                    && !(web < w * 0.025)
                    && !(band.Spread < web * 0.6)
                    && !(w > band.CenterX * 1.15))
                {
                    width = w;
                    depth = band.CenterX;
                    webThickness = web;
                    flangeThickness = band.Spread;
                    // The direction is the frame's x axis for pass 0, and that axis turned a
                    // quarter turn counterclockwise for pass 1, matching the swapped coordinates.
                    if (pass == 0)
                    {
                        dirX = frame.Cos;
                        dirY = frame.Sin;
                    }
                    else
                    {
                        dirX = -frame.Sin;
                        dirY = frame.Cos;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The outline is treated as closed, with the last point joining the first. The point is
        /// projected onto every edge with t clamped to [0,1], and zero-length edges use their
        /// start. An empty outline returns double.MaxValue.
        /// </summary>
        static double DistanceToOutline(double[] point, List<double[]> outline)
        {
            double best = double.MaxValue;
            for (int i = 0; i < outline.Count; i++)
            {
                double[] a = outline[i];
                double[] b = outline[(i + 1) % outline.Count];
                double dx = b[0] - a[0], dy = b[1] - a[1];
                double lenSq = dx * dx + dy * dy;
                double t = lenSq < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((point[0] - a[0]) * dx + (point[1] - a[1]) * dy) / lenSq));
                best = Math.Min(best, Distance(point[0], point[1], a[0] + dx * t, a[1] + dy * t));
            }
            return best;
        }

        /// <summary>
        /// Values are sorted and split wherever the gap to the previous value exceeds the
        /// tolerance, and each cluster is reported by its mean, so one cluster can span more than
        /// the tolerance. Example: 0, 0.5, 1.0 and 3 with tolerance 0.6 give [0.5, 3].
        /// </summary>
        static List<double> ClusterValues(IEnumerable<double> values, double tolerance)
        {
            var clusters = new List<double>();
            var current = new List<double>();
            foreach (double v in values.OrderBy(x => x))
            {
                if (current.Count > 0 && v - current[current.Count - 1] > tolerance)
                {
                    clusters.Add(current.Average());
                    current.Clear();
                }
                current.Add(v);
            }
            if (current.Count > 0)
                clusters.Add(current.Average());
            return clusters;
        }

        /// <summary>
        /// Monotone chain: lower and upper chains are swept over the sorted points, popping any
        /// point that does not turn left. The result is counterclockwise, with collinear points
        /// removed and duplicates merged by PointComparer. Fewer than three distinct points come
        /// back as the sorted list, and all-collinear input reduces to its two end points.
        /// </summary>
        static List<double[]> ConvexHull(List<double[]> points)
        {
            var sorted = points.Distinct(new PointComparer()).OrderBy(p => p[0]).ThenBy(p => p[1]).ToList();
            if (sorted.Count < 3) return sorted;
            var lower = new List<double[]>();
            var upper = new List<double[]>();
            foreach (var p in sorted)
            {
                while (lower.Count >= 2 && CrossProduct(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }
            for (int i = sorted.Count - 1; i >= 0; i--)
            {
                var p = sorted[i];
                while (upper.Count >= 2 && CrossProduct(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }
            // Each chain ends where the other begins, so dropping the last point avoids repeating
            // the two extreme points.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            return lower;
        }

        /// <summary>
        /// The result is positive when o, a, b turn counterclockwise and zero when they are
        /// collinear.
        /// </summary>
        static double CrossProduct(double[] o, double[] a, double[] b)
        {
            return (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);
        }

        /// <summary>
        /// Builds the same edge records as the flat branch of BuildTypes, but from Revit XYZ
        /// points. It ignores Z and skips edges shorter than 1e-6.
        /// </summary>
        static List<BoundsRecord> CollectSegments(IEnumerable<PolylineData> polylines)
        {
            var edges = new List<BoundsRecord>();
            foreach (var pl in polylines)
            {
                for (int i = 0; i + 1 < pl.Points.Count; i++)
                {
                    XYZ p = pl.Points[i];
                    XYZ q = pl.Points[i + 1];
                    double dx = q.X - p.X, dy = q.Y - p.Y;
                    double L = Math.Sqrt(dx * dx + dy * dy);
                    if (L < 1e-6) continue;
                    edges.Add(new BoundsRecord { StartX = p.X, StartY = p.Y, EndX = q.X, EndY = q.Y, DirX = dx / L, DirY = dy / L, Length = L });
                }
            }
            return edges;
        }
    }
}

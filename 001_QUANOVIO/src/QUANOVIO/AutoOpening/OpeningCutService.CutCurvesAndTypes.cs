/*
 * Builds the cut outline curves for groups of openings on a wall plane, working in a local 2D
 * frame where x runs along `direction` from `origin` and y is world Z; `PointOnPlane` maps those
 * coordinates back to 3D. Overlapping segments are first gathered into connected groups. Each
 * group is then turned into one set of boundary curves in one of three ways: trimming arcs for
 * all-circle groups, tracing the outer loop of a grid built from bounding boxes, or trimming arcs
 * and edge pieces for mixed circle and rectangle groups. Each builder returns null when its
 * geometry or validation fails. The file also holds helpers for circles, squares and opening
 * outlines, the data classes these steps pass around, and two failure preprocessors for Revit
 * transactions.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QUANOVIO.AutoOpening
{
    public static partial class OpeningCutService
    {
        /// <summary>
        /// 将相互重叠的带按连通关系分组。
        /// </summary>
        private static List<List<CutSegment>> ChainCurvesToPoints(List<CutSegment> segments)
        {
            // Works as a flood fill over the segment list. Each unassigned segment seeds a group,
            // and the group keeps sweeping all remaining segments, adding any whose outline
            // overlaps any member, until a full sweep adds nothing. Grouping is therefore
            // transitive: if A overlaps B and B overlaps C, all three share one group even when A
            // and C are disjoint. An empty input gives an empty list, and an isolated segment
            // forms a group of one.
            var groups = new List<List<CutSegment>>();
            // Marks segments already placed, so each segment ends up in exactly one group.
            var assigned = new bool[segments.Count];
            for (int i0 = 0; i0 < segments.Count; i0++)
            {
                if (assigned[i0]) continue;
                var group = new List<CutSegment> { segments[i0] };
                assigned[i0] = true;
                bool expanded = true;
                // The sweep repeats because a segment added late in a pass can overlap segments
                // that were skipped earlier in that same pass.
                while (expanded)
                {
                    expanded = false;
                    for (int j = 0; j < segments.Count; j++)
                    {
                        if (assigned[j]) continue;
                        if (group.Any(g => PolygonsOverlap(g.Outline, segments[j].Outline)))
                        {
                            group.Add(segments[j]);
                            assigned[j] = true;
                            expanded = true;
                        }
                    }
                }
                groups.Add(group);
            }
            return groups;
        }

        /// <summary>
        /// 多个圆形带求并集轮廓：每个圆只保留不落在其他圆内的圆弧。
        /// 任何圆弧创建失败返回 null。
        /// </summary>
        private static List<Curve> BuildCircleCutCurves(List<CutSegment> segments, Plane plane, XYZ origin, XYZ direction)
        {
            var curves = new List<Curve>();
            // 0.2 mm expressed in feet, Revit's internal length unit. It is used for the
            // containment, crossing and coverage tests below.
            double tolerance = 0.2 / 304.8;
            for (int count = segments.Count, i0 = 0; i0 < count; i0++)
            {
                var current = segments[i0];
                // 本圆被他圆完全包含时不必单切
                bool contained = false;
                // Looks for any other circle that swallows the current one; the search stops at
                // the first match.
                for (int j = 0; j < count && !contained; j++)
                {
                    if (j == i0)
                        continue;
                    var other = segments[j];
                    var dx = other.CenterX - current.CenterX;
                    var dy = other.CenterY - current.CenterY;
                    // Containment test d + r ≤ R + tol. Example: r = 1, R = 3 with centres 1.5
                    // apart gives 2.5 ≤ 3, so the small circle adds no boundary.
                    // When both circles contain each other (equal within tolerance), only the
                    // later one is skipped so the earlier keeps the boundary.
                    var centreDistance = Math.Sqrt(dx * dx + dy * dy);
                    if (centreDistance + current.Radius <= other.Radius + tolerance
                        && (j < i0 || centreDistance + other.Radius > current.Radius + tolerance))
                        contained = true;
                }
                // A circle inside another contributes no arcs at all, since its whole boundary
                // lies inside the union.
                if (contained)
                    continue;
                // Collects the angles, measured from the local +x axis around the current centre,
                // where other circles cross this circle.
                var angles = new List<double>();
                for (int j = 0; j < count; j++)
                {
                    if (j == i0)
                        continue;
                    var other = segments[j];
                    var dx = other.CenterX - current.CenterX;
                    var dy = other.CenterY - current.CenterY;
                    var distance = Math.Sqrt(dx * dx + dy * dy);
                    // 两圆相离、相切或内含时无交点
                    if (distance >= current.Radius + other.Radius - tolerance || distance <= Math.Abs(current.Radius - other.Radius) + tolerance)
                        continue;
                    var baseAngle = Math.Atan2(dy, dx);
                    // Law of cosines for the angle at the current centre between the centre line
                    // and an intersection point. Example: radii 1 and 1 with centres 1 apart give
                    // (1 + 1 − 1) / 2 = 0.5, a half angle of 60°, so the crossings lie at the base
                    // angle ±60°.
                    var cosine = (distance * distance + current.Radius * current.Radius - other.Radius * other.Radius) / (2.0 * distance * current.Radius);
                    // Clamping keeps rounding error from pushing the value just outside [−1, 1],
                    // where Math.Acos would return NaN.
                    if (cosine > 1.0)
                        cosine = 1.0;
                    else if (cosine < -1.0)
                        cosine = -1.0;
                    var halfAngle = Math.Acos(cosine);
                    angles.Add(NormalizeAngle(baseAngle - halfAngle));
                    angles.Add(NormalizeAngle(baseAngle + halfAngle));
                }
                // Arcs are created with `direction` as the local x axis and world Z as the local y
                // axis, so angle 0 points along the wall and π/2 points straight up, matching the
                // 2D frame used for the angles.
                var center = PointOnPlane(plane, origin, direction, current.CenterX, current.CenterY);
                // No crossings means every other circle is apart from, tangent to, or inside this
                // one, because containment by others was already excluded. The full circle is kept
                // and emitted as two half arcs, 0–π and π–2π.
                if (angles.Count == 0)
                {
                    try
                    {
                        curves.Add(Arc.Create(center, current.Radius, 0, Math.PI, direction, XYZ.BasisZ));
                        curves.Add(Arc.Create(center, current.Radius, Math.PI, 2.0 * Math.PI, direction, XYZ.BasisZ));
                    }
                    catch
                    {
                        return null;
                    }
                    continue;
                }
                // After sorting, each pair of neighbouring angles bounds one candidate arc, and
                // the last arc wraps around to the first angle plus 2π. Example: angles 0.5, 2.0
                // and 4.0 give arcs 0.5–2.0, 2.0–4.0 and 4.0–(0.5 + 2π).
                angles.Sort();
                for (int j = 0; j < angles.Count; j++)
                {
                    double startAngle = angles[j];
                    double endAngle = j + 1 < angles.Count
                        ? angles[j + 1]
                        : angles[0] + 2.0 * Math.PI;
                    // 交点近似重合时跳过
                    if (endAngle - startAngle < 1e-5)
                        continue;
                    // 圆弧中点若落在他带内则该小弧本在实体内，跳过
                    double mid = (startAngle + endAngle) * 0.5;
                    double mx = current.CenterX + current.Radius * Math.Cos(mid);
                    double my = current.CenterY + current.Radius * Math.Sin(mid);
                    bool skipThis = false;
                    for (int ji = 0; ji < count && !skipThis; ji++)
                    {
                        if (ji == i0) continue;
                        var other = segments[ji];
                        var dx = mx - other.CenterX;
                        var dy = my - other.CenterY;
                        // The test is strict and shrunk by the tolerance, so a midpoint lying on
                        // or just at another circle's rim counts as outside, and the arc is kept.
                        if (Math.Sqrt(dx * dx + dy * dy) < other.Radius - tolerance)
                            skipThis = true;
                    }
                    if (skipThis) continue;
                    try
                    {
                        curves.Add(
                            Arc.Create(
                                center,
                                current.Radius,
                                startAngle,
                                endAngle,
                                direction,
                                XYZ.BasisZ
                            )
                        );
                    }
                    catch
                    {
                        // One failed arc aborts the whole outline rather than returning a partial
                        // boundary.
                        return null;
                    }
                }
            }
            // A result of zero curves or a single curve is reported as failure.
            if (curves.Count < 2)
                return null;
            return curves;
        }

        /// <summary>
        /// 各带在墙面局部坐标系内取轴平行包络矩形，按网格求并集外轮廓。
        /// 返回简单环；任何校验失败返回 null。
        /// </summary>
        private static List<Curve> BuildGridOutlineCurves(List<CutSegment> segments, Plane plane, XYZ origin, XYZ direction)
        {
            // 0.1 mm in feet. It serves both as the merge distance for grid coordinates and as the
            // gap below which edge coordinates count as equal.
            double tolerance = 0.1 / 304.8;
            var boxes = new List<double[]>();
            // Each segment is reduced to its axis-aligned bounding box, stored as [minX, maxX,
            // minY, maxY]; its exact outline shape is discarded here.
            foreach (var segment in segments)
            {
                double minX = double.MaxValue,
                    maxX = double.MinValue,
                    minY = double.MaxValue,
                    maxY = double.MinValue;
                foreach (var point in segment.Outline)
                {
                    if (point[0] < minX) minX = point[0];
                    if (point[0] > maxX) maxX = point[0];
                    if (point[1] < minY) minY = point[1];
                    if (point[1] > maxY) maxY = point[1];
                }
                boxes.Add(new[] { minX, maxX, minY, maxY });
            }
            // Sorts the values and keeps one value per cluster: a value is dropped when it lies
            // within the tolerance of the last kept value. Example: 1.0, 1.0001 and 2.0 feet
            // become [1.0, 2.0].
            Func<IEnumerable<double>, List<double>> distinctSorted = values =>
            {
                var result = new List<double>();
                foreach (double value in values.OrderBy(d => d))
                {
                    if (result.Count == 0 || value - result[result.Count - 1] > tolerance)
                        result.Add(value);
                }
                return result;
            };
            // U and V are the grid lines formed by all box edges in x and y respectively.
            var U = distinctSorted(boxes.SelectMany(q => new[] { q[0], q[1] }));
            var V = distinctSorted(boxes.SelectMany(q => new[] { q[2], q[3] }));
            int nu = U.Count - 1,
                nv = V.Count - 1;
            // At least two distinct lines are needed in each direction, so groups with zero total
            // width or height fail here.
            if (nu < 1 || nv < 1)
                return null;
            // A cell is filled when its centre lies strictly inside some box. The centre test is
            // enough because every box edge is a grid line, up to merging, so each cell lies
            // wholly inside or wholly outside each box.
            var cells = new bool[nu, nv];
            for (int i = 0; i < nu; i++)
            {
                for (int j = 0; j < nv; j++)
                {
                    double mu = (U[i] + U[i + 1]) * 0.5,
                        mv = (V[j] + V[j + 1]) * 0.5;
                    foreach (var q in boxes)
                    {
                        if (mu > q[0] && mu < q[1] && mv > q[2] && mv < q[3])
                        {
                            cells[i, j] = true;
                            break;
                        }
                    }
                }
            }

            // 网格外视为空
            Func<int, int, bool> isIn = (ii, jj) =>
                ii >= 0
                && ii < nu
                && jj >= 0
                && jj < nv
                && cells[ii, jj];
            // Collects unit boundary edges wherever a filled cell meets an empty one or the
            // outside of the grid. This first pass adds vertical edges at x = U[i], and the pass
            // after it adds horizontal edges at y = V[j]. Example: a single box gives a 1×1 grid
            // and four edges.
            var seg = new List<double[]>();
            for (int i = 0; i <= nu; i++)
            {
                for (int j = 0; j < nv; j++)
                {
                    if (isIn(i - 1, j) != isIn(i, j))
                        seg.Add(new[] { U[i], V[j], U[i], V[j + 1] });
                }
            }
            for (int j = 0; j <= nv; j++)
            {
                for (int i = 0; i < nu; i++)
                {
                    if (isIn(i, j - 1) != isIn(i, j))
                        seg.Add(new[] { U[i], V[j], U[i + 1], V[j] });
                }
            }
            // Fewer than four edges cannot enclose an area.
            if (seg.Count < 4)
                return null;
            // Turns a point into a dictionary key by rounding to six decimals in the invariant
            // culture. Edge endpoints taken from the same U and V entries therefore match exactly,
            // whatever the user's locale.
            Func<double, double, string> key = (x, y) =>
                x.ToString("F6", CultureInfo.InvariantCulture) + "," + y.ToString("F6", CultureInfo.InvariantCulture);
            // Maps each vertex key to the indices of the edges that touch it. On a simple
            // rectilinear loop each vertex has two edges; where two filled cells touch only at a
            // corner, that vertex has four.
            var adj = new Dictionary<string, List<int>>();
            for (int i = 0; i < seg.Count; i++)
            {
                var k0 = key(seg[i][0], seg[i][1]);
                var k1 = key(seg[i][2], seg[i][3]);
                if (!adj.ContainsKey(k0))
                    adj[k0] = new List<int>();
                if (!adj.ContainsKey(k1))
                    adj[k1] = new List<int>();
                adj[k0].Add(i);
                adj[k1].Add(i);
            }
            var used = new bool[seg.Count];
            var pg = new List<double[]>();
            double px = seg[0][0],
                py = seg[0][1];
            double sx = px,
                sy = py;
            pg.Add(new[] { px, py });
            // Walks the loop from the first edge's start point. At each step it takes the first
            // unused edge at the current vertex and moves to that edge's other end, stopping on
            // return to the start. The step cap stops the walk even if it never closes.
            for (int step = 0; step < seg.Count + 2; step++)
            {
                if (!adj.TryGetValue(key(px, py), out var candidates))
                    return null;
                int k = -1;
                foreach (int c in candidates)
                {
                    if (!used[c])
                    {
                        k = c;
                        break;
                    }
                }
                if (k < 0)
                    break;
                used[k] = true;
                var s = seg[k];
                // Edges are stored in a fixed orientation, so the walk checks which end it is
                // standing on and moves to the opposite one.
                bool toStart = key(s[0], s[1]) == key(px, py);
                px = toStart ? s[2] : s[0];
                py = toStart ? s[3] : s[1];
                pg.Add(new[] { px, py });
                if (key(px, py) == key(sx, sy))
                    break;
            }
            // 任一线段未入环 = 包络有孤立槽/岛
            if (used.Any(b => !b))
                return null;
            // A closed rectangle walk gives four corners plus the repeated start point, so fewer
            // than five points cannot be a valid loop.
            if (pg.Count < 5)
                return null;
            // The walk must end where it began; if it stopped early, for example at a vertex with
            // no unused edge, the outline is rejected.
            if (key(pg[0][0], pg[0][1]) != key(pg[pg.Count - 1][0], pg[pg.Count - 1][1]))
                return null;
            // Drops the repeated start point so the list holds each vertex once.
            pg.RemoveAt(pg.Count - 1);
            // 合并共线点
            var kept = new List<double[]>();
            // A zero 2D cross product means p0, p1 and p2 are collinear, so p1 sits in the middle
            // of a straight run and is dropped. Example: (0,0), (1,0), (2,0) gives a cross product
            // of 0. Because all edges are axis-aligned, the points that remain are the corners.
            for (int i = 0; i < pg.Count; i++)
            {
                var p0 = pg[(i - 1 + pg.Count) % pg.Count];
                var p1 = pg[i];
                var p2 = pg[(i + 1) % pg.Count];
                double cr =
                    (p1[0] - p0[0]) * (p2[1] - p0[1]) - (p1[1] - p0[1]) * (p2[0] - p0[0]);
                if (Math.Abs(cr) > 1e-9)
                    kept.Add(p1);
            }
            // A rectilinear polygon needs at least four corners.
            if (kept.Count < 4)
                return null;
            // Joins consecutive corners and closes the loop from the last corner back to the
            // first, mapping each corner to 3D.
            var lines = new List<Curve>();
            for (int i = 0; i < kept.Count; i++)
            {
                var a = kept[i];
                var b = kept[(i + 1) % kept.Count];
                try
                {
                    lines.Add(
                        Line.CreateBound(
                            PointOnPlane(plane, origin, direction, a[0], a[1]),
                            PointOnPlane(plane, origin, direction, b[0], b[1])
                        )
                    );
                }
                catch
                {
                    return null;
                }
            }
            return lines;
        }

        /// <summary>
        /// 点是否落在除指定序号外的任一形状内。
        /// </summary>
        private static bool IsCoveredByOther(List<CutShape> shapes, int skipIndex, double x, double y, double tolerance)
        {
            // Tests every shape except the one at skipIndex. Because CutShape.Contains is strict
            // and shrunk by the tolerance, points on another shape's border count as not covered.
            for (int i = 0; i < shapes.Count; i++)
            {
                if (i == skipIndex)
                    continue;
                if (shapes[i].Contains(x, y, tolerance))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 收集圆与轴平行直线段的交点角度（局部坐标）。
        /// horizontal=true 时直线为 y=常数，否则为 x=常数。
        /// </summary>
        private static void AddCircleCrossings(List<double> angles, CutShape circle, double lineValue, double rangeStart, double rangeEnd, bool horizontal)
        {
            // Signed distance from the circle centre to the line, measured across the line: along
            // y for a horizontal line and along x for a vertical one.
            double base_ = horizontal ? lineValue - circle.CenterY : lineValue - circle.CenterX;
            // A line that misses or only touches the circle adds no crossings.
            if (Math.Abs(base_) >= circle.Radius)
                return;
            // Half chord length. Example: radius 5 and offset 3 give w = 4, so the crossings lie 4
            // either side of the centre's coordinate along the line.
            double w = Math.Sqrt(circle.Radius * circle.Radius - base_ * base_);
            double focus = horizontal ? circle.CenterX : circle.CenterY;
            foreach (double crossing in new[] { focus - w, focus + w })
            {
                // Keeps only crossings within the edge's extent, with a tiny slack so that
                // endpoints are not lost to rounding.
                if (crossing < rangeStart - 1e-9 || crossing > rangeEnd + 1e-9)
                    continue;
                // Forms the vector from the centre to the crossing, so Atan2 yields an angle in
                // the same frame used for the arcs.
                double um = horizontal ? crossing - circle.CenterX : base_;
                double vm = horizontal ? base_ : crossing - circle.CenterY;
                angles.Add(NormalizeAngle(Math.Atan2(vm, um)));
            }
        }

        /// <summary>
        /// 圆与矩形混合的带求并集轮廓：圆只保留不在他形状内的圆弧，矩形只保留不在他形状内的边段。
        /// </summary>
        private static List<Curve> BuildMixedCutCurves(List<CutSegment> segments, Plane plane, XYZ origin, XYZ direction)
        {
            // 0.2 mm in feet, the same tolerance used by BuildCircleCutCurves.
            double tolerance = 0.2 / 304.8;
            var shapes = new List<CutShape>();
            // Circular segments keep their centre and radius. Every other segment is replaced by
            // the bounding box of its outline, so non-rectangular outlines are treated as
            // rectangles.
            foreach (var segment in segments)
            {
                if (segment.IsCircular)
                {
                    shapes.Add(new CutShape
                    {
                        IsCircle = true,
                        CenterX = segment.CenterX,
                        CenterY = segment.CenterY,
                        Radius = segment.Radius
                    });
                }
                else
                {
                    double minX = double.MaxValue,
                        maxX = double.MinValue,
                        minY = double.MaxValue,
                        maxY = double.MinValue;
                    foreach (var point in segment.Outline)
                    {
                        if (point[0] < minX) minX = point[0];
                        if (point[0] > maxX) maxX = point[0];
                        if (point[1] < minY) minY = point[1];
                        if (point[1] > maxY) maxY = point[1];
                    }
                    shapes.Add(new CutShape { IsCircle = false, MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY });
                }
            }
            var curves = new List<Curve>();
            // Each shape contributes only the parts of its own boundary that no other shape
            // covers, and together these parts trace the union outline.
            for (int index = 0; index < shapes.Count; index++)
            {
                var shape = shapes[index];
                if (shape.IsCircle)
                {
                    var angles = new List<double>();
                    for (int j = 0; j < shapes.Count; j++)
                    {
                        if (j == index)
                            continue;
                        var other = shapes[j];
                        if (other.IsCircle)
                        {
                            double dx = other.CenterX - shape.CenterX;
                            double dy = other.CenterY - shape.CenterY;
                            double distance = Math.Sqrt(dx * dx + dy * dy);
                            if (distance >= shape.Radius + other.Radius - tolerance || distance <= Math.Abs(shape.Radius - other.Radius) + tolerance)
                                continue;
                            double baseAngle = Math.Atan2(dy, dx);
                            double cosine = (distance * distance + shape.Radius * shape.Radius - other.Radius * other.Radius) / (2.0 * distance * shape.Radius);
                            if (cosine > 1.0)
                                cosine = 1.0;
                            else if (cosine < -1.0)
                                cosine = -1.0;
                            double halfAngle = Math.Acos(cosine);
                            angles.Add(NormalizeAngle(baseAngle - halfAngle));
                            angles.Add(NormalizeAngle(baseAngle + halfAngle));
                        }
                        else
                        {
                            // Adds this circle's crossings with all four edges of the rectangle:
                            // bottom, top, left and right.
                            AddCircleCrossings(angles, shape, other.MinY, other.MinX, other.MaxX, true);
                            AddCircleCrossings(angles, shape, other.MaxY, other.MinX, other.MaxX, true);
                            AddCircleCrossings(angles, shape, other.MinX, other.MinY, other.MaxY, false);
                            AddCircleCrossings(angles, shape, other.MaxX, other.MinY, other.MaxY, false);
                        }
                    }
                    var center = PointOnPlane(plane, origin, direction, shape.CenterX, shape.CenterY);
                    // With no crossings there is no separate containment pass as in
                    // BuildCircleCutCurves. Instead, the point at angle 0 decides: if another
                    // shape covers it, the whole circle is dropped; otherwise the whole circle is
                    // kept as two half arcs.
                    if (angles.Count == 0)
                    {
                        if (!IsCoveredByOther(shapes, index, shape.CenterX + shape.Radius, shape.CenterY, tolerance))
                        {
                            try
                            {
                                curves.Add(Arc.Create(center, shape.Radius, 0, Math.PI, direction, XYZ.BasisZ));
                                curves.Add(Arc.Create(center, shape.Radius, Math.PI, 2.0 * Math.PI, direction, XYZ.BasisZ));
                            }
                            catch
                            {
                                return null;
                            }
                        }
                    }
                    else
                    {
                        // Splits the circle at its sorted crossings exactly as in
                        // BuildCircleCutCurves, keeping only arcs whose midpoint no other shape
                        // covers.
                        angles.Sort();
                        for (int j = 0; j < angles.Count; j++)
                        {
                            double startAngle = angles[j];
                            double endAngle = j + 1 < angles.Count ? angles[j + 1] : angles[0] + 2.0 * Math.PI;
                            if (endAngle - startAngle < 1e-5)
                                continue;
                            double mid = (startAngle + endAngle) * 0.5;
                            double mx = shape.CenterX + shape.Radius * Math.Cos(mid);
                            double my = shape.CenterY + shape.Radius * Math.Sin(mid);
                            if (IsCoveredByOther(shapes, index, mx, my, tolerance))
                                continue;
                            try
                            {
                                curves.Add(Arc.Create(center, shape.Radius, startAngle, endAngle, direction, XYZ.BasisZ));
                            }
                            catch
                            {
                                return null;
                            }
                        }
                    }
                }
                else
                {
                    // Each edge is stored as (horizontal, fixed coordinate, start, end).
                    // Horizontal edges lie at a fixed y and run in x; vertical edges lie at a
                    // fixed x and run in y.
                    var edges = new[]
                    {
                        (true, shape.MinY, shape.MinX, shape.MaxX),
                        (true, shape.MaxY, shape.MinX, shape.MaxX),
                        (false, shape.MinX, shape.MinY, shape.MaxY),
                        (false, shape.MaxX, shape.MinY, shape.MaxY)
                    };
                    foreach (var (horizontal, fixedValue, start, end) in edges)
                    {
                        // Skips edges shorter than the tolerance, so degenerate rectangles add no
                        // lines.
                        if (end - start < tolerance)
                            continue;
                        // Break values split the edge into pieces, and each piece is later kept or
                        // dropped as a whole.
                        var breaks = new List<double> { start, end };
                        for (int j = 0; j < shapes.Count; j++)
                        {
                            if (j == index)
                                continue;
                            var other = shapes[j];
                            if (other.IsCircle)
                            {
                                // Where another circle cuts this edge's line, both chord ends
                                // become breaks.
                                double offset = horizontal ? fixedValue - other.CenterY : fixedValue - other.CenterX;
                                if (Math.Abs(offset) >= other.Radius)
                                    continue;
                                double half = Math.Sqrt(other.Radius * other.Radius - offset * offset);
                                double centerValue = horizontal ? other.CenterX : other.CenterY;
                                breaks.Add(centerValue - half);
                                breaks.Add(centerValue + half);
                            }
                            else if (horizontal)
                            {
                                // A rectangle whose y span reaches this horizontal line, within
                                // the tolerance, adds its x extents as breaks; the branch after
                                // this one does the same for vertical lines.
                                if (fixedValue > other.MinY - tolerance && fixedValue < other.MaxY + tolerance)
                                {
                                    breaks.Add(other.MinX);
                                    breaks.Add(other.MaxX);
                                }
                            }
                            else if (fixedValue > other.MinX - tolerance && fixedValue < other.MaxX + tolerance)
                            {
                                breaks.Add(other.MinY);
                                breaks.Add(other.MaxY);
                            }
                        }
                        // Keeps only the breaks that fall within this edge, then sorts them.
                        // Example: an edge from x = 0 to 4 at y = 0 and a rectangle spanning x 1–2
                        // and y −1–1 give breaks 0, 1, 2, 4. The middle piece, with midpoint 1.5,
                        // is covered and dropped, leaving 0–1 and 2–4.
                        var sorted = breaks.Where(t => t >= start && t <= end).OrderBy(t => t).ToList();
                        for (int j = 0; j + 1 < sorted.Count; j++)
                        {
                            double a = sorted[j];
                            double b = sorted[j + 1];
                            // Skips pieces shorter than the tolerance, such as those between
                            // breaks that nearly coincide.
                            if (b - a < tolerance)
                                continue;
                            double mid = (a + b) * 0.5;
                            double testX = horizontal ? mid : fixedValue;
                            double testY = horizontal ? fixedValue : mid;
                            if (IsCoveredByOther(shapes, index, testX, testY, tolerance))
                                continue;
                            // Converts the piece's ends back to 3D, swapping the roles of the two
                            // coordinates for vertical edges.
                            XYZ p1 = horizontal ? PointOnPlane(plane, origin, direction, a, fixedValue) : PointOnPlane(plane, origin, direction, fixedValue, a);
                            XYZ p2 = horizontal ? PointOnPlane(plane, origin, direction, b, fixedValue) : PointOnPlane(plane, origin, direction, fixedValue, b);
                            try
                            {
                                curves.Add(Line.CreateBound(p1, p2));
                            }
                            catch
                            {
                                return null;
                            }
                        }
                    }
                }
            }
            // As in the other builders, fewer than two curves is reported as failure.
            if (curves.Count < 2)
                return null;
            return curves;
        }

        /// <summary>
        /// Builds a full circle as two half arcs in the plane's own X and Y axes, centred on the
        /// point after ProjectOntoPlane places it on the plane. Any exception gives an empty list
        /// rather than null.
        /// </summary>
        private static List<Curve> CreateCircleCurves(Plane plane, XYZ point, double radius)
        {
            var curves = new List<Curve>();
            try
            {
                XYZ center = ProjectOntoPlane(plane, point);
                XYZ xAxis = plane.XVec.Normalize();
                XYZ yAxis = plane.YVec.Normalize();
                curves.Add(Arc.Create(center, radius, 0, Math.PI, xAxis, yAxis));
                curves.Add(Arc.Create(center, radius, Math.PI, 2.0 * Math.PI, xAxis, yAxis));
            }
            catch
            {
                curves.Clear();
            }
            return curves;
        }

        /// <summary>
        /// Returns the square's corners in order: bottom-left, bottom-right, top-right, top-left,
        /// in the local frame. The frame's x is the distance of the centre from origin along
        /// direction, and its y is the centre's world Z. An exception ends the list early,
        /// returning the corners added so far.
        /// </summary>
        private static List<XYZ> GetSquareCorners(Plane plane, XYZ center, double halfSize, XYZ origin, XYZ direction)
        {
            var corners = new List<XYZ>();
            try
            {
                double u = (center - origin).DotProduct(direction);
                double z = center.Z;
                Func<double, double, XYZ> toPlane = (a, b) => PointOnPlane(plane, origin, direction, a, b);
                corners.Add(toPlane(u - halfSize, z - halfSize));
                corners.Add(toPlane(u + halfSize, z - halfSize));
                corners.Add(toPlane(u + halfSize, z + halfSize));
                corners.Add(toPlane(u - halfSize, z + halfSize));
            }
            catch
            {
            }
            return corners;
        }

        /// <summary>
        /// First tries the opening's BoundaryRect. It reads the first two points as opposite
        /// corners, converts each to local (u, Z), and builds the four corners from their min and
        /// max. When the rectangle is missing, has fewer than two points, or throws, control falls
        /// through to the curve-based path.
        /// </summary>
        private static List<XYZ> GetOpeningOutlinePoints(Opening opening, Plane plane, XYZ origin, XYZ direction)
        {
            try
            {
                IList<XYZ> rect = opening.BoundaryRect;
                if (rect != null && rect.Count >= 2)
                {
                    XYZ first = rect[0];
                    XYZ second = rect[1];
                    double u1 = (first - origin).DotProduct(direction);
                    double u2 = (second - origin).DotProduct(direction);
                    double minU = Math.Min(u1, u2);
                    double maxU = Math.Max(u1, u2);
                    double minZ = Math.Min(first.Z, second.Z);
                    double maxZ = Math.Max(first.Z, second.Z);
                    Func<double, double, XYZ> toPlane = (a, b) => PointOnPlane(plane, origin, direction, a, b);
                    return new List<XYZ>
                    {
                        toPlane(minU, minZ),
                        toPlane(maxU, minZ),
                        toPlane(maxU, maxZ),
                        toPlane(minU, maxZ)
                    };
                }
            }
            catch
            {
            }
            var points = new List<XYZ>();
            try
            {
                // Tessellates each boundary curve and projects every sample onto the plane; an
                // exception keeps whatever points were collected before it.
                CurveArray boundary = opening.BoundaryCurves;
                if (boundary != null)
                {
                    foreach (Curve curve in boundary)
                    {
                        foreach (XYZ point in curve.Tessellate())
                            points.Add(ProjectOntoPlane(plane, point));
                    }
                }
            }
            catch
            {
            }
            return ChainCurvesToPoints(points);
        }

        /// <summary>
        /// Ten parameter names read from resources once, when the class initialises.
        /// FallbackParameterNames below holds four more.
        /// </summary>
        private static readonly string[] PrimaryParameterNames = new string[]
        {
            Resources.Strings.CfQ(), Resources.Strings.Cfq(), Resources.Strings.CfR(), Resources.Strings.Cfr(), Resources.Strings.CfS(),
            Resources.Strings.Cfs(), Resources.Strings.CfT(), Resources.Strings.Cft(), Resources.Strings.CfU(), Resources.Strings.Cfu()
        };

        private static readonly string[] FallbackParameterNames = new string[]
        {
            Resources.Strings.CfV(), Resources.Strings.Cfv(), Resources.Strings.CfW(), Resources.Strings.BcT()
        };

        /// <summary>
        /// Result container. Skips starts as an empty dictionary, so counts can be added without a
        /// null check.
        /// </summary>
        public class Outcome
        {
            public int Openings;
            public int CutWalls;
            public int BeamSolids;
            public string Error;
            public string Info;
            public int Deleted;
            public int SkippedExisting;
            public Dictionary<string, int> Skips = new Dictionary<string, int>();
        }

        public class ProfileConvertResult
        {
            public long WallId;
            public string WallTypeName;
            public int OpeningCount;
            public int Converted;
            public bool Ok;
            public string Status;
        }

        /// <summary>
        /// Rows starts as an empty list, so results can be appended directly.
        /// </summary>
        public class ProfileConvertBatch
        {
            public string Error;
            public int ConvertedWalls;
            public int ConvertedOpenings;
            public int SkippedWalls;
            public List<ProfileConvertResult> Rows = new List<ProfileConvertResult>();
        }

        private class CutRange
        {
            public ElementId FirstId;
            public ElementId SecondId;
            public double MinParam;
            public double MaxParam;
            public double Width;
            public double Height;
        }

        private class CutPlacement
        {
            public Wall HostWall;
            public XYZ StartPoint;
            public XYZ EndPoint;
            public double MinParam;
            public double MaxParam;
            public double Width;
            public double Height;
            public double Depth;
        }

        private class BeamEntry
        {
            public Solid BodySolid;
            public ElementId BodyId;
            public bool IsValid;
        }

        /// <summary>
        /// Deletes every warning and leaves any errors in place. Returning Continue lets the
        /// transaction go ahead with the remaining failures.
        /// </summary>
        private class FailureSuppressor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                foreach (FailureMessageAccessor message in accessor.GetFailureMessages())
                {
                    if (message.GetSeverity() == FailureSeverity.Warning)
                        accessor.DeleteWarning(message);
                }
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Deletes warnings the same way, but if any failure has Error severity it returns
        /// ProceedWithRollBack, so the transaction is rolled back instead of continuing.
        /// </summary>
        private class ErrorAwareFailureHandler : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                bool hasError = false;
                foreach (FailureMessageAccessor message in accessor.GetFailureMessages())
                {
                    FailureSeverity severity = message.GetSeverity();
                    if (severity == FailureSeverity.Warning)
                        accessor.DeleteWarning(message);
                    else if (severity == FailureSeverity.Error)
                        hasError = true;
                }
                if (!hasError)
                    return FailureProcessingResult.Continue;
                return FailureProcessingResult.ProceedWithRollBack;
            }
        }

        private class FamilyCut
        {
            public ElementId OpeningId;
            public XYZ Location;
            public double Radius;
        }

        private class CutOpening
        {
            public ElementId HostId;
            public bool IsEnabled;
            public double Offset;
            public double Length;
            public double Width;
            public double Height;
            public double Depth;
            public double Spacing;
            public double Margin;
            public double Padding;
            public double Angle;
            public bool IsFlipped;
            public double Elevation;
            public double Scale;
            public string Label;
            public bool IsVisible;
            public double Weight;
            public double Ratio;
            public double Limit;
            public double Threshold;
        }

        private class Outline2
        {
            public bool Contains(double x, double y)
            {
                // Point-in-polygon test over Points, where each entry holds an x and a y
                // coordinate.
                return IsPointInPolygon(Points, x, y);
            }

            public List<double[]> Points = new List<double[]>();
        }

        private class CurveRun
        {
            public List<Curve> Curves;
            public XYZ StartPoint;
            public XYZ EndPoint;
        }

        /// <summary>
        /// Holds one opening's footprint in the local frame. CenterX, CenterY and Radius describe
        /// circular openings. Outline holds [x, y] points, which the overlap test and the
        /// bounding-box steps above read.
        /// </summary>
        private class CutSegment
        {
            public ElementId OpeningId;
            public bool IsCircular;
            public double CenterX;
            public double CenterY;
            public double Radius;
            public List<double[]> Outline;
            public List<Curve> OutlineCurves;
        }

        /// <summary>
        /// Describes either a circle, using the centre and radius, or an axis-aligned rectangle,
        /// using the min and max bounds; IsCircle selects which set of fields applies.
        /// </summary>
        private class CutShape
        {
            public bool IsCircle;
            public double CenterX;
            public double CenterY;
            public double Radius;
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;

            /// <summary>
            /// Tests strict interior shrunk by the tolerance, so points on or near the border are
            /// outside. Example: for a rectangle from 0 to 1 with tolerance 0.1, x must lie
            /// strictly between 0.1 and 0.9.
            /// </summary>
            public bool Contains(double x, double y, double tolerance)
            {
                if (IsCircle)
                {
                    double dx = x - CenterX;
                    double dy = y - CenterY;
                    return Math.Sqrt(dx * dx + dy * dy) < Radius - tolerance;
                }
                return x > MinX + tolerance && x < MaxX - tolerance && y > MinY + tolerance && y < MaxY - tolerance;
            }
        }
    }
}

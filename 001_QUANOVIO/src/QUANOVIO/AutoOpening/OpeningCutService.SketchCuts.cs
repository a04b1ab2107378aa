/*
 * Plans and applies cut-outs where an opening polygon reaches the boundary of a sketch outline.
 * ComputeCut classifies the polygon as lying inside the outline, crossing one axis-aligned outline
 * edge, crossing a corner, or failing with a reason string. CreateSideCutSpec and
 * CreateCornerCutSpec pack the extents, circle data and edge data into a CutOpening's
 * general-purpose fields and give it a Label naming the edge or corner. ApplyCutsToSketches groups
 * specs by Label and, for each group, uses IsVisible to pick TryRebuildSketchCut for a corner or
 * TryCutAlongSpans for an edge, inside a SketchEditScope and transaction. Both rebuilders work in
 * a 2D frame of u (distance along direction from origin) and world Z, and build every replacement
 * curve before deleting old lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace QUANOVIO.AutoOpening
{
    public static partial class OpeningCutService
    {
        /// <summary>
        /// Tentukan jenis potongan dari tepi outline terhadap poligon profil:
        /// di dalam, satu garis tepi (horizontal/vertikal), dua garis tepi (sudut), atau gagal.
        /// </summary>
        private static CutResult ComputeCut(Outline2 outline, List<double[]> polygon, out bool isHorizontal, out double position, out double direction,
                                            out double edgeX, out double edgeY, out double directionX, out double directionY, out string failReason)
        {
            // All out values are set first so every early return leaves defined results;
            // isHorizontal stays true unless a single vertical edge is found.
            isHorizontal = true;
            position = 0d;
            direction = 0d;
            failReason = null;
            edgeX = edgeY = directionX = directionY = 0d;
            // Fewer than three points cannot enclose an area, so either input being that small is
            // reported as a failure.
            if (outline == null || outline.Points.Count < 3 || polygon.Count < 3)
            {
                failReason = Resources.Strings.CfC();
                return CutResult.Quaternary;
            }

            // This one tolerance decides both whether an outline edge counts as axis-aligned and
            // how much overlap with the polygon's extent is needed.
            double tolerance = 0.004921259842519685;
            // The polygon's bounding box limits which outline edges can touch the opening; its
            // centre is only used for the fully-inside test.
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            foreach (double[] pt in polygon)
            {
                if (pt[0] < minX) minX = pt[0];
                if (pt[0] > maxX) maxX = pt[0];
                if (pt[1] < minY) minY = pt[1];
                if (pt[1] > maxY) maxY = pt[1];
            }
            double centerX = (minX + maxX) * 0.5;
            double centerY = (minY + maxY) * 0.5;

            List<double[]> horizontalEdges = new List<double[]>();
            List<double[]> verticalEdges = new List<double[]>();
            bool crosses = false;
            int count = outline.Points.Count;
            // j trails i by one vertex, so the first pass handles the closing edge from the last
            // point back to the first.
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                double x1 = outline.Points[j][0];
                double y1 = outline.Points[j][1];
                double x2 = outline.Points[i][0];
                double y2 = outline.Points[i][1];
                // A nearly horizontal edge is kept only if its y lies within the polygon's y range
                // and its x span overlaps the polygon's x range by more than the tolerance. It is
                // stored as {y, x midpoint of the whole edge}. Example: box x 0..2, y 0..1 and
                // edge (1,0.5)-(3,0.5): overlap min(2,3) - max(0,1) = 1, so {0.5, 2} is stored.
                if (System.Math.Abs(y1 - y2) < tolerance)
                {
                    double y = (y1 + y2) * 0.5;
                    double from = System.Math.Min(x1, x2);
                    double to = System.Math.Max(x1, x2);
                    if (minY <= y + tolerance && maxY >= y - tolerance && System.Math.Min(maxX, to) - System.Math.Max(minX, from) > tolerance)
                        horizontalEdges.Add(new double[] { y, (from + to) * 0.5 });
                }
                else if (System.Math.Abs(x1 - x2) < tolerance)
                {
                    double x = (x1 + x2) * 0.5;
                    double from = System.Math.Min(y1, y2);
                    double to = System.Math.Max(y1, y2);
                    if (minX <= x + tolerance && maxX >= x - tolerance && System.Math.Min(maxY, to) - System.Math.Max(minY, from) > tolerance)
                        verticalEdges.Add(new double[] { x, (from + to) * 0.5 });
                }
                else
                {
                    // Only slanted outline edges are checked against the polygon's edges; one
                    // intersection is enough to mark the whole outline as crossing.
                    for (int k = 0, l = polygon.Count - 1; k < polygon.Count; l = k++)
                    {
                        if (SegmentsIntersect(x1, y1, x2, y2, polygon[l][0], polygon[l][1], polygon[k][0], polygon[k][1]))
                        {
                            crosses = true;
                            break;
                        }
                    }
                }
            }

            // With no axis-aligned edge near the opening, the result depends on whether a slanted
            // edge crosses it and whether the box centre lies inside the outline.
            if (horizontalEdges.Count == 0 && verticalEdges.Count == 0)
            {
                if (crosses)
                {
                    failReason = Resources.Strings.Cfc();
                    return CutResult.Quaternary;
                }
                if (outline.Contains(centerX, centerY))
                    return CutResult.Primary;
                failReason = Resources.Strings.CfD();
                return CutResult.Quaternary;
            }
            // A slanted crossing also fails when axis-aligned edges were found, because only
            // straight horizontal or vertical cuts are supported.
            if (crosses)
            {
                failReason = Resources.Strings.Cfc();
                return CutResult.Quaternary;
            }

            // Offset used to sample the outline just either side of an edge, to find which side
            // the outline occupies.
            double probe = 0.00984251968503937;
            // Edges of both orientations mean a corner. Each orientation must reduce to a single
            // line, so every stored edge must match the first one's coordinate within tolerance.
            if (horizontalEdges.Count > 0 && verticalEdges.Count > 0)
            {
                if (horizontalEdges.Any(p => System.Math.Abs(p[0] - horizontalEdges[0][0]) > tolerance))
                {
                    failReason = Resources.Strings.Cfd();
                    return CutResult.Quaternary;
                }
                if (verticalEdges.Any(p => System.Math.Abs(p[0] - verticalEdges[0][0]) > tolerance))
                {
                    failReason = Resources.Strings.CfE();
                    return CutResult.Quaternary;
                }
                edgeY = horizontalEdges[0][0];
                edgeX = verticalEdges[0][0];
                double midX = horizontalEdges[0][1];
                double midY = verticalEdges[0][1];
                // Probes are placed at the midpoints of the first horizontal and first vertical
                // edge. Exactly one side of each must be inside the outline, otherwise the side
                // cannot be decided.
                bool above = outline.Contains(midX, edgeY + probe);
                bool below = outline.Contains(midX, edgeY - probe);
                bool right = outline.Contains(edgeX + probe, midY);
                bool left = outline.Contains(edgeX - probe, midY);
                if (above == below || right == left)
                {
                    failReason = Resources.Strings.Cfe();
                    return CutResult.Quaternary;
                }
                // Each direction is +1 or -1, pointing from the edge toward the side where the
                // outline lies.
                directionY = above ? 1d : -1d;
                directionX = right ? 1d : -1d;
                return CutResult.Tertiary;
            }

            // Single-edge case: position is the edge's constant coordinate and along is the
            // midpoint used for probing.
            double along;
            if (horizontalEdges.Count > 0)
            {
                double edge = horizontalEdges[0][0];
                if (horizontalEdges.Any(p => System.Math.Abs(p[0] - edge) > tolerance))
                {
                    failReason = Resources.Strings.Cfd();
                    return CutResult.Quaternary;
                }
                isHorizontal = true;
                position = edge;
                along = horizontalEdges[0][1];
            }
            else
            {
                double edge = verticalEdges[0][0];
                if (verticalEdges.Any(p => System.Math.Abs(p[0] - edge) > tolerance))
                {
                    failReason = Resources.Strings.CfE();
                    return CutResult.Quaternary;
                }
                isHorizontal = false;
                position = edge;
                along = verticalEdges[0][1];
            }

            // For a horizontal edge the probe moves in y at x = along; for a vertical edge it
            // moves in x at y = along.
            bool positive = isHorizontal ? outline.Contains(along, position + probe) : outline.Contains(position + probe, along);
            bool negative = isHorizontal ? outline.Contains(along, position - probe) : outline.Contains(position - probe, along);
            // Both probes inside, or both outside, means the edge does not separate outline from
            // outside here.
            if (positive == negative)
            {
                failReason = Resources.Strings.CfF();
                return CutResult.Quaternary;
            }
            direction = positive ? 1d : -1d;
            return CutResult.Secondary;
        }

        /// <summary>Buat poligon vertex: rectangle 4 titik (TL, TR, BR, BL)</summary>
        private static List<double[]> MakeRectangle(double left, double right, double top, double bottom)
        {
            // No ordering of left/right or top/bottom is checked; the points are placed exactly as
            // passed.
            List<double[]> poly = new List<double[]>();
            poly.Add(new double[] { left, top });
            poly.Add(new double[] { right, top });
            poly.Add(new double[] { right, bottom });
            poly.Add(new double[] { left, bottom });
            return poly;
        }

        /// <summary>Buat poligon vertex: 48 titik pendekatan circle</summary>
        private static List<double[]> MakeCircle(double cx, double cy, double r)
        {
            List<double[]> poly = new List<double[]>();
            // Vertices run counterclockwise from (cx + r, cy) in steps of 2π/48, which is 7.5
            // degrees.
            for (int i = 0; i < 48; ++i)
            {
                double a = 2 * System.Math.PI * i / 48d;
                poly.Add(new double[] { cx + r * System.Math.Cos(a), cy + r * System.Math.Sin(a) });
            }
            return poly;
        }

        /// <summary>Data potongan sudut (dua tepi bertemu di titik sudut sketch).</summary>
        private static CutOpening CreateCornerCutSpec(bool isRound, double minX, double maxX, double minY, double maxY, double centerX, double centerY, double radius,
                                                      double cornerX, double cornerY, double directionX, double directionY)
        {
            // IsVisible = true marks a corner spec, and ApplyCutsToSketches uses it to choose
            // TryRebuildSketchCut. Weight/Ratio hold the corner's u and Z. Limit/Threshold hold
            // the direction signs. Offset/Length/Width/Height hold the opening's extents.
            // Depth/Spacing/Margin hold the circle's centre and radius.
            CutOpening cut = new CutOpening();
            cut.IsEnabled = isRound;
            cut.Offset = minX;
            cut.Length = maxX;
            cut.Width = minY;
            cut.Height = maxY;
            cut.Depth = centerX;
            cut.Spacing = centerY;
            cut.Margin = radius;
            cut.IsVisible = true;
            cut.Weight = cornerX;
            cut.Ratio = cornerY;
            cut.Limit = directionX;
            cut.Threshold = directionY;
            // The label joins both corner coordinates, each scaled by 3048 and rounded. Example:
            // cornerX 0.5 gives 1524. Specs with the same label fall into one group in
            // ApplyCutsToSketches.
            cut.Label = Resources.Strings.cA() + System.Math.Round(cornerX * 3048d).ToString() + Resources.Strings.BT() + System.Math.Round(cornerY * 3048d).ToString();
            return cut;
        }

        /// <summary>Ganti dua garis sketch yang bertemu di sudut dengan jalur potongan (busur atau tiga garis).</summary>
        private static bool TryRebuildSketchCut(Document document, Sketch sketch, SketchPlane sketchPlane, Plane plane, XYZ origin, XYZ direction, CutOpening cut, out string failReason)
        {
            failReason = null;
            // tolerance matches line endpoints to the corner lines; minLength is the shortest
            // leftover line accepted next to a cut.
            double tolerance = 0.01968503937007874;
            double minLength = 0.0032808398950131233;
            ElementId horizontalId = null;
            ElementId verticalId = null;
            XYZ horizontalEnd = null;
            XYZ verticalEnd = null;

            // Looks for the first model line lying on the corner's horizontal line (both ends at Z
            // ≈ Ratio) with one end at the corner u, and the first lying on the vertical line
            // (both ends at u ≈ Weight) with one end at the corner Z. The other end of each is
            // kept as the point the new path connects back to.
            foreach (ElementId id in sketch.GetDependentElements(new ElementClassFilter(typeof(CurveElement))))
            {
                Line line = (document.GetElement(id) as ModelCurve)?.GeometryCurve as Line;
                if (line == null)
                    continue;
                XYZ p0 = line.GetEndPoint(0);
                XYZ p1 = line.GetEndPoint(1);
                double u0 = (p0 - origin).DotProduct(direction);
                double u1 = (p1 - origin).DotProduct(direction);
                // u is measured along direction from origin and Z is world Z, matching the (u, Z)
                // frame that the spec coordinates use.
                bool isHorizontal = System.Math.Abs(p0.Z - cut.Ratio) < tolerance && System.Math.Abs(p1.Z - cut.Ratio) < tolerance;
                bool isVertical = System.Math.Abs(u0 - cut.Weight) < tolerance && System.Math.Abs(u1 - cut.Weight) < tolerance;
                if (isHorizontal && horizontalId == null)
                {
                    if (System.Math.Abs(u0 - cut.Weight) < tolerance)
                    {
                        horizontalId = id;
                        horizontalEnd = p1;
                    }
                    else if (System.Math.Abs(u1 - cut.Weight) < tolerance)
                    {
                        horizontalId = id;
                        horizontalEnd = p0;
                    }
                }
                else if (isVertical && verticalId == null)
                {
                    if (System.Math.Abs(p0.Z - cut.Ratio) < tolerance)
                    {
                        verticalId = id;
                        verticalEnd = p1;
                    }
                    else if (System.Math.Abs(p1.Z - cut.Ratio) < tolerance)
                    {
                        verticalId = id;
                        verticalEnd = p0;
                    }
                }
            }

            // Nothing has been changed yet, so failing here leaves the sketch untouched.
            if (horizontalId == null || verticalId == null)
            {
                failReason = Resources.Strings.Cff();
                return false;
            }

            double horizontalEndU = (horizontalEnd - origin).DotProduct(direction);
            double verticalEndZ = verticalEnd.Z;
            List<Curve> curves = new List<Curve>();
            XYZ horizontalCut;
            XYZ verticalCut;
            if (cut.IsEnabled)
            {
                // dz and du are the circle centre's distances to the horizontal and vertical
                // corner lines. If either distance reaches the radius, the circle does not cross
                // that line and no arc can join them.
                double dz = System.Math.Abs(cut.Ratio - cut.Spacing);
                double du = System.Math.Abs(cut.Weight - cut.Depth);
                if (dz >= cut.Margin - 1e-09 || du >= cut.Margin - 1e-09)
                {
                    failReason = Resources.Strings.CfG();
                    return false;
                }
                // Half-chord lengths on each line. Example: centre (0,0), radius 1, corner
                // (0.5,0.5), Limit = Threshold = +1. Then half = sqrt(0.75) ≈ 0.866, so the
                // horizontal cut point is (0.866, 0.5) and the vertical one is (0.5, 0.866).
                double halfU = System.Math.Sqrt(cut.Margin * cut.Margin - dz * dz);
                double halfZ = System.Math.Sqrt(cut.Margin * cut.Margin - du * du);
                double arcU = cut.Depth + cut.Limit * halfU;
                double arcZ = cut.Spacing + cut.Threshold * halfZ;
                horizontalCut = PointOnPlane(plane, origin, direction, arcU, cut.Ratio);
                verticalCut = PointOnPlane(plane, origin, direction, cut.Weight, arcZ);
                XYZ center = PointOnPlane(plane, origin, direction, cut.Depth, cut.Spacing);
                Arc arc;
                try
                {
                    // Angles are measured from the circle centre in the (direction, Z) plane. The
                    // midpoint angle atan2(Threshold, Limit) selects which of the two arcs is
                    // used. In the example the arc runs from 30° to 60° through 45°.
                    arc = MakeArc(center, cut.Margin, System.Math.Atan2(cut.Ratio - cut.Spacing, arcU - cut.Depth), System.Math.Atan2(arcZ - cut.Spacing, cut.Weight - cut.Depth),
                                  System.Math.Atan2(cut.Threshold, cut.Limit), direction, XYZ.BasisZ);
                }
                catch
                {
                    failReason = Resources.Strings.Cfg();
                    return false;
                }
                if (arc == null)
                {
                    failReason = Resources.Strings.Cfg();
                    return false;
                }
                // The straight pieces left between each far end and its cut point must be at least
                // minLength long.
                if (System.Math.Abs(arcU - horizontalEndU) < minLength || System.Math.Abs(arcZ - verticalEndZ) < minLength)
                {
                    failReason = Resources.Strings.CfH();
                    return false;
                }
                try
                {
                    curves.Add(Line.CreateBound(horizontalEnd, horizontalCut));
                    curves.Add(arc);
                    curves.Add(Line.CreateBound(verticalCut, verticalEnd));
                }
                catch
                {
                    failReason = Resources.Strings.Cfh();
                    return false;
                }
                // The arc must start or end at the horizontal cut point, so that the lines and the
                // arc form one connected chain.
                if (arc.GetEndPoint(0).DistanceTo(horizontalCut) > 0.01 && arc.GetEndPoint(1).DistanceTo(horizontalCut) > 0.01)
                {
                    failReason = Resources.Strings.CfI();
                    return false;
                }
            }
            else
            {
                // Rectangular corner: the notch follows the rectangle's far side in each axis,
                // chosen by the sign of the direction, and runs far end, cut point, rectangle
                // corner, cut point, far end.
                double cornerU = cut.Limit > 0d ? cut.Length : cut.Offset;
                double cornerZ = cut.Threshold > 0d ? cut.Height : cut.Width;
                if (System.Math.Abs(cornerU - horizontalEndU) < minLength || System.Math.Abs(cornerZ - verticalEndZ) < minLength)
                {
                    failReason = Resources.Strings.CfH();
                    return false;
                }
                horizontalCut = PointOnPlane(plane, origin, direction, cornerU, cut.Ratio);
                XYZ corner = PointOnPlane(plane, origin, direction, cornerU, cornerZ);
                verticalCut = PointOnPlane(plane, origin, direction, cut.Weight, cornerZ);
                try
                {
                    curves.Add(Line.CreateBound(horizontalEnd, horizontalCut));
                    curves.Add(Line.CreateBound(horizontalCut, corner));
                    curves.Add(Line.CreateBound(corner, verticalCut));
                    curves.Add(Line.CreateBound(verticalCut, verticalEnd));
                }
                catch
                {
                    failReason = Resources.Strings.Cfh();
                    return false;
                }
            }

            // Deletion happens only after every replacement curve has been built. If a later step
            // fails, false is returned and the caller cancels the edit scope.
            try
            {
                document.Delete(horizontalId);
                document.Delete(verticalId);
            }
            catch
            {
                failReason = Resources.Strings.Cfi();
                return false;
            }
            foreach (Curve curve in curves)
            {
                try
                {
                    document.Create.NewModelCurve(curve, sketchPlane);
                }
                catch
                {
                    failReason = Resources.Strings.CfJ();
                    return false;
                }
            }
            return true;
        }

        /// <summary>Data potongan pada satu tepi sketch (garis horizontal atau vertikal).</summary>
        private static CutOpening CreateSideCutSpec(bool isRound, double minX, double maxX, double minY, double maxY, double centerX, double centerY, double radius,
                                                    bool horizontal, double position, double direction)
        {
            // IsFlipped holds the edge orientation, Elevation the edge coordinate and Scale the
            // direction sign. Padding and Angle receive the cut's start and end along the edge.
            // IsVisible is not set here.
            CutOpening cut = new CutOpening();
            cut.IsEnabled = isRound;
            cut.Offset = minX;
            cut.Length = maxX;
            cut.Width = minY;
            cut.Height = maxY;
            cut.Depth = centerX;
            cut.Spacing = centerY;
            cut.Margin = radius;
            cut.IsFlipped = horizontal;
            cut.Elevation = position;
            cut.Scale = direction;
            // The label joins an orientation-specific prefix with the edge coordinate scaled by
            // 3048 and rounded. All side cuts on one edge therefore share a group.
            cut.Label = (horizontal ? Resources.Strings.abX() : Resources.Strings.Cfj()) + System.Math.Round(position * 3048d).ToString();
            if (isRound)
            {
                // A round opening cuts the edge along the chord where the circle crosses it.
                // Example: centre (2,1), radius 0.5, horizontal edge at y = 1.3 gives distance
                // 0.3, half 0.4, so the span is 1.6..2.4. Null means the circle does not reach the
                // edge.
                double center = horizontal ? centerY : centerX;
                double distance = System.Math.Abs(position - center);
                if (distance >= radius - 1e-09)
                    return null;
                double half = System.Math.Sqrt(radius * radius - distance * distance);
                double mid = horizontal ? centerX : centerY;
                cut.Padding = mid - half;
                cut.Angle = mid + half;
            }
            else if (horizontal)
            {
                // A rectangular opening cuts the edge along its full extent in that axis.
                cut.Padding = minX;
                cut.Angle = maxX;
            }
            else
            {
                cut.Padding = minY;
                cut.Angle = maxY;
            }
            return cut;
        }

        /// <summary>
        /// Builds the point at distance u along direction from origin, replaces its Z with z, and
        /// passes it to ProjectOntoPlane.
        /// </summary>
        private static XYZ PointOnPlane(Plane plane, XYZ origin, XYZ direction, double u, double z)
        {
            XYZ point = origin + direction.Multiply(u);
            return ProjectOntoPlane(plane, new XYZ(point.X, point.Y, z));
        }

        private static void GetExtents(List<XYZ> points, XYZ origin, XYZ direction, out double minU, out double maxU, out double minZ, out double maxZ)
        {
            // An empty list leaves the sentinel MaxValue/MinValue pairs in place, so minimum is
            // greater than maximum.
            minU = minZ = double.MaxValue;
            maxU = maxZ = double.MinValue;
            foreach (XYZ pt in points)
            {
                double u = (pt - origin).DotProduct(direction);
                if (u < minU) minU = u;
                if (u > maxU) maxU = u;
                if (pt.Z < minZ) minZ = pt.Z;
                if (pt.Z > maxZ) maxZ = pt.Z;
            }
        }

        private static double NormalizeAngle(double angle)
        {
            // C# % keeps the sign of the dividend, so negative results are shifted up into [0,
            // 2π). Example: -π/2 becomes 3π/2.
            double value = angle % (2 * System.Math.PI);
            return value < 0d ? value + 2 * System.Math.PI : value;
        }

        /// <summary>Busur dari sudut awal ke sudut akhir yang melewati sudut tengah.</summary>
        private static Arc MakeArc(XYZ center, double radius, double startAngle, double endAngle, double midAngle, XYZ xAxis, XYZ yAxis)
        {
            // sweep is the counterclockwise angle from start to end. If mid falls inside it, that
            // arc is used; otherwise the complementary arc from end is used. Example: start 30°,
            // end 60°, mid 200° gives sweep 30° and mid - start = 170°, so the arc runs from 60°
            // through 330° to 390°.
            double start = NormalizeAngle(startAngle);
            double end = NormalizeAngle(endAngle);
            double mid = NormalizeAngle(midAngle);
            double sweep = NormalizeAngle(end - start);
            if (NormalizeAngle(mid - start) <= sweep)
                return Arc.Create(center, radius, start, start + sweep, xAxis, yAxis);
            return Arc.Create(center, radius, end, end + (2 * System.Math.PI - sweep), xAxis, yAxis);
        }

        /// <summary>Jalur potongan satu opening pada tepi sketch (busur atau tiga garis).</summary>
        private static CurveRun BuildCutPath(CutOpening cut, Plane plane, XYZ origin, XYZ direction)
        {
            // Every field is read from a spec made by CreateSideCutSpec, in the same (u, Z) frame
            // as the sketch lines.
            bool horizontal = cut.IsFlipped;
            double position = cut.Elevation;
            List<Curve> curves = new List<Curve>();
            XYZ startPoint;
            XYZ endPoint;
            if (cut.IsEnabled)
            {
                XYZ center = PointOnPlane(plane, origin, direction, cut.Depth, cut.Spacing);
                // The midpoint vector points from the centre perpendicular to the edge, with the
                // sign of Scale. The arc therefore bulges toward the side the direction names and
                // runs between the chord ends at Padding and Angle.
                double midX = horizontal ? 0d : cut.Scale;
                double midY = horizontal ? cut.Scale : 0d;
                double startX = (horizontal ? cut.Padding : position) - cut.Depth;
                double startY = (horizontal ? position : cut.Padding) - cut.Spacing;
                double endX = (horizontal ? cut.Angle : position) - cut.Depth;
                double endY = (horizontal ? position : cut.Angle) - cut.Spacing;
                Arc arc;
                try
                {
                    arc = MakeArc(center, cut.Margin, System.Math.Atan2(startY, startX), System.Math.Atan2(endY, endX), System.Math.Atan2(midY, midX), direction, XYZ.BasisZ);
                }
                catch
                {
                    return null;
                }
                if (arc == null)
                    return null;
                curves.Add(arc);
                // The arc's endpoint order may not follow Padding to Angle; TryCutAlongSpans
                // chooses the nearer end itself.
                startPoint = arc.GetEndPoint(0);
                endPoint = arc.GetEndPoint(1);
            }
            else
            {
                // Rectangular notch: depth is the rectangle's far side across the edge, chosen by
                // the sign of Scale. The three lines go out at Padding, across, and back to the
                // edge at Angle.
                double depth = horizontal ? (cut.Scale > 0d ? cut.Height : cut.Width) : (cut.Scale > 0d ? cut.Length : cut.Offset);
                XYZ p1 = horizontal ? PointOnPlane(plane, origin, direction, cut.Padding, position) : PointOnPlane(plane, origin, direction, position, cut.Padding);
                XYZ p2 = horizontal ? PointOnPlane(plane, origin, direction, cut.Padding, depth) : PointOnPlane(plane, origin, direction, depth, cut.Padding);
                XYZ p3 = horizontal ? PointOnPlane(plane, origin, direction, cut.Angle, depth) : PointOnPlane(plane, origin, direction, depth, cut.Angle);
                XYZ p4 = horizontal ? PointOnPlane(plane, origin, direction, cut.Angle, position) : PointOnPlane(plane, origin, direction, position, cut.Angle);
                try
                {
                    curves.Add(Line.CreateBound(p1, p2));
                    curves.Add(Line.CreateBound(p2, p3));
                    curves.Add(Line.CreateBound(p3, p4));
                }
                catch
                {
                    return null;
                }
                startPoint = p1;
                endPoint = p4;
            }
            CurveRun run = new CurveRun();
            run.Curves = curves;
            run.StartPoint = startPoint;
            run.EndPoint = endPoint;
            return run;
        }

        private static void AddUniqueMessage(List<string> messages, string message)
        {
            // Null lists and empty messages are ignored, and each distinct text is added once.
            if (messages == null || string.IsNullOrEmpty(message))
                return;
            if (!messages.Contains(message))
                messages.Add(message);
        }

        /// <summary>Terapkan potongan per tepi di dalam sketch edit scope; kembalikan jumlah potongan berhasil.</summary>
        private static int ApplyCutsToSketches(Document document, Sketch sketch, Plane plane, XYZ origin, XYZ direction, List<CutOpening> cuts,
                                               IFailuresPreprocessor preprocessor, ref int failedCount, List<string> messages)
        {
            int cutCount = 0;
            // Specs sharing a Label lie on the same edge or corner and are applied together in one
            // edit. Within a group they are sorted by Padding, the start along the edge, which
            // TryCutAlongSpans depends on.
            foreach (IGrouping<string, CutOpening> group in cuts.GroupBy(c => c.Label))
            {
                List<CutOpening> ordered = group.OrderBy(c => c.Padding).ToList();
                // The sketch is looked up again by id for each group. If it no longer resolves to
                // a Sketch, this group is counted as failed and the loop stops.
                Sketch current = document.GetElement(sketch.Id) as Sketch;
                if (current == null)
                {
                    failedCount += ordered.Count;
                    AddUniqueMessage(messages, Resources.Strings.CfK());
                    break;
                }
                SketchPlane sketchPlane = current.SketchPlane;
                bool success = false;
                string failReason = null;
                SketchEditScope editScope = null;
                try
                {
                    editScope = new SketchEditScope(document, Resources.Strings.Cfk());
                    editScope.Start(current.Id);
                    using (Transaction transaction = new Transaction(document, Resources.Strings.CfL()))
                    {
                        transaction.Start();
                        // The first spec's IsVisible decides the kind for the whole group: a
                        // corner rebuild uses only that spec, while a side cut uses every spec in
                        // the group.
                        success = ordered[0].IsVisible
                            ? TryRebuildSketchCut(document, current, sketchPlane, plane, origin, direction, ordered[0], out failReason)
                            : TryCutAlongSpans(document, current, sketchPlane, plane, origin, direction, ordered, out failReason);
                        // The transaction is committed with the preprocessor whether or not the
                        // rebuild succeeded. The edit scope is then committed or cancelled to keep
                        // or discard the sketch changes.
                        FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                        options.SetFailuresPreprocessor(preprocessor);
                        options.SetClearAfterRollback(true);
                        transaction.Commit(options);
                    }
                    if (success)
                        editScope.Commit(preprocessor);
                    else
                        editScope.Cancel();
                }
                catch (Exception ex)
                {
                    // Any exception turns into a failure whose reason carries the exception text.
                    // Cancelling and disposing the scope are guarded so they cannot throw out of
                    // the loop.
                    success = false;
                    failReason = Resources.Strings.Cfl() + ex.Message;
                    try
                    {
                        if (editScope != null && editScope.IsActive)
                            editScope.Cancel();
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    try
                    {
                        editScope?.Dispose();
                    }
                    catch
                    {
                    }
                }

                if (success)
                {
                    // A corner rebuild applies only the first spec of its group.
                    int applied = ordered[0].IsVisible ? 1 : ordered.Count;
                    cutCount += applied;
                    if (applied < ordered.Count)
                    {
                        failedCount += ordered.Count - applied;
                        AddUniqueMessage(messages, Resources.Strings.CfM());
                    }
                }
                else
                {
                    // On failure every spec in the group is counted, and the specific reason is
                    // used when one was given.
                    failedCount += ordered.Count;
                    AddUniqueMessage(messages, failReason ?? Resources.Strings.CfM());
                }
            }
            return cutCount;
        }

        /// <summary>Ganti rangkaian garis pada satu tepi sketch dengan jalur yang memuat semua potongan.</summary>
        private static bool TryCutAlongSpans(Document document, Sketch sketch, SketchPlane sketchPlane, Plane plane, XYZ origin, XYZ direction, List<CutOpening> cuts, out string failReason)
        {
            failReason = null;
            // All specs here share one edge, so the first one supplies the orientation and the
            // coordinate.
            bool horizontal = cuts[0].IsFlipped;
            double position = cuts[0].Elevation;
            double tolerance = 0.01968503937007874;
            double minLength = 0.0032808398950131233;
            List<Tuple<ElementId, double, double, XYZ, XYZ>> spans = new List<Tuple<ElementId, double, double, XYZ, XYZ>>();

            // Collects each model line lying on the edge as (id, start, end, start point, end
            // point). Start and end are measured along the edge (u for horizontal, Z for
            // vertical), and swapped if needed so that start ≤ end.
            foreach (ElementId id in sketch.GetDependentElements(new ElementClassFilter(typeof(CurveElement))))
            {
                Line line = (document.GetElement(id) as ModelCurve)?.GeometryCurve as Line;
                if (line == null)
                    continue;
                XYZ p0 = line.GetEndPoint(0);
                XYZ p1 = line.GetEndPoint(1);
                double u0 = (p0 - origin).DotProduct(direction);
                double u1 = (p1 - origin).DotProduct(direction);
                bool onEdge = horizontal
                    ? System.Math.Abs(p0.Z - position) < tolerance && System.Math.Abs(p1.Z - position) < tolerance
                    : System.Math.Abs(u0 - position) < tolerance && System.Math.Abs(u1 - position) < tolerance;
                if (!onEdge)
                    continue;
                double s0 = horizontal ? u0 : p0.Z;
                double s1 = horizontal ? u1 : p1.Z;
                if (s0 <= s1)
                    spans.Add(Tuple.Create(id, s0, s1, p0, p1));
                else
                    spans.Add(Tuple.Create(id, s1, s0, p1, p0));
            }

            if (spans.Count == 0)
            {
                failReason = Resources.Strings.Cfm();
                return false;
            }

            // Sorted by start so spans can be walked in order along the edge. minStart and maxEnd
            // bound the combined stretch the cuts need.
            spans.Sort((a, b) => a.Item2.CompareTo(b.Item2));
            double minStart = cuts.Min(c => c.Padding);
            double maxEnd = cuts.Max(c => c.Angle);

            // first is the first span ending beyond the earliest cut. Its start must lie at least
            // minLength before the cut, leaving a stub line before the cut.
            int first = -1;
            for (int i = 0; i < spans.Count; i++)
            {
                if (spans[i].Item3 > minStart)
                {
                    first = i;
                    break;
                }
            }
            if (first < 0)
            {
                failReason = Resources.Strings.CfN();
                return false;
            }
            if (spans[first].Item2 > minStart - minLength)
            {
                failReason = Resources.Strings.Cfn();
                return false;
            }

            // Later spans are added until one ends at least minLength past the last cut. Each
            // added span must start within tolerance of where the previous span ends. Example:
            // spans [0,2], [2,5] with cuts at 1..1.5 and 3..4 give first = 0 and last = 1.
            int last = first;
            while (spans[last].Item3 < maxEnd + minLength)
            {
                if (last + 1 >= spans.Count)
                {
                    failReason = Resources.Strings.CfO();
                    return false;
                }
                if (System.Math.Abs(spans[last + 1].Item2 - spans[last].Item3) > tolerance)
                {
                    failReason = Resources.Strings.Cfo();
                    return false;
                }
                last++;
            }

            XYZ endPoint = spans[last].Item5;
            List<Curve> curves = new List<Curve>();
            // The new path starts at the start point of the first span. currentEnd follows where
            // the previous cut ended along the edge.
            XYZ current = spans[first].Item4;
            double currentEnd = spans[first].Item2;
            foreach (CutOpening cut in cuts)
            {
                // Each cut must start at least minLength after the previous one ends, so
                // overlapping or touching openings fail. This relies on the caller's Padding
                // order.
                if (cut.Padding < currentEnd + minLength)
                {
                    failReason = Resources.Strings.CfP();
                    return false;
                }
                CurveRun run = BuildCutPath(cut, plane, origin, direction);
                if (run == null)
                {
                    failReason = Resources.Strings.Cfp();
                    return false;
                }
                XYZ near = run.StartPoint;
                XYZ far = run.EndPoint;
                // The cut path is flipped when its end point is nearer the current position, so
                // the connecting line always joins its nearer end.
                if (current.DistanceTo(run.EndPoint) < current.DistanceTo(run.StartPoint))
                {
                    near = run.EndPoint;
                    far = run.StartPoint;
                }
                if (current.DistanceTo(near) < minLength)
                {
                    failReason = Resources.Strings.CfH();
                    return false;
                }
                try
                {
                    curves.Add(Line.CreateBound(current, near));
                }
                catch
                {
                    failReason = Resources.Strings.Cfh();
                    return false;
                }
                curves.AddRange(run.Curves);
                current = far;
                currentEnd = cut.Angle;
            }

            // After the last cut, a final line of at least minLength must reach the end point of
            // the last span.
            if (current.DistanceTo(endPoint) < minLength)
            {
                failReason = Resources.Strings.CfH();
                return false;
            }
            try
            {
                curves.Add(Line.CreateBound(current, endPoint));
            }
            catch
            {
                failReason = Resources.Strings.Cfh();
                return false;
            }

            // Only the spans from first to last are replaced; lines on the edge outside that
            // stretch are kept.
            for (int i = first; i <= last; i++)
            {
                try
                {
                    document.Delete(spans[i].Item1);
                }
                catch
                {
                    failReason = Resources.Strings.Cfi();
                    return false;
                }
            }
            foreach (Curve curve in curves)
            {
                try
                {
                    document.Create.NewModelCurve(curve, sketchPlane);
                }
                catch
                {
                    failReason = Resources.Strings.CfJ();
                    return false;
                }
            }
            return true;
        }

        private static List<Curve> PolygonToCurves(List<XYZ> points)
        {
            // The lines form a closed loop that includes last back to first. Pairs that
            // Line.CreateBound rejects, such as coincident points, are dropped silently, so the
            // result can have fewer lines than points.
            List<Curve> curves = new List<Curve>();
            int count = points.Count;
            for (int i = 0; i < count; i++)
            {
                try
                {
                    curves.Add(Line.CreateBound(points[i], points[(i + 1) % count]));
                }
                catch
                {
                }
            }
            return curves;
        }
    }
}

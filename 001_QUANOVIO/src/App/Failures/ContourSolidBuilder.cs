/*
 * Turns a site dataset's terrain into stacked, terraced solids. The smoothed surface is sampled
 * onto a regular grid, and marching squares traces each elevation level into closed loops. The
 * loops are simplified and sorted into outer rings and holes, and each ring group is extruded
 * upward by one step height. BuildContourSolids drives the whole path and creates one DirectShape
 * per level. The private helpers are pure geometry over SitePoint lists, and ContourGrid holds the
 * edge-point and link maps shared during one trace.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace App.Failures
{
    /// <summary>
    /// Coordinates stay in dataset units until they are multiplied by unitScale and
    /// 3.280839895013123, which gives Revit's internal feet.
    /// </summary>
    internal static class ContourSolidBuilder
    {
        /// <summary>
        /// Feet in one meter; the same factor appears as a literal wherever dataset units are
        /// converted.
        /// </summary>
        private const double FeetPerMeter = 3.280839895013123;
        /// <summary>
        /// Height of the border ring of the sample grid; it sits below any real level so every
        /// traced region closes inside the grid.
        /// </summary>
        private const double OutsideValue = -1e+09;
        /// <summary>
        /// Upper bound on the number of levels; when the relief divided by the step height needs
        /// more, the step is widened instead.
        /// </summary>
        private const int MaxLevels = 150;
        /// <summary>
        /// Upper bound on the solids collected for one level; further groups on that level are
        /// skipped.
        /// </summary>
        private const int MaxSolidsPerLevel = 300;

        /// <summary>
        /// Returns the number of DirectShape elements created, at most one per level, and appends
        /// notes for a widened step and for any failed groups or shapes. Creating elements needs an
        /// open transaction on doc. anchorX and anchorY are subtracted from every plan coordinate,
        /// so the geometry sits near the model origin.
        /// </summary>
        public static int BuildContourSolids(Autodesk.Revit.DB.Document doc, QUANOVIO.AutoContour.SiteDataset dataset, QUANOVIO.AutoContour.SiteOptions options, double anchorX, double anchorY, List<string> notes)
        {
            // A non-positive UnitScale falls back to 1, and the point spacing is floored at 0.5 so
            // the cell size below never collapses.
            double unitScale = ((options.UnitScale > 0.0) ? options.UnitScale : 1.0);
            double spacing = Math.Max(0.5, options.TerrainPointSpacing);
            // The terrain is built with a second argument of at least 10, or five times the
            // spacing if larger. An empty terrain or a zero-width extent yields 0 elements.
            QUANOVIO.AutoContour.TerrainZ terrain = new QUANOVIO.AutoContour.TerrainZ(dataset, Math.Max(10.0, spacing * 5.0));
            if (terrain.IsEmpty || terrain.MaxX <= terrain.MinX || terrain.MaxY <= terrain.MinY)
            {
                return 0;
            }
            double spanX = terrain.MaxX - terrain.MinX;
            double spanY = terrain.MaxY - terrain.MinY;
            // Cell size is the larger of twice the spacing and 1/180 of the longer span, and each
            // axis count is then clamped to 20..180. Example: spanX 1000, spanY 500 and spacing 1
            // give cellSize 5.556, cellsX 180 and cellsY 90. Because the counts are rounded, stepX
            // and stepY are recomputed so the samples land exactly on MinX..MaxX and MinY..MaxY.
            double cellSize = Math.Max(spacing * 2.0, Math.Max(spanX, spanY) / 180.0);
            int cellsX = Clamp((int)Math.Round(spanX / cellSize), 20, 180);
            int cellsY = Clamp((int)Math.Round(spanY / cellSize), 20, 180);
            double stepX = spanX / (double)cellsX;
            double stepY = spanY / (double)cellsY;
            // The grid has cellsX + 1 sample columns plus one border column on each side. Index i
            // maps to MinX + stepX * (i - 1), so i = 1 is MinX and i = cellsX + 1 is MaxX.
            int gridWidth = cellsX + 3;
            int gridHeight = cellsY + 3;
            double[,] heights = new double[gridWidth, gridHeight];
            for (int i = 0; i < gridWidth; i++)
            {
                for (int j = 0; j < gridHeight; j++)
                {
                    // Border nodes get -1e9, below every level. Regions at or above a level are
                    // therefore always closed by the border, and marching squares never emits an
                    // open contour at the grid edge.
                    heights[i, j] = ((i == 0 || j == 0 || i == gridWidth - 1 || j == gridHeight - 1) ? (-1E+09) : terrain.ZSmooth(terrain.MinX + stepX * (double)(i - 1), terrain.MinY + stepY * (double)(j - 1)));
                }
            }
            // The height range comes from interior nodes only, which keeps the border value out of
            // minZ.
            double minZ = double.MaxValue;
            double maxZ = double.MinValue;
            for (int i = 1; i < gridWidth - 1; i++)
            {
                for (int j = 1; j < gridHeight - 1; j++)
                {
                    if (heights[i, j] < minZ)
                    {
                        minZ = heights[i, j];
                    }
                    if (heights[i, j] > maxZ)
                    {
                        maxZ = heights[i, j];
                    }
                }
            }
            // A flat site still gets a range of 1, so at least one level is traced.
            if (maxZ <= minZ)
            {
                maxZ = minZ + 1.0;
            }
            // Levels start at minZ and step by stepHeight, which defaults to 5. Example: minZ 100,
            // maxZ 112.5 and step 5 give ceil(2.5) = 3 levels, at 100, 105 and 110.
            double stepHeight = ((options.StepHeight > 0.0) ? options.StepHeight : 5.0);
            int levelCount = (int)Math.Ceiling((maxZ - minZ) / stepHeight);
            if (levelCount < 1)
            {
                levelCount = 1;
            }
            // With too many levels, the step is stretched to divide the range into exactly 150. A
            // range of 1000 with step 5 would need 200 levels, so the step becomes 6.667 and a
            // localized note reports it.
            if (levelCount > 150)
            {
                stepHeight = (maxZ - minZ) / 150.0;
                levelCount = 150;
                notes.Add(string.Format(QUANOVIO.Shared.Lang.T(Resources.Strings.UI(), Resources.Strings.Ui()), stepHeight.ToString(Resources.Strings.UJ()), 150));
            }
            ElementId categoryId = new ElementId(BuiltInCategory.OST_GenericModel);
            // Loops smaller than the area of two grid cells are dropped as noise. Simplification
            // may move an outline by at most 35% of the smaller cell step.
            double minArea = stepX * stepY * 2.0;
            double tolerance = Math.Min(stepX, stepY) * 0.35;
            // Each level's solid is extruded by one step height in feet, so it reaches the base of
            // the next level and the stack forms terraces.
            double extrusionHeight = stepHeight * unitScale * 3.280839895013123;
            int created = 0;
            int failures = 0;
            for (int level = 0; level < levelCount; level++)
            {
                double levelZ = minZ + stepHeight * (double)level;
                // The loops enclose ground at or above levelZ; at level 0 this is the whole
                // sampled area.
                List<List<QUANOVIO.AutoContour.SitePoint>> loops = TraceContours(heights, gridWidth, gridHeight, terrain.MinX, terrain.MinY, stepX, stepY, levelZ);
                List<List<QUANOVIO.AutoContour.SitePoint>> outers = new List<List<QUANOVIO.AutoContour.SitePoint>>();
                List<List<QUANOVIO.AutoContour.SitePoint>> holes = new List<List<QUANOVIO.AutoContour.SitePoint>>();
                foreach (List<QUANOVIO.AutoContour.SitePoint> loop in loops)
                {
                    List<QUANOVIO.AutoContour.SitePoint> simplified = Simplify(loop, tolerance);
                    if (simplified.Count < 3)
                    {
                        continue;
                    }
                    // Marching squares keeps high ground on the left of each link. A loop around a
                    // rise therefore runs counterclockwise with positive area, and a loop around a
                    // lower pocket runs clockwise and is treated as a hole.
                    double area = SignedArea(simplified);
                    if (!(Math.Abs(area) < minArea))
                    {
                        if (area > 0.0)
                        {
                            outers.Add(simplified);
                        }
                        else
                        {
                            holes.Add(simplified);
                        }
                    }
                }
                // A level with no outer rings produces nothing, and any holes found on it are
                // discarded.
                if (outers.Count == 0)
                {
                    continue;
                }
                List<List<List<QUANOVIO.AutoContour.SitePoint>>> groups = new List<List<List<QUANOVIO.AutoContour.SitePoint>>>();
                for (int index = 0; index < outers.Count; index++)
                {
                    groups.Add(new List<List<QUANOVIO.AutoContour.SitePoint>> { outers[index] });
                }
                // Each hole goes to the smallest outer ring that contains the hole's first point,
                // which is the innermost enclosing ring when rings are nested. A hole inside no
                // outer ring is dropped.
                foreach (List<QUANOVIO.AutoContour.SitePoint> hole in holes)
                {
                    int bestIndex = -1;
                    double bestArea = double.MaxValue;
                    for (int k = 0; k < outers.Count; k++)
                    {
                        if (ContainsPoint(outers[k], hole[0]))
                        {
                            double outerArea = Math.Abs(SignedArea(outers[k]));
                            if (outerArea < bestArea)
                            {
                                bestArea = outerArea;
                                bestIndex = k;
                            }
                        }
                    }
                    if (bestIndex >= 0)
                    {
                        groups[bestIndex].Add(hole);
                    }
                }
                // Elevation uses the same scale and feet conversion as the plan coordinates, so
                // the solid's base sits at levelZ in model feet.
                double elevation = levelZ * unitScale * 3.280839895013123;
                List<GeometryObject> solids = new List<GeometryObject>();
                foreach (List<List<QUANOVIO.AutoContour.SitePoint>> group in groups)
                {
                    // Stops adding solids once the per-level cap of 300 is reached.
                    if (solids.Count >= 300)
                    {
                        break;
                    }
                    // A group whose conversion or extrusion throws is counted as a failure and
                    // skipped; the other groups on the level continue.
                    try
                    {
                        List<CurveLoop> curveLoops = new List<CurveLoop>();
                        foreach (List<QUANOVIO.AutoContour.SitePoint> ring in group)
                        {
                            CurveLoop curveLoop = ToCurveLoop(ring, anchorX, anchorY, unitScale, elevation);
                            if (curveLoop != null)
                            {
                                curveLoops.Add(curveLoop);
                            }
                        }
                        // A group's outer ring and its holes are passed together as one set of
                        // loops, so the holes become voids in a single extrusion. Groups whose
                        // rings all come back null are skipped.
                        if (curveLoops.Count != 0)
                        {
                            Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(curveLoops, XYZ.BasisZ, extrusionHeight);
                            if (solid != null)
                            {
                                solids.Add(solid);
                            }
                        }
                    }
                    catch
                    {
                        failures++;
                    }
                }
                if (solids.Count == 0)
                {
                    continue;
                }
                // All solids of one level go into a single generic-model DirectShape, named with
                // the level elevation in scaled dataset units rather than feet.
                try
                {
                    DirectShape shape = DirectShape.CreateElement(doc, categoryId);
                    shape.Name = string.Format(Resources.Strings.Uj(), levelZ * unitScale);
                    shape.SetShape(solids);
                    created++;
                }
                catch
                {
                    failures++;
                }
            }
            // One note sums the group and element failures across all levels.
            if (failures > 0)
            {
                notes.Add(string.Format(QUANOVIO.Shared.Lang.T(Resources.Strings.UK(), Resources.Strings.Uk()), failures));
            }
            return created;
        }

        /// <summary>
        /// Runs marching squares over the whole heights array, border included, and returns the
        /// closed loops of the isoline at level, in dataset coordinates. Each crossing point is
        /// keyed by the grid edge it lies on, so neighbouring cells share it. Each cell adds
        /// directed links between its crossing points, and walking the links from each unvisited
        /// key chains the segments into loops.
        /// </summary>
        private static List<List<QUANOVIO.AutoContour.SitePoint>> TraceContours(double[,] heights, int width, int height, double originX, double originY, double stepX, double stepY, double level)
        {
            ContourGrid grid = new ContourGrid();
            grid.OriginX = originX;
            grid.StepX = stepX;
            grid.OriginY = originY;
            grid.StepY = stepY;
            grid.Width = width;
            // Vertical-edge keys are offset by Width * height, past every horizontal-edge key, so
            // the two key ranges never collide.
            grid.SecondNodeOffset = (long)grid.Width * (long)height;
            grid.LinksByKey = new Dictionary<long, long>();
            grid.PointsByKey = new Dictionary<long, QUANOVIO.AutoContour.SitePoint>();
            Func<int, double> gridX = grid.GridX;
            Func<int, double> gridY = grid.GridY;
            Func<int, int, long> nodeKey = grid.NodeKey;
            Func<int, int, long> secondNodeKey = grid.SecondNodeKey;
            Action<long, QUANOVIO.AutoContour.SitePoint> addPoint = grid.AddPoint;
            Action<long, long> addLink = grid.AddLink;
            for (int x = 0; x < grid.Width - 1; x++)
            {
                for (int y = 0; y < height - 1; y++)
                {
                    double v00 = heights[x, y];
                    double v10 = heights[x + 1, y];
                    double v11 = heights[x + 1, y + 1];
                    double v01 = heights[x, y + 1];
                    // Bit 1 marks the lower-left corner, 2 the lower-right, 4 the upper-right and
                    // 8 the upper-left as being at or above the level. Cases 0 and 15 have no
                    // crossing.
                    int caseIndex = 0;
                    if (v00 >= level)
                    {
                        caseIndex |= 1;
                    }
                    if (v10 >= level)
                    {
                        caseIndex |= 2;
                    }
                    if (v11 >= level)
                    {
                        caseIndex |= 4;
                    }
                    if (v01 >= level)
                    {
                        caseIndex |= 8;
                    }
                    switch (caseIndex)
                    {
                        case 0:
                        case 15:
                            continue;
                    }
                    // Bottom and top keys name horizontal edges, and left and right keys name
                    // vertical edges. Points for all four edges are stored; an edge the contour
                    // does not cross gets a clamped position but is used only if a link reaches
                    // it.
                    long bottomKey = nodeKey(x, y);
                    long topKey = nodeKey(x, y + 1);
                    long leftKey = secondNodeKey(x, y);
                    long rightKey = secondNodeKey(x + 1, y);
                    // The position along an edge is linear interpolation between its two corner
                    // heights. Example: v00 = 4, v10 = 8 and level 5 place the bottom point a
                    // quarter of stepX from the left corner.
                    addPoint(bottomKey, new QUANOVIO.AutoContour.SitePoint(gridX(x) + grid.StepX * InterpolationFraction(v00, v10, level), gridY(y)));
                    addPoint(topKey, new QUANOVIO.AutoContour.SitePoint(gridX(x) + grid.StepX * InterpolationFraction(v01, v11, level), gridY(y + 1)));
                    addPoint(leftKey, new QUANOVIO.AutoContour.SitePoint(gridX(x), gridY(y) + grid.StepY * InterpolationFraction(v00, v01, level)));
                    addPoint(rightKey, new QUANOVIO.AutoContour.SitePoint(gridX(x + 1), gridY(y) + grid.StepY * InterpolationFraction(v10, v11, level)));
                    // Each link runs with the high corners on its left, which gives the loops the
                    // consistent orientation that SignedArea relies on.
                    switch (caseIndex)
                    {
                        case 1:
                            addLink(bottomKey, leftKey);
                            break;
                        case 2:
                            addLink(rightKey, bottomKey);
                            break;
                        case 3:
                            addLink(rightKey, leftKey);
                            break;
                        case 4:
                            addLink(topKey, rightKey);
                            break;
                        case 6:
                            addLink(topKey, bottomKey);
                            break;
                        case 7:
                            addLink(topKey, leftKey);
                            break;
                        case 8:
                            addLink(leftKey, topKey);
                            break;
                        case 9:
                            addLink(bottomKey, topKey);
                            break;
                        case 11:
                            addLink(rightKey, topKey);
                            break;
                        case 12:
                            addLink(leftKey, rightKey);
                            break;
                        case 13:
                            addLink(bottomKey, rightKey);
                            break;
                        case 14:
                            addLink(leftKey, bottomKey);
                            break;
                        // Saddle with the lower-left and upper-right corners high. When the cell
                        // average is at or above the level, the high corners are joined through
                        // the centre; otherwise each is cut off separately.
                        case 5:
                            if ((v00 + v10 + v11 + v01) * 0.25 >= level)
                            {
                                addLink(bottomKey, rightKey);
                                addLink(topKey, leftKey);
                            }
                            else
                            {
                                addLink(bottomKey, leftKey);
                                addLink(topKey, rightKey);
                            }
                            break;
                        // Mirror saddle with the lower-right and upper-left corners high, resolved
                        // by the same average rule.
                        case 10:
                            if ((v00 + v10 + v11 + v01) * 0.25 >= level)
                            {
                                addLink(leftKey, bottomKey);
                                addLink(rightKey, topKey);
                            }
                            else
                            {
                                addLink(rightKey, bottomKey);
                                addLink(leftKey, topKey);
                            }
                            break;
                    }
                }
            }
            List<List<QUANOVIO.AutoContour.SitePoint>> contours = new List<List<QUANOVIO.AutoContour.SitePoint>>();
            HashSet<long> visited = new HashSet<long>();
            // Each chain is followed until a key repeats or has no outgoing link. Visited keys are
            // shared across chains, so each crossing point belongs to at most one loop. A ring is
            // not closed by repeating its first point, and chains with fewer than 3 points are
            // dropped.
            foreach (long start in grid.LinksByKey.Keys)
            {
                if (!visited.Contains(start))
                {
                    List<QUANOVIO.AutoContour.SitePoint> points = new List<QUANOVIO.AutoContour.SitePoint>();
                    long key = start;
                    while (visited.Add(key))
                    {
                        if (grid.PointsByKey.TryGetValue(key, out QUANOVIO.AutoContour.SitePoint point))
                        {
                            points.Add(point);
                        }
                        if (!grid.LinksByKey.TryGetValue(key, out long next))
                        {
                            break;
                        }
                        key = next;
                    }
                    if (points.Count >= 3)
                    {
                        contours.Add(points);
                    }
                }
            }
            return contours;
        }

        /// <summary>
        /// Returns the fraction of the way from the from-corner to the to-corner at which the level
        /// is crossed, clamped to 0..1. Equal heights give the midpoint 0.5 instead of a division
        /// by zero.
        /// </summary>
        private static double InterpolationFraction(double from, double to, double level)
        {
            double delta = to - from;
            if (Math.Abs(delta) < 1E-12)
            {
                return 0.5;
            }
            double t = (level - from) / delta;
            if (t < 0.0)
            {
                return 0.0;
            }
            if (t > 1.0)
            {
                return 1.0;
            }
            return t;
        }

        /// <summary>
        /// Douglas-Peucker simplification done with an explicit stack. The point farthest from the
        /// chord of each range is kept and both halves are processed, until no interior point is
        /// farther than tolerance from its chord. Endpoints are always kept and input order is
        /// preserved. Lists with fewer than 4 points, or a non-positive tolerance, return the same
        /// list.
        /// </summary>
        private static List<QUANOVIO.AutoContour.SitePoint> Simplify(List<QUANOVIO.AutoContour.SitePoint> points, double tolerance)
        {
            int count = points.Count;
            if (count < 4 || tolerance <= 0.0)
            {
                return points;
            }
            bool[] keep = new bool[count];
            keep[0] = true;
            keep[count - 1] = true;
            Stack<int[]> stack = new Stack<int[]>();
            stack.Push(new int[2] { 0, count - 1 });
            while (stack.Count > 0)
            {
                int[] range = stack.Pop();
                int first = range[0];
                int last = range[1];
                if (last <= first + 1)
                {
                    continue;
                }
                double maxDistance = -1.0;
                int maxIndex = -1;
                for (int k = first + 1; k < last; k++)
                {
                    double distance = PerpendicularDistance(points[k], points[first], points[last]);
                    if (distance > maxDistance)
                    {
                        maxDistance = distance;
                        maxIndex = k;
                    }
                }
                // A range whose farthest point is within tolerance keeps none of its interior
                // points.
                if (maxIndex >= 0 && !(maxDistance <= tolerance))
                {
                    keep[maxIndex] = true;
                    stack.Push(new int[2] { first, maxIndex });
                    stack.Push(new int[2] { maxIndex, last });
                }
            }
            List<QUANOVIO.AutoContour.SitePoint> result = new List<QUANOVIO.AutoContour.SitePoint>();
            for (int k = 0; k < count; k++)
            {
                if (keep[k])
                {
                    result.Add(points[k]);
                }
            }
            return result;
        }

        /// <summary>
        /// Distance from point to the infinite line through the two ends, computed as the cross
        /// product over the segment length. Line (0,0)-(4,0) and point (1,3) give |4*3 - 0| / 4 =
        /// 3. Coincident ends fall back to the plain distance to lineStart.
        /// </summary>
        private static double PerpendicularDistance(QUANOVIO.AutoContour.SitePoint point, QUANOVIO.AutoContour.SitePoint lineStart, QUANOVIO.AutoContour.SitePoint lineEnd)
        {
            double dx = lineEnd.X - lineStart.X;
            double dy = lineEnd.Y - lineStart.Y;
            double lengthSquared = dx * dx + dy * dy;
            if (lengthSquared < 1E-18)
            {
                double px = point.X - lineStart.X;
                double py = point.Y - lineStart.Y;
                return Math.Sqrt(px * px + py * py);
            }
            return Math.Abs(dx * (point.Y - lineStart.Y) - dy * (point.X - lineStart.X)) / Math.Sqrt(lengthSquared);
        }

        /// <summary>
        /// Shoelace area that wraps around to the first point, positive for counterclockwise rings;
        /// the square (0,0), (1,0), (1,1), (0,1) gives 1.
        /// </summary>
        private static double SignedArea(List<QUANOVIO.AutoContour.SitePoint> points)
        {
            double sum = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                QUANOVIO.AutoContour.SitePoint current = points[i];
                QUANOVIO.AutoContour.SitePoint next = points[(i + 1) % points.Count];
                sum += current.X * next.Y - next.X * current.Y;
            }
            return sum * 0.5;
        }

        /// <summary>
        /// Even-odd ray cast along +X: each edge that straddles the point's Y to the right of the
        /// point flips the result, so a point lying on an edge may fall either way.
        /// </summary>
        private static bool ContainsPoint(List<QUANOVIO.AutoContour.SitePoint> polygon, QUANOVIO.AutoContour.SitePoint point)
        {
            bool inside = false;
            int i = 0;
            int j = polygon.Count - 1;
            while (i < polygon.Count)
            {
                QUANOVIO.AutoContour.SitePoint a = polygon[i];
                QUANOVIO.AutoContour.SitePoint b = polygon[j];
                if (a.Y > point.Y != b.Y > point.Y && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                {
                    inside = !inside;
                }
                j = i++;
            }
            return inside;
        }

        /// <summary>
        /// Converts a ring to a Revit CurveLoop of lines at the given elevation in feet. Returns
        /// null when the ring cannot form a closed loop of at least 3 distinct points.
        /// </summary>
        private static CurveLoop ToCurveLoop(List<QUANOVIO.AutoContour.SitePoint> ring, double anchorX, double anchorY, double unitScale, double elevation)
        {
            List<XYZ> points = new List<XYZ>();
            foreach (QUANOVIO.AutoContour.SitePoint p in ring)
            {
                XYZ xyz = new XYZ((p.X - anchorX) * unitScale * 3.280839895013123, (p.Y - anchorY) * unitScale * 3.280839895013123, elevation);
                // Consecutive points closer than 0.005 ft are merged by skipping the later one.
                if (points.Count <= 0 || !(points[points.Count - 1].DistanceTo(xyz) < 0.005))
                {
                    points.Add(xyz);
                }
            }
            // Trailing points that coincide with the first are dropped, because the last segment
            // already closes the loop back to points[0].
            while (points.Count > 1 && points[0].DistanceTo(points[points.Count - 1]) < 0.005)
            {
                points.RemoveAt(points.Count - 1);
            }
            if (points.Count < 3)
            {
                return null;
            }
            CurveLoop loop = new CurveLoop();
            for (int i = 0; i < points.Count; i++)
            {
                XYZ start = points[i];
                XYZ end = points[(i + 1) % points.Count];
                // Any remaining segment shorter than 0.005 ft, including the closing one, rejects
                // the whole ring.
                if (start.DistanceTo(end) < 0.005)
                {
                    return null;
                }
                loop.Append(Line.CreateBound(start, end));
            }
            return loop;
        }

        /// <summary>
        /// Clamp(200, 20, 180) is 180 and Clamp(12, 20, 180) is 20.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value >= min)
            {
                if (value <= max)
                {
                    return value;
                }
                return max;
            }
            return min;
        }

        /// <summary>
        /// Holds the grid transform and the two maps for one trace. PointsByKey maps an edge key to
        /// its crossing point, and LinksByKey maps a key to the next key along the contour. A fresh
        /// instance is made for each level.
        /// </summary>
        private sealed class ContourGrid
        {
            public double OriginX;
            public double StepX;
            public double OriginY;
            public double StepY;
            public int Width;
            public long SecondNodeOffset;
            public Dictionary<long, QUANOVIO.AutoContour.SitePoint> PointsByKey;
            public Dictionary<long, long> LinksByKey;
            /// <summary>
            /// Uses the same index offset as the sample grid, so index 1 is the origin and index 0
            /// is the border column.
            /// </summary>
            internal double GridX(int index)
            {
                return OriginX + StepX * (double)(index - 1);
            }

            internal double GridY(int index)
            {
                return OriginY + StepY * (double)(index - 1);
            }

            /// <summary>
            /// Key for the horizontal edge that starts at node (x, y); it is unique because x &lt;
            /// Width.
            /// </summary>
            internal long NodeKey(int x, int y)
            {
                return (long)y * (long)Width + x;
            }

            internal long SecondNodeKey(int x, int y)
            {
                return SecondNodeOffset + (long)y * (long)Width + x;
            }

            /// <summary>
            /// The first point stored for an edge wins. Both cells sharing the edge interpolate the
            /// same two heights, so a later value would be the same point.
            /// </summary>
            internal void AddPoint(long key, QUANOVIO.AutoContour.SitePoint point)
            {
                if (!PointsByKey.ContainsKey(key))
                {
                    PointsByKey[key] = point;
                }
            }

            /// <summary>
            /// Only the first outgoing link from a key is kept; later links from the same key are
            /// ignored.
            /// </summary>
            internal void AddLink(long from, long to)
            {
                if (!LinksByKey.ContainsKey(from))
                {
                    LinksByKey[from] = to;
                }
            }
        }
    }
}

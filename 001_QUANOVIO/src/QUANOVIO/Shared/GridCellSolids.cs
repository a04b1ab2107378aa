using Autodesk.Revit.DB;

namespace QUANOVIO.Shared
{
    // Shape Builder: per-grid CELL solids over an extent.
    //
    // The extent, padded by Pad on every side, is extruded into one prism. Each straight
    // grid line then splits every current cell into its parts on either side of the line:
    // a large rectangle on one side of the line is SUBTRACTED to keep the other side, and
    // the other way round. A cell that neither subtraction leaves a usable part of is kept
    // whole. Non-straight (arc) or degenerate grid curves, and lines whose split
    // rectangles cannot be built, are skipped and counted.
    public static class GridCellSolids
    {
        /// <summary>
        /// Volume (cubic ft) below which a boolean result counts as empty. The final cell list is
        /// filtered by it too.
        /// </summary>
        private const double BoolEps = 1e-4;
        private const double Pad = 5.0;      // ft: padding around the extent

        public static BoundingBoxXYZ CombinedExtent(Document doc, System.Collections.Generic.IEnumerable<ElementId> ids)
        {
            // The extreme start values let the first transformed corner set both min and max. An
            // empty input is reported through `any`, not through these values.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;
            foreach (ElementId id in ids ?? System.Linq.Enumerable.Empty<ElementId>())
            {
                BoundingBoxXYZ bb = doc.GetElement(id)?.get_BoundingBox(null);
                if (bb == null) continue;
                any = true;
                // Box corners are in the box's own coordinates. All eight are transformed so a
                // rotated box is still fully enclosed.
                Transform t = bb.Transform ?? Transform.Identity;
                foreach (double x in new[] { bb.Min.X, bb.Max.X })
                    foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                        foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                        {
                            var p = t.OfPoint(new XYZ(x, y, z));
                            if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                            if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
                            if (p.Z < minZ) minZ = p.Z; if (p.Z > maxZ) maxZ = p.Z;
                        }
            }
            // Null when no id had a bounding box. Build then returns no cells.
            return any ? new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) } : null;
        }

        // Cell solids for one level: the padded extent prism split by each straight grid line.
        // `skippedNonStraight` counts grid curves that are not straight Lines, degenerate lines
        // and lines whose split rectangles could not be built.
        // Returns an empty list when there is no extent, no height or no prism.
        public static System.Collections.Generic.List<Solid> Build(
            System.Collections.Generic.IEnumerable<Curve> gridCurves, BoundingBoxXYZ extent,
            double zLo, double zHi, out int skippedNonStraight)
        {
            skippedNonStraight = 0;
            var fallback = new System.Collections.Generic.List<Solid>();
            if (extent == null) return fallback;
            double height = zHi - zLo;
            if (height < 1e-6) return fallback;

            double cx = extent.Min.X - Pad, cy = extent.Min.Y - Pad;
            double ex = extent.Max.X + Pad, ey = extent.Max.Y + Pad;
            var anchor = new XYZ((cx + ex) / 2.0, (cy + ey) / 2.0, zLo);
            // Twice the padded diagonal plus 5 ft, so each split rectangle overshoots the prism at
            // any line angle. Example: a 30 x 40 ft padded extent has a 50 ft diagonal, giving
            // stripLen 105.
            double stripLen = System.Math.Sqrt((ex - cx) * (ex - cx) + (ey - cy) * (ey - cy)) * 2.0 + 5.0;

            // start with one prism; split by each grid line
            var prism = RectSolid(new[] {
                new XYZ(cx, cy, 0), new XYZ(ex, cy, 0), new XYZ(ex, ey, 0), new XYZ(cx, ey, 0) }, zLo, height);
            if (prism == null) return fallback;
            var cells = new System.Collections.Generic.List<Solid> { prism };

            foreach (Curve c in gridCurves ?? System.Linq.Enumerable.Empty<Curve>())
            {
                // ── straight line: split into the parts on either side of it ──
                if (c is Line ln)
                {
                    var p0 = ln.GetEndPoint(0);
                    var d = ln.GetEndPoint(1).Subtract(p0);
                    // Z is dropped so the split runs in plan, and a sloped grid line still cuts
                    // vertically.
                    d = new XYZ(d.X, d.Y, 0);
                    // A line with no length in plan has no direction. It is counted as skipped and
                    // splits nothing.
                    if (d.GetLength() < 1e-9) { skippedNonStraight++; continue; }
                    d = d.Normalize();                       // along the grid line
                    var n = new XYZ(-d.Y, d.X, 0);           // perpendicular to the grid line

                    // center the split rectangles on the anchor's projection onto the line
                    var startOnLine = new XYZ(p0.X, p0.Y, zLo);
                    // Projecting the anchor onto the line centres the rectangles on the extent
                    // even when the line's endpoints lie far away.
                    double alongFromAnchor = (anchor.Subtract(startOnLine)).DotProduct(d);
                    var sc = startOnLine.Add(d.Multiply(alongFromAnchor));
                    var half = d.Multiply(stripLen);
                    var w = n.Multiply(stripLen);
                    // strip1 covers the +n side of the line and strip2 the -n side. Both share the
                    // grid line as an edge.
                    var strip1 = RectSolid(new[] { sc.Subtract(half), sc.Add(half), sc.Add(half).Add(w), sc.Subtract(half).Add(w) }, zLo, height);
                    var strip2 = RectSolid(new[] { sc.Subtract(half), sc.Subtract(half).Subtract(w), sc.Add(half).Subtract(w), sc.Add(half) }, zLo, height);
                    if (strip1 == null || strip2 == null) { skippedNonStraight++; continue; }
                    var next = new System.Collections.Generic.List<Solid>(cells.Count * 2);
                    foreach (var cell in cells)
                    {
                        // Subtracting strip1 keeps the -n part of the cell, and subtracting strip2
                        // keeps the +n part.
                        var c1 = CombineShape(cell, strip1, BooleanOperationsType.Difference);
                        var c2 = CombineShape(cell, strip2, BooleanOperationsType.Difference);
                        bool got1 = c1 != null && c1.Volume > BoolEps;
                        bool got2 = c2 != null && c2.Volume > BoolEps;
                        if (got1) next.Add(c1);
                        if (got2) next.Add(c2);
                        // A cell the line misses survives whole through one of the two
                        // differences. Both come back empty only when the booleans fail or the
                        // cell is tiny, and then the cell is kept unchanged instead of lost.
                        if (!got1 && !got2) next.Add(cell);
                    }
                    cells = next;
                    continue;
                }

                // Arcs and every other non-Line curve.
                skippedNonStraight++;
            }

            fallback.AddRange(System.Linq.Enumerable
                .Where(cells, s => s != null && s.Volume > BoolEps));
            return fallback;
        }

        private static Solid CombineShape(Solid a, Solid b, BooleanOperationsType operation)
        {
            // Any exception from the boolean operation becomes null, which Build treats as no part
            // on that side.
            try { return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, operation); }
            catch { return null; }
        }

        // Extruded rectangular Solid at z = zLo, along Z. verts = 4 XY corners (any winding).
        // Returns NULL on a degenerate edge or when the extrusion cannot be created.
        private static Solid RectSolid(System.Collections.Generic.IList<XYZ> verts, double zLo, double height)
        {
            try
            {
                // ensure CCW so the loop faces +Z.
                var v = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(verts, p => new XYZ(p.X, p.Y, zLo)));
                // Shoelace sum, twice the signed area. A negative value means the corners run
                // clockwise.
                double a = 0;
                for (int i = 0; i < v.Count; i++)
                {
                    var p = v[i]; var q = v[(i + 1) % v.Count];
                    a += p.X * q.Y - q.X * p.Y;
                }
                // Reversed so the loop is counter-clockwise seen from +Z.
                if (a < 0) v.Reverse();
                var loop = new CurveLoop();
                for (int i = 0; i < v.Count; i++)
                {
                    var p = v[i]; var q = v[(i + 1) % v.Count];
                    // Coincident corners would make Line.CreateBound fail, so null is returned
                    // instead.
                    if (p.DistanceTo(q) < 1e-6) return null;
                    loop.Append(Line.CreateBound(p, q));
                }
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new System.Collections.Generic.List<CurveLoop> { loop }, XYZ.BasisZ, height);
            }
            catch { return null; }
        }
    }
}

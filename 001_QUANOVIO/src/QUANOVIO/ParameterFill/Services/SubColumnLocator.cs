using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace QUANOVIO.ParameterFill.Services
{
    /// <summary>
    /// Labels structural columns by the grid lines nearest their location point.
    ///  - the two largest groups of parallel straight grids form the column axis and the row axis
    ///  - horizontal grid lines form the row axis, the others the column axis
    /// 
    /// A column on a grid line takes that line's name; a column between two lines takes
    /// the lower line's name plus a sub-label: a number along the column axis, a letter
    /// along the row axis. Columns on both lines are the "main" (primary) ones and may
    /// be left unlabeled.
    /// </summary>
    public class SubColumnLocator
    {
        // Lines whose angle to the dominant direction differs by less than this are
        // considered parallel to it.
        private const double AngleTol = 0.0873; // ~5 degrees

        private AxisLine vColAxis;   // column axis (non-horizontal grids)
        private AxisLine vRowAxis;   // row axis (horizontal grids)
        private int skippedCurvedCount;        // non-linear grid lines that were ignored
        private double columnRegionTol;        // tolerance of the last preparation

        /// <summary>View-facing (label, direction) list for the column axis (no Grid elements).</summary>
        public GridAxisView ColumnAxis { get { return ToView(vColAxis); } }
        /// <summary>View-facing (label, direction) list for the row axis (no Grid elements).</summary>
        public GridAxisView RowAxis { get { return ToView(vRowAxis); } }

        private static GridAxisView ToView(AxisLine axis)
        {
            // The view receives the same Lines list instance, not a copy.
            return axis == null ? null : new GridAxisView { Dir = axis.Direction, Normal = axis.Normal, Lines = axis.Lines };
        }
        /// <summary>Grid curves that were ignored because they are not straight lines.</summary>
        public int SkippedCurved { get { return skippedCurvedCount; } private set { skippedCurvedCount = value; } }
        /// <summary>True when both a column axis and a row axis were found.</summary>
        public bool IsValid { get { return vColAxis != null && vRowAxis != null && vColAxis.Lines.Count >= 2 && vRowAxis.Lines.Count >= 2; } }

        /// <summary>
        /// Build the grid axes from the valid Grid elements of the document.
        /// Curved (non-linear) grids are excluded.
        /// </summary>
        public static SubColumnLocator Build(Document doc, System.Collections.Generic.ICollection<ElementId> gridIds)
        {
            var loc = new SubColumnLocator();
            // A null document gives a locator with no axes, so IsValid is false.
            if (doc == null) return loc;

            List<Grid> allGrids;
            // A non-empty id list limits the search to those ids. Ids that are not valid grids are
            // dropped silently. An empty or null list means every grid in the document.
            if (gridIds != null && gridIds.Count > 0)
                allGrids = gridIds.Select(id => doc.GetElement(id) as Grid).Where(g => g != null && g.IsValidObject).ToList();
            else
                allGrids = new FilteredElementCollector(doc).OfClass(typeof(Grid))
                              .Cast<Grid>().Where(g => g.IsValidObject).ToList();

            // Collect straight (linear) grid lines, grouped by direction.
            var groups = new System.Collections.Generic.List<Tuple<double, List<Tuple<XYZ, XYZ, string>>>>();
            foreach (var g in allGrids)
            {
                Line ln = null;
                // Reading Curve can throw for some grids, and that case is counted like a curved
                // grid.
                try { ln = g.Curve as Line; } catch { } // non-linear grid -> skip
                if (ln == null) { loc.SkippedCurved++; continue; }

                XYZ d;
                XYZ p;
                try
                {
                    // The direction is flattened to XY. A direction with no XY component is
                    // counted in SkippedCurved and ignored.
                    d = new XYZ(ln.Direction.X, ln.Direction.Y, 0);
                    if (d.GetLength() < 1e-9) { loc.SkippedCurved++; continue; }
                    d = d.Normalize();
                    p = ln.GetEndPoint(0);
                }
                catch { loc.SkippedCurved++; continue; }

                double angle = Math.Atan2(d.Y, d.X);
                // Atan2 returns a value in (-π, π]; adding π to negative angles folds it into [0,
                // π], so a grid drawn in either direction gets the same angle.
                if (angle < 0) angle += Math.PI; // treat opposite directions as the same line

                // A line is compared with the group's first angle, not with the last line added,
                // so a run of lines each 4° apart cannot drift into one group.
                var match = groups.FirstOrDefault(gr => Math.Abs(gr.Item1 - angle) < AngleTol
                    || Math.Abs(Math.Abs(gr.Item1 - angle) - Math.PI) < AngleTol);
                if (match == null)
                {
                    match = Tuple.Create(angle, new List<Tuple<XYZ, XYZ, string>>());
                    groups.Add(match);
                }
                match.Item2.Add(Tuple.Create(d, p, NameOf(g)));
            }

            // Take all line groups, ordered by how many lines they hold (most lines first),
            // without any angle restriction, and assign the two largest to the two axes.
            var ordered = groups.OrderByDescending(gr => gr.Item2.Count).Take(2).ToList();
            foreach (var top in ordered)
            {
                // The whole group is projected using the first line's direction. The other lines
                // may be up to AngleTol off it, but each key uses only one point per line.
                var dir = top.Item2[0].Item1;

                var cw = new AxisLine
                {
                    Direction = dir,
                    Normal = new XYZ(-dir.Y, dir.X, 0),
                };

                foreach (var item in top.Item2) // item = (dir, point, name)
                {
                    // projection of the line point onto the normal -> position key
                    double key = item.Item2.X * cw.Normal.X + item.Item2.Y * cw.Normal.Y;
                    cw.Lines.Add(new KeyValuePair<double, string>(key, item.Item3));
                }

                // making the label direction coherent with the actual model (left column always letter A)
                if ((cw.IsRowAxis ? cw.Normal.Y : cw.Normal.X) < 0)
                {
                    // Negating the keys matches the flip, because key = point · Normal. This
                    // avoids projecting the points again.
                    cw.Normal = new XYZ(-cw.Normal.X, -cw.Normal.Y, 0);
                    for (int i = 0; i < cw.Lines.Count; i++)
                        cw.Lines[i] = new KeyValuePair<double, string>(-cw.Lines[i].Key, cw.Lines[i].Value);
                }

                // TryClosest, the de-duplication below and the sub-label order all rely on Lines
                // being sorted ascending by key.
                cw.Lines = cw.Lines.OrderBy(l => l.Key).ToList();

                // restituzione incomincia dal basso
                // De-duplicate lines that are at the same position (can happen if two grids overlap).
                for (int i = cw.Lines.Count - 1; i > 0; i--)
                {
                    // The loop walks downward so that RemoveAt does not shift entries not yet
                    // visited. Of several lines within 1e-4 ft of each other, only the
                    // lowest-keyed one and its name are kept.
                    if (Math.Abs(cw.Lines[i].Key - cw.Lines[i - 1].Key) < 1e-4)
                        cw.Lines.RemoveAt(i);
                }

                if (cw.IsRowAxis && loc.vRowAxis == null) loc.vRowAxis = cw;   // horizontal -> rows
                else if (loc.vColAxis == null) loc.vColAxis = cw;              // other -> columns
                else loc.vRowAxis = cw;                                        // column axis taken -> rows
            }
            return loc;
        }

        private static string NameOf(Grid g)
        {
            try { return g.Name ?? string.Empty; } catch { return string.Empty; }
        }

        // Key for the (column position, row position) pair, used both when preparing
        // and when querying, so the two sides always match.
        private static string Key(int ci, int ri)
        {
            // The separator keeps pairs distinct: (1,23) becomes "1\t23" and (12,3) becomes
            // "12\t3".
            return ci.ToString() + "\t" + ri.ToString();
        }

        /// <summary>
        /// Prepare the sub-label position sets from elements that all live in the SAME
        /// coordinate system (given by linkTransform).
        /// </summary>
        /// <param name="refColumns">Columns of the reference revision.</param>
        public void Prepare(System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.Element> refColumns,
            double tolFt, Autodesk.Revit.DB.Transform linkTransform = null)
        {
            PrepareMixed(refColumns == null ? null
                : refColumns.Select(el => new System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.Element, Autodesk.Revit.DB.Transform>(el, linkTransform)),
                tolFt);
        }

        /// <summary>
        /// Prepare the sub-label position sets from reference columns, each carrying its own
        /// coordinate transform (needed so columns from a linked document are compared in
        /// the host coordinate system).
        /// </summary>
        public void PrepareMixed(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.Element, Autodesk.Revit.DB.Transform>> refColumns,
            double tolFt)
        {
            // The previous sets are cleared even when the method returns early below. After an
            // invalid call, LabelAt finds no sets and reports sequenceMissing.
            prepByCol.Clear();
            prepByRow.Clear();
            refPoints.Clear();
            // This value is stored before the early return, so LabelAt and LowerLeftColumnPoint
            // use it even when no sets were built.
            columnRegionTol = tolFt;

            if (!IsValid || refColumns == null) return;

            // rawByCol[key] = positions on the column axis of the columns between two column lines
            var rawByCol = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>>();
            var rawByRow = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>>();

            foreach (var pair in refColumns)
            {
                var el = pair.Key;
                if (el == null || !el.IsValidObject) continue;

                var p = CenterPointOf(el, pair.Value);
                if (p == null) continue;

                double cAlong, rAlong;
                int ci, ri;
                bool mainC, mainR;
                if (!TryClassify(p, tolFt, out cAlong, out rAlong, out ci, out ri, out mainC, out mainR))
                    continue;

                // Main columns are added here too, so LowerLeftColumnPoint also considers columns
                // that sit on grid intersections.
                refPoints.Add(new ColumnPoint { Point = p, Along = cAlong, Across = rAlong });

                string key = Key(ci, ri);
                // Only the off-line axis gets a position. A column on a column line but between
                // row lines feeds only rawByRow.
                if (!mainC)
                    GluePreparz(rawByCol, key, cAlong);
                if (!mainR)
                    GluePreparz(rawByRow, key, rAlong);
            }

            // Each set list is ascending, so set 0 is the closest to the lower grid line.
            foreach (var kv in rawByCol)
                prepByCol[kv.Key] = DepositionSets(kv.Value, tolFt);
            foreach (var kv in rawByRow)
                prepByRow[kv.Key] = DepositionSets(kv.Value, tolFt);
        }

        private static void GluePreparz(Dictionary<string, List<double>> byKey, string key, double v)
        {
            List<double> list;
            if (!byKey.TryGetValue(key, out list)) { list = new List<double>(); byKey[key] = list; }
            list.Add(v);
        }

        /// <summary>
        /// Project a (host-coordinate, transform-applied) point onto the grid axes, then look up the reference line on each axis.
        /// </summary>
        private bool TryClassify(XYZ p, double tolFt, out double cAlong, out double rAlong,
            out int ci, out int ri, out bool mainC, out bool mainR)
        {
            // These use the same normals as the line keys in Build, so positions and keys are
            // comparable.
            cAlong = p.X * vColAxis.Normal.X + p.Y * vColAxis.Normal.Y;
            rAlong = p.X * vRowAxis.Normal.X + p.Y * vRowAxis.Normal.Y;

            ci = ri = -1;
            mainC = mainR = false;
            // The && short-circuits, so when the column axis fails, ri and mainR keep -1 and
            // false.
            return TryClosest(vColAxis, cAlong, tolFt, out ci, out mainC)
                && TryClosest(vRowAxis, rAlong, tolFt, out ri, out mainR);
        }

        /// <summary>Label for a host-coordinate point (centre of a drawn column).</summary>
        public string LabelAt(XYZ pHost, bool mainOnly)
        {
            bool sequenceMissing;
            bool isMain;
            return LabelAt(pHost, mainOnly, out sequenceMissing, out isMain);
        }

        /// <summary>Label for a host-coordinate point (centre of a drawn column). sequenceMissing is true when a partial sequence fails to match.</summary>
        public string LabelAt(XYZ pHost, bool mainOnly, out bool sequenceMissing)
        {
            bool isMain;
            return LabelAt(pHost, mainOnly, out sequenceMissing, out isMain);
        }

        /// <summary>Label for a host-coordinate point; also reports whether the point is on the main (primary) column axis.</summary>
        public string LabelAt(XYZ pHost, bool mainOnly, out bool sequenceMissing, out bool isMain)
        {
            sequenceMissing = false;
            isMain = false;
            if (!IsValid || pHost == null) return null;

            // 150 mm / 304.8 mm per ft ≈ 0.4921 ft. This default applies when no positive
            // tolerance has been prepared.
            double tol = columnRegionTol > 0 ? columnRegionTol : 0.49212598425196846; // 150 mm

            double cAlong, rAlong;
            int ci, ri;
            bool mainC, mainR;
            if (!TryClassify(pHost, tol, out cAlong, out rAlong, out ci, out ri, out mainC, out mainR))
                return null;

            isMain = mainC && mainR;

            string colStr = vColAxis.Lines[ci].Value;
            string rowStr = vRowAxis.Lines[ri].Value;

            // With mainOnly, a column between lines still gets only the two lower line names.
            if (mainOnly) return colStr + "." + rowStr;

            string key = Key(ci, ri);

            if (!mainC)
            {
                // The label uses seq + 1, so the first set is ".1". For example, column line "3",
                // second set, on row line "B" gives "3.2.B".
                int seq = prepByCol.TryGetValue(key, out var sets)
                    ? LocateSetIndex(sets, cAlong, tol) : -1;
                // When no set is within tol, the label is still returned, but without this
                // sub-label.
                if (seq >= 0)
                    colStr = colStr + "." + (seq + 1).ToString();
                else
                    sequenceMissing = true;
            }

            if (!mainR)
            {
                int seq = prepByRow.TryGetValue(key, out var sets)
                    ? LocateSetIndex(sets, rAlong, tol) : -1;
                // Rows use letters starting at A. For example, column line "3" on its line, row
                // line "B", first set gives "3.B.A".
                if (seq >= 0)
                    rowStr = rowStr + "." + LetterOf(seq);
                else
                    sequenceMissing = true;
            }

            return colStr + "." + rowStr;
        }

        /// <summary>
        /// Compute labels for the given Column elements. tolFt is used to both classify
        /// the main columns and to match the positional sub-sequences against reference.
        /// </summary>
        public List<Result> Compute(IEnumerable<Element> columns, double tolFt, bool includeMain, Transform linkTransform = null)
        {
            var results = new List<Result>();
            if (!IsValid || columns == null) return results;

            var cols = columns.Where(el => el != null && el.IsValidObject).ToList();
            // The columns themselves are the reference for the sub-label position sets.
            Prepare(cols, tolFt, linkTransform);

            foreach (var el in cols)
            {
                var r = new Result { Id = el.Id };
                var p = CenterPointOf(el, linkTransform);
                if (p == null) { r.Reason = Shared.Lang.T("nessun punto di ubicazione", "no location point"); results.Add(r); continue; }

                double cAlong, rAlong;
                int ci, ri;
                bool mainC, mainR;
                if (!TryClassify(p, tolFt, out cAlong, out rAlong, out ci, out ri, out mainC, out mainR))
                { r.Reason = Shared.Lang.T("fuori dall'intersezione", "outside intersection"); results.Add(r); continue; }

                r.IsMain = mainC && mainR;
                // Main columns excluded this way get a Reason and no Label, but IsMain is still
                // true.
                if (r.IsMain && !includeMain)
                    r.Reason = Shared.Lang.T("ubicazione principale", "main location");
                else
                    r.Label = LabelAt(p, false);

                results.Add(r);
            }
            return results;
        }

        /// <summary>Lower-left corner of an element's footprint, measured along the two grid axes.</summary>
        public Autodesk.Revit.DB.XYZ LowerLeftOf(Autodesk.Revit.DB.Element el, Autodesk.Revit.DB.Transform t = null)
        {
            if (el == null || !IsValid) return null;
            // The bounding box is used only when the element has no location curve.
            var pts = GetWorldLocationPoints(el, t) ?? GetBoundingPoints(el, t);
            if (pts == null || pts.Count == 0) return null; // no geometry

            double minC = double.MaxValue;      // coordinate along the column axis
            double minR = double.MaxValue;      // coordinate along the row axis
            foreach (var p in pts)
            {
                double cAlong = p.X * vColAxis.Normal.X + p.Y * vColAxis.Normal.Y;
                double rAlong = p.X * vRowAxis.Normal.X + p.Y * vRowAxis.Normal.Y;
                if (cAlong < minC) minC = cAlong;
                if (rAlong < minR) minR = rAlong;
            }
            return new Autodesk.Revit.DB.XYZ(
                minC * vColAxis.Normal.X + minR * vRowAxis.Normal.X,
                minC * vColAxis.Normal.Y + minR * vRowAxis.Normal.Y,
                0.0);
        }

        /// <summary>
        /// Reference point lying in the element's bounding rectangle (widened by marginFt):
        /// the lowest position along the column axis first, then the lowest along the row axis.
        /// </summary>
        public Autodesk.Revit.DB.XYZ LowerLeftColumnPoint(Autodesk.Revit.DB.Element el,
                                                         Autodesk.Revit.DB.Transform t,
                                                         double marginFt)
        {
            // Reference points exist only after Prepare or Compute has run on a valid locator.
            if (el == null || !IsValid || refPoints.Count == 0) return null;

            var pts = GetBoundingPoints(el, t);
            if (pts == null || pts.Count == 0) return null;

            double minC = double.MaxValue, maxC = double.MinValue;
            double minR = double.MaxValue, maxR = double.MinValue;
            foreach (var p in pts)
            {
                double c = p.X * vColAxis.Normal.X + p.Y * vColAxis.Normal.Y;
                double r = p.X * vRowAxis.Normal.X + p.Y * vRowAxis.Normal.Y;
                if (c < minC) minC = c;
                if (c > maxC) maxC = c;
                if (r < minR) minR = r;
                if (r > maxR) maxR = r;
            }

            // A negative margin is treated as zero.
            double m = marginFt > 0 ? marginFt : 0;
            double lcMin = minC - m, lcMax = maxC + m;   // extended along-column interval
            double rlMin = minR - m, rlMax = maxR + m;   // extended along-row interval

            // Pass 1: lowest along-column position inside the rectangle.
            double bestC = double.MaxValue;
            foreach (var rp in refPoints)
            {
                if (rp.Along < lcMin || rp.Along > lcMax) continue;
                if (rp.Across < lcMin - lcMin + rlMin || rp.Across > rlMax) continue;
                if (rp.Along < bestC) bestC = rp.Along;
            }
            // This returns null when no reference point lies in the widened rectangle.
            if (bestC == double.MaxValue) return null;

            // Pass 2: among points at that along-column position, choose the one with the lowest along-row position
            double columnRegionTol = this.columnRegionTol > 0 ? this.columnRegionTol : 0.49212598425196846;
            ColumnPoint best = null;
            foreach (var rp in refPoints)
            {
                if (rp.Along < lcMin || rp.Along > lcMax) continue;
                if (rp.Across < rlMin || rp.Across > rlMax) continue;
                // Pass 2 accepts points up to one tolerance past bestC and then picks the lowest
                // Across. With bestC 10 and tolerance 0.49, a point at Along 10.3, Across 2 beats
                // one at Along 10, Across 5.
                if (rp.Along > bestC + columnRegionTol) continue;          // not at the best along-column position
                if (best == null || rp.Across < best.Across) best = rp;
            }
            return best != null ? best.Point : null;
        }

        /// <summary>Location points of an element (two endpoints of its location curve); null if it is not curve-based.</summary>
        private static List<Autodesk.Revit.DB.XYZ> GetWorldLocationPoints(Autodesk.Revit.DB.Element el,
                                                                          Autodesk.Revit.DB.Transform t)
        {
            try
            {
                var lc = el.Location as Autodesk.Revit.DB.LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    var c = lc.Curve;
                    var pts = new List<Autodesk.Revit.DB.XYZ> {
                        new Autodesk.Revit.DB.XYZ(c.GetEndPoint(0).X, c.GetEndPoint(0).Y, 0),
                        new Autodesk.Revit.DB.XYZ(c.GetEndPoint(1).X, c.GetEndPoint(1).Y, 0) };
                    if (t != null && !t.IsIdentity)
                    {
                        for (int i = 0; i < pts.Count; i++)
                            pts[i] = t.OfPoint(pts[i]);
                    }
                    return pts;
                }
            }
            catch { }
            return null;
        }

        /// <summary>4 bounding-box corners in XY; null if it has no valid bounding box.</summary>
        private static List<Autodesk.Revit.DB.XYZ> GetBoundingPoints(Autodesk.Revit.DB.Element el,
                                                                  Autodesk.Revit.DB.Transform t)
        {
            try
            {
                var bb = el.get_BoundingBox(null);
                if (bb == null) return null;

                Autodesk.Revit.DB.XYZ min = bb.Transform != null ? bb.Transform.OfPoint(bb.Min) : bb.Min;
                Autodesk.Revit.DB.XYZ max = bb.Transform != null ? bb.Transform.OfPoint(bb.Max) : bb.Max;

                // Min and max are re-ordered, because a transform can swap the corners' order on
                // an axis.
                double x1 = System.Math.Min(min.X, max.X), x2 = System.Math.Max(min.X, max.X);
                double y1 = System.Math.Min(min.Y, max.Y), y2 = System.Math.Max(min.Y, max.Y);

                var pts = new List<Autodesk.Revit.DB.XYZ>{
                new Autodesk.Revit.DB.XYZ(x1, y1, 0), new Autodesk.Revit.DB.XYZ(x2, y1, 0),
                new Autodesk.Revit.DB.XYZ(x1, y2, 0), new Autodesk.Revit.DB.XYZ(x2, y2, 0) };
                if (t != null && !t.IsIdentity)
                {
                    for (int i = 0; i < pts.Count; i++)
                        pts[i] = t.OfPoint(pts[i]);
                }
                return pts;
            }
            catch { return null; }
        }


        /// <summary>
        /// Find the reference line on an axis for alongAxis: the first line within tolFt
        /// (main = true), else the lower of the two lines it lies between (main = false).
        /// </summary>
        private static bool TryClosest(AxisLine a, double alongAxis, double tolFt, out int index, out bool main)
        {
            index = -1; main = false;
            var lines = a.Lines;
            if (lines.Count == 0) return false;

            // Match within tol (first line found).
            for (int i = 0; i < lines.Count; i++)
            {
                // The first line within tolFt wins, even when a later line is closer. This can
                // only happen when two lines are less than 2·tolFt apart.
                if (Math.Abs(alongAxis - lines[i].Key) <= tolFt)
                { index = i; main = true; return true; }
            }

            // Between two lines -> the lines are sorted ascending by Key
            if (alongAxis < lines[0].Key || alongAxis > lines[lines.Count - 1].Key) return false;

            for (int i = 0; i < lines.Count - 1; i++)
            {
                if (alongAxis > lines[i].Key)
                {
                    if (alongAxis < lines[i + 1].Key)
                    {
                        // The index returned is that of the lower line, so the sub-label counts
                        // from that line upward.
                        index = i;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sorts the positions and groups those within tol of a group's first value; returns each group's average.
        /// </summary>
        private static List<double> DepositionSets(IEnumerable<double> positions, double tol)
        {
            // Sorting is required, because each group is anchored at its smallest value. Empty
            // input gives an empty list.
            var sorted = positions.OrderBy(v => v).ToList();
            var groups = new System.Collections.Generic.List<List<double>>();
            double lastAdded = 0.0;

            foreach (double v in sorted)
            {
                // A value joins the current group only if it is within tol of the group's first
                // value (lastAdded), not of its previous value. With tol 0.5, the values 0, 0.4
                // and 0.8 give groups {0, 0.4} and {0.8}, with averages 0.2 and 0.8.
                if (groups.Count > 0 && v - lastAdded <= tol)
                {
                    groups[groups.Count - 1].Add(v);
                }
                else
                {
                    groups.Add(new System.Collections.Generic.List<double> { v });
                    lastAdded = v;
                }
            }

            // one single number that represents the position
            return groups.Select(g => g.Average()).ToList();
        }

        /// <summary>
        /// Sublabel index of pos in sets: the closest set within tol, or -1.
        /// </summary>
        private static int LocateSetIndex(List<double> sets, double pos, double tol)
        {
            int best = -1;
            double bestDiff = double.MaxValue;
            for (int i = 0; i < sets.Count; i++)
            {
                double diff = Math.Abs(pos - sets[i]);
                // The strict < means that, on equal distance, the lower set index wins.
                if (diff <= tol && diff < bestDiff)
                {
                    bestDiff = diff;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>Spreadsheet-style letter (0=A ... 25=Z, 26=AA ...).</summary>
        public static string LetterOf(int index)
        {
            // Negative indexes produce an empty string.
            if (index < 0) return string.Empty;
            var sb = new StringBuilder();
            int n = index;
            do
            {
                sb.Insert(0, (char)('A' + (n % 26)));
                // The "- 1" makes the scheme bijective (no zero digit). For example, 26 gives
                // "AA", 27 gives "AB", and 701 gives "ZZ".
                n = n / 26 - 1;
            } while (n >= 0);
            return sb.ToString();
        }



        /// <summary>Public wrapper of the location point, in host coordinates.</summary>
        public static XYZ CenterPointOf(Element el, Transform t)
        {
            if (el == null || !el.IsValidObject) return null;
            return GetLocationPoint(el, t);
        }

        /// <summary>
        /// Location point of a column: LocationPoint.Point, else centre of the
        /// bounding box (which is in the Transform of the box).
        /// </summary>
        private static XYZ GetLocationPoint(Element el, Transform t)
        {
            XYZ p = null;
            try
            {
                var lp = el.Location as LocationPoint;
                if (lp != null) p = lp.Point;
            }
            catch { }

            if (p == null)
            {
                try
                {
                    var bb = el.get_BoundingBox(null);
                    if (bb != null)
                    {
                        XYZ min = bb.Transform != null ? bb.Transform.OfPoint(bb.Min) : bb.Min;
                        XYZ max = bb.Transform != null ? bb.Transform.OfPoint(bb.Max) : bb.Max;
                        // The bounding-box fallback sets Z to 0. A LocationPoint keeps its own Z,
                        // which the projections ignore.
                        p = new XYZ((min.X + max.X) / 2.0, (min.Y + max.Y) / 2.0, 0);
                    }
                }
                catch { }
            }
            if (p == null) return null;

            // A null transform is treated as identity. The other helpers also skip identity
            // transforms.
            if (t == null) return p;   // no link transform -> already in host coordinates
            return t.OfPoint(p);
        }

        // Grouped column-axis positions per (columnPosition, rowPosition) key
        private readonly Dictionary<string, System.Collections.Generic.List<double>> prepByCol
            = new Dictionary<string, System.Collections.Generic.List<double>>();
        // Grouped row-axis positions per (columnPosition, rowPosition) key
        private readonly Dictionary<string, System.Collections.Generic.List<double>> prepByRow
            = new Dictionary<string, System.Collections.Generic.List<double>>();
        // Reference points (projected on the two axes), used to find the lower-left point of an element.
        private readonly System.Collections.Generic.List<ColumnPoint> refPoints = new ();

        /// <summary>One grid axis: the grid direction, its normal and the sorted line positions.</summary>
        private sealed class AxisLine   // one of the two axes
        {
            public XYZ Direction;     // direction of the grids
            public XYZ Normal;        // direction of the axis (grid to another)
            public List<KeyValuePair<double, string>> Lines   // (position along Normal, name)
                = new System.Collections.Generic.List<KeyValuePair<double, string>>();

            /// <summary>Horizontal grid lines form the row axis.</summary>
            public bool IsRowAxis { get { return Direction != null && Math.Abs(Direction.X) >= Math.Abs(Direction.Y); } }
        }

        public class Result
        {
            public ElementId Id;
            public string Label;
            public string Reason;
            public bool IsMain;   // located on the main column/row grid
        }

        /// <summary>One classified reference point: host coordinates + projections on the two axes.</summary>
        private class ColumnPoint
        {
            public XYZ Point;      // host coordinates
            public double Along;   // along the axis of the columns (vColAxis)
            public double Across;  // along the axis of the rows (vRowAxis)
        }
    }
}

/*
 * Turns an element's plan position into grid-line labels. Build sorts straight grids into families
 * by plan direction, keeps the two largest families as axes, and stores each grid's offset across
 * its axis with its name, sorted by offset. For each axis, GetLabel either snaps the member's
 * center line or insert point to one grid within CenterToleranceFt, or projects its host-space
 * footprint onto the axis and names the grids that bracket it. It then joins the two axis labels
 * in the requested row/column order. A locator made without Build has no axes, so GetLabel returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Autodesk.Revit.DB;
using QUANOVIO.ParameterFill.Services;

namespace QUANOVIO.ParameterFill.Handlers
{
    public class GridLocator
    {
        /// <summary>
        /// One family of parallel grids. Origin is not a point: it is the unit normal (-Y, X) of
        /// Direction, and dotting a plan point with it gives that point's offset across the family.
        /// </summary>
        private class GridAxis
        {
            public XYZ Origin;
            public XYZ Direction;
            public List<KeyValuePair<double, string>> positions = new List<KeyValuePair<double, string>>();
            /// <summary>
            /// A family running mostly along X counts as a row axis. A 45° family also counts as a
            /// row, because the test uses &gt;=.
            /// </summary>
            public bool IsRowAxis => Direction != null && Math.Abs(Direction.X) >= Math.Abs(Direction.Y);
        }
        /// <summary>
        /// Grids whose folded plan angles differ by less than this many radians share a family.
        /// </summary>
        private const double ANGLE_TOL = 0.0873;
        /// <summary>
        /// Grid offsets closer than this, in feet, merge into one position. FloorSlot and CeilSlot
        /// also widen their bounds by this amount.
        /// </summary>
        private const double MERGE_TOL = 0.0033;

        private readonly List<GridAxis> _axes = new List<GridAxis>();
        /// <summary>
        /// Only used during Build, then cleared. It links each grid's family, first endpoint and
        /// name so offsets can be computed once the axes are chosen.
        /// </summary>
        private readonly List<Tuple<Tuple<double, List<Tuple<XYZ, double, string>>>, XYZ, string>> _raw = new List<Tuple<Tuple<double, List<Tuple<XYZ, double, string>>>, XYZ, string>>();

        /// <summary>
        /// Tolerance, in feet, for matching a member's center line to a grid line.
        /// </summary>
        public double CenterToleranceFt { get; set; } = 150.0 / 304.8;
        /// <summary>
        /// Count of distinct grid positions on the kept axes after merging. Grids in a third or
        /// later family are not counted.
        /// </summary>
        public int UsedGridCount { get; private set; }
        /// <summary>
        /// Counts every grid skipped for being non-linear, vertical in plan or throwing while it is
        /// read, not only curved ones.
        /// </summary>
        public int SkippedCurved { get; private set; }
        public bool IsValid => _axes.Count > 0;

        /// <summary>
        /// Returns a usable locator even when doc is null or nothing qualifies; check IsValid
        /// before relying on labels.
        /// </summary>
        public static GridLocator Build(Document doc, ICollection<ElementId> gridIds)
        {
            var locator = new GridLocator();
            if (doc == null) return locator;

            List<Grid> grids;
            // An explicit pick list restricts the grids used; a null or empty list falls back to
            // every grid in the document.
            if (gridIds != null && gridIds.Count > 0)
                grids = gridIds.Select(id => doc.GetElement(id) as Grid)
                               .Where(g => g != null && g.IsValidObject).ToList();
            else
                grids = new FilteredElementCollector(doc).OfClass(typeof(Grid))
                               .Cast<Grid>().Where(g => g.IsValidObject).ToList();

            var groups = new List<Tuple<double, List<Tuple<XYZ, double, string>>>>();

            foreach (var g in grids)
            {
                Line ln = null;
                try { ln = g.Curve as Line; } catch { }
                if (ln == null) { locator.SkippedCurved++; continue; }

                XYZ d, p0;
                try
                {
                    d = new XYZ(ln.Direction.X, ln.Direction.Y, 0.0);
                    // A line with no XY component, such as a vertical one, has no usable plan
                    // direction.
                    if (d.GetLength() < 1e-9) { locator.SkippedCurved++; continue; }
                    d = d.Normalize();
                    p0 = ln.GetEndPoint(0);
                }
                catch { locator.SkippedCurved++; continue; }

                // Folds the angle into [0, π) so that opposite-facing grids (for example 0 and π)
                // fall into the same family.
                double ang = Math.Atan2(d.Y, d.X);
                if (ang < 0) ang += Math.PI;
                if (ang >= Math.PI) ang -= Math.PI;

                // The second test catches families that meet across the fold, such as angles 0.01
                // and π - 0.01. A family keeps the angle of its first grid, so later grids are
                // compared against that angle, not against a running average.
                var grp = groups.FirstOrDefault(x =>
                {
                    double da = Math.Abs(x.Item1 - ang);
                    return da < ANGLE_TOL || da > Math.PI - ANGLE_TOL;
                });
                string gname = "";
                try { gname = g.Name ?? ""; } catch { }
                if (grp == null)
                {
                    grp = Tuple.Create(ang, new List<Tuple<XYZ, double, string>>());
                    groups.Add(grp);
                }
                grp.Item2.Add(Tuple.Create(d, 0.0, gname));
                locator._raw.Add(Tuple.Create(grp, p0, gname));
            }

            // Only the two families with the most grids become axes. A tie keeps the family found
            // first.
            foreach (var grp in groups.OrderByDescending(x => x.Item2.Count).Take(2))
            {
                var axDir = grp.Item2[0].Item1;
                // The first grid of the family sets the axis direction, and every offset is
                // measured along the normal to it.
                var ax = new GridAxis { Direction = axDir, Origin = new XYZ(-axDir.Y, axDir.X, 0.0) };
                foreach (var raw in locator._raw.Where(e => e.Item1 == grp))
                {
                    double t = raw.Item2.X * ax.Origin.X + raw.Item2.Y * ax.Origin.Y;
                    ax.positions.Add(new KeyValuePair<double, string>(t, raw.Item3));
                }

                ax.positions = ax.positions.OrderBy(k => k.Key).ToList();
                // This runs from the end, and each entry is compared with its current predecessor,
                // so a chain such as 0, 0.002, 0.004 collapses into the first name.
                for (int i = ax.positions.Count - 1; i > 0; i--)
                {
                    if (Math.Abs(ax.positions[i].Key - ax.positions[i - 1].Key) < MERGE_TOL)
                        ax.positions.RemoveAt(i);
                }

                if (ax.positions.Count >= 1)
                {
                    locator._axes.Add(ax);
                }
            }

            locator._raw.Clear();
            locator.UsedGridCount = locator._axes.Sum(a => a.positions.Count);
            return locator;
        }

        public string GetLabel(Element elem, GridFillOptions opt)
        {
            return GetLabel(elem, opt, null);
        }

        /// <summary>
        /// linkTransform maps a linked element into host coordinates. Pass null for host elements.
        /// </summary>
        public string GetLabel(Element elem, GridFillOptions opt, Transform linkTransform)
        {
            if (elem == null || _axes.Count == 0) return null;
            opt = opt ?? new GridFillOptions();

            // Host-space bounds. For a member hosted in a linked model, elem's own
            // geometry and Placement sit in the LINK's coordinate system, so wrap
            // the corners into host space with the cumulative link->host transform
            // before classifying extent. A no-op when linkTransform is null or
            // identity (i.e. every normal, non-linked element).
            double minX, minY, maxX, maxY;
            BoundingBoxXYZ bb = null;
            try { bb = elem.get_BoundingBox(null); } catch { }
            if (bb != null)
            {
                // Maps the box corners through the box's own transform into model space before
                // taking the extremes.
                var tr = bb.Transform;
                var cs = new[] {
                    (tr != null ? tr.OfPoint(bb.Min)
                                : bb.Min),
                    (tr != null ? tr.OfPoint(bb.Max)
                                : bb.Max) };
                minX = Math.Min(cs[0].X, cs[1].X); maxX = Math.Max(cs[0].X, cs[1].X);
                minY = Math.Min(cs[0].Y, cs[1].Y); maxY = Math.Max(cs[0].Y, cs[1].Y);
            }
            else
            {
                // Without a bounding box, a point-located element is treated as a zero-size
                // footprint, and any other element gets no label.
                var lp = elem.Location as LocationPoint;
                if (lp == null) return null;
                minX = maxX = lp.Point.X; minY = maxY = lp.Point.Y;
            }
            // Full rectangle, not just the min/max corners: the diagonal corners of a
            // rotated bbox sit on the SAME pair of axis projections, so testing only
            // those under-measures extent on a rotated wall and counts it inside one bay.
            var pts4 = new[] { new XYZ(minX, minY, 0), new XYZ(maxX, minY, 0),
                               new XYZ(minX, maxY, 0), new XYZ(maxX, maxY, 0) };
            if (linkTransform != null && !linkTransform.IsIdentity)
            {
                for (int ci = 0; ci < pts4.Length; ci++) pts4[ci] = linkTransform.OfPoint(pts4[ci]);
                minX = pts4.Min(c => c.X); maxX = pts4.Max(c => c.X);
                minY = pts4.Min(c => c.Y); maxY = pts4.Max(c => c.Y);
                pts4 = new[] { new XYZ(minX, minY, 0), new XYZ(maxX, minY, 0),
                               new XYZ(minX, maxY, 0), new XYZ(maxX, maxY, 0) };
            }

            // The center of the host-space box. Center mode uses it as the single point to place.
            var center = new XYZ((minX + maxX) / 2.0, (minY + maxY) / 2.0, 0.0);
            var planLine = WholeCenter(elem, linkTransform);

            var labels = new List<Tuple<GridAxis, string>>();
            foreach (var ax in _axes)
            {
                // A center line that snaps to a grid wins over the extent-based bay label for this
                // axis.
                string actual = TryGetLabelFromCenterLine(ax, planLine, elem, linkTransform);
                if (actual != null)
                {
                    labels.Add(Tuple.Create(ax, actual));
                    continue;
                }

                // Projects the four corners onto the axis normal to get the footprint's offset
                // range across the grids.
                double sMin = double.MaxValue, sMax = double.MinValue;
                foreach (var pt in pts4)
                {
                    double t = pt.X * ax.Origin.X + pt.Y * ax.Origin.Y;
                    if (t < sMin) sMin = t;
                    if (t > sMax) sMax = t;
                }
                double mid = center.X * ax.Origin.X + center.Y * ax.Origin.Y;

                // In Skip mode, one axis whose footprint reaches past more than one bay rejects
                // the whole element.
                if (opt.Oversize == GridOversizeMode.Skip &&
                    IsOutside(ax, sMin, sMax))
                    return null;

                // Example with grids A, B, C at offsets 0, 10, 20 and a footprint from 2 to 15.
                // The normal mode gives the span A to C, while Center mode places mid 8.5 and
                // gives A to B.
                string seg = opt.Oversize == GridOversizeMode.Center
                    ? SpanText(ax, mid, mid, opt.Separator)
                    : SpanText(ax, sMin, sMax, opt.Separator);
                if (seg == null) return null;
                labels.Add(Tuple.Create(ax, seg));
            }

            // There are always one or two labels, because there are at most two axes and each one
            // either adds a label or returns early.
            if (labels.Count == 1) return labels[0].Item2;

            var first = labels[0];
            var second = labels[1];
            // Swaps only when the two axes differ in kind and the row/column axis is not already
            // first. Two axes of the same kind keep Build's order.
            bool swapOrder = opt.AxisOrder == GridAxisOrder.RowFirst
                ? (!first.Item1.IsRowAxis && second.Item1.IsRowAxis)
                : (first.Item1.IsRowAxis && !second.Item1.IsRowAxis);

            return swapOrder
                ? second.Item2 + opt.AxisJoin + first.Item2
                : first.Item2 + opt.AxisJoin + second.Item2;
        }

        /// <summary>
        /// Passes the primary axis normal and direction, plus the second axis's direction and
        /// normal. With only one axis, the primary pair is reused with its roles swapped.
        /// </summary>
        private PlanCenterLine WholeCenter(Element elem, Transform tr)
        {
            if (_axes.Count == 0) return null;
            GridAxis primary = _axes[0];
            XYZ dir2 = _axes.Count > 1 ? _axes[1].Origin : primary.Direction;
            XYZ n2 = _axes.Count > 1 ? _axes[1].Direction : primary.Origin;
            return MemberCenter.Of(elem, tr, primary.Origin, primary.Direction, dir2, n2);
        }

        private string TryGetLabelFromCenterLine(
            GridAxis ax, PlanCenterLine line, Element elem, Transform tr)
        {
            if (line == null || line.Dir == null || line.P0 == null || ax.positions.Count == 0)
                return null;
            // The cross product of the two unit directions is the sine of the angle between them.
            // Snapping is tried only for a member running parallel to this axis's grids within
            // ANGLE_TOL.
            if (Math.Abs(line.Dir.X * ax.Direction.Y - line.Dir.Y * ax.Direction.X) >
                Math.Sin(ANGLE_TOL)) return null;

            // A non-positive tolerance falls back to 150 mm expressed in feet.
            double tol = CenterToleranceFt > 0 ? CenterToleranceFt : 150.0 / 304.8;
            double t = MemberCenter.Project(line.P0, ax.Origin);
            // Prefer the member's actual insert position when it lands on this grid
            // or when the center itself does not.
            if (!line.FromCurve)
            {
                double ins;
                if (MemberCenter.InsertPos(elem, tr, ax.Origin, out ins))
                {
                    bool insOn = WithinAxis(ax, ins, tol);
                    bool ctrOn = WithinAxis(ax, t, tol);
                    // A center that misses every grid is replaced by the insert position even when
                    // that also misses. The loop below then decides whether anything snaps.
                    if (insOn || !ctrOn) t = ins;
                }
            }

            // Positions are sorted, so when two grids are within tolerance the one with the lower
            // offset wins.
            foreach (var pos in ax.positions)
            {
                if (Math.Abs(t - pos.Key) <= tol)
                    return pos.Value;
            }
            return null;
        }

        private static bool WithinAxis(GridAxis ax, double t, double tol)
        {
            foreach (var s in ax.positions)
                if (Math.Abs(t - s.Key) <= tol) return true;
            return false;
        }

        /// <summary>
        /// Example with grids at 0, 10, 20. A range from 2 to 8 gives floor 0 and ceil 1, so it is
        /// inside. A range from 2 to 15, or from -5 to 5 (floor -1, ceil 1), spans more than one
        /// bay.
        /// </summary>
        private static bool IsOutside(GridAxis ax, double sMin, double sMax)
        {
            int loBase = FloorSlot(ax, sMin);
            int hiBase = CeilSlot(ax, sMax);
            return (hiBase - loBase) > 1;
        }

        /// <summary>
        /// Names the grids at or just below sMin and at or just above sMax. Indices falling outside
        /// the grid range are clamped to the outermost grids.
        /// </summary>
        private static string SpanText(GridAxis ax, double sMin, double sMax, string sep)
        {
            if (ax.positions.Count == 0) return null;

            int lo = FloorSlot(ax, sMin);
            int hi = CeilSlot(ax, sMax);
            if (lo < 0) lo = 0;
            if (hi > ax.positions.Count - 1) hi = ax.positions.Count - 1;
            // When grids lie less than twice MERGE_TOL apart, a value can fall within tolerance of
            // both, which puts the floor index above the ceiling index.
            if (hi < lo) { var tmp = lo; lo = hi; hi = tmp; }
            if (lo == hi) return ax.positions[lo].Value;

            var a = ax.positions[lo].Value;
            var b = ax.positions[hi].Value;
            // Descending pair -> flip to Compare(left,right)>0 ? right+sep+left.
            return Compare(a, b) > 0 ? b + sep + a : a + sep + b;
        }

        /// <summary>
        /// Natural, case-insensitive order. Digit runs compare by numeric value, so "A2" sorts
        /// before "A10" and "a" equals "A". When one string is a prefix of the other, the shorter
        /// one comes first.
        /// </summary>
        private static int Compare(string a, string b)
        {
            a = a ?? string.Empty;
            b = b ?? string.Empty;
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                // Digit runs of equal value, such as "01" and "1", count as equal, and the scan
                // carries on after both runs.
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int ia = i, ib = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    double va, vb;
                    double.TryParse(a.Substring(ia, i - ia), NumberStyles.Any, CultureInfo.InvariantCulture, out va);
                    double.TryParse(b.Substring(ib, j - ib), NumberStyles.Any, CultureInfo.InvariantCulture, out vb);
                    if (va != vb) return va < vb ? -1 : 1;
                }
                else
                {
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            return (a.Length - i).CompareTo(b.Length - j);
        }

        /// <summary>
        /// Index of the last grid at or below s (plus tolerance). Returns -1 when s lies before the
        /// first grid.
        /// </summary>
        private static int FloorSlot(GridAxis ax, double s)
        {
            int best = -1;
            for (int i = 0; i < ax.positions.Count; i++)
            {
                if (ax.positions[i].Key <= s + MERGE_TOL) best = i;
                else break;
            }
            return best;
        }

        /// <summary>
        /// Index of the first grid at or above s (minus tolerance). Returns Count when s lies
        /// beyond the last grid.
        /// </summary>
        private static int CeilSlot(GridAxis ax, double s)
        {
            for (int i = 0; i < ax.positions.Count; i++)
                if (ax.positions[i].Key >= s - MERGE_TOL) return i;
            return ax.positions.Count;
        }
    }
}

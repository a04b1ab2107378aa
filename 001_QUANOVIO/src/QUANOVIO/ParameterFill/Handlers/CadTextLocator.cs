using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace QUANOVIO.ParameterFill.Handlers
{
    /// <summary>
    /// Finds the CAD text that belongs to a Revit element. With boundaries, each text
    /// is assigned to the smallest box holding its insertion point, and an element takes
    /// the texts of the boxes that contain its whole footprint. Without boundaries, the
    /// texts inside the element's bounds (plus tolerance) are used, nearest first.
    /// With <c>nearestOnly</c> a single best hit is returned; off, every qualifying text
    /// is joined.
    /// </summary>
    public class CadTextLocator
    {
        /// <summary>
        /// Elements of this list may be null or carry blank text; every reader skips those entries.
        /// </summary>
        private readonly List<CadText> _texts;
        private readonly double _tolerance;
        private readonly bool _nearestOnly;
        private const string Separator = ", ";

        public CadTextLocator(List<CadText> texts, double toleranceFeet,
            bool nearestOnly = true, List<CadBoundary> boundaries = null,
            IList<string> priority = null)
        {
            // A null list becomes empty, so FindText then always returns null.
            _texts = texts ?? new List<CadText>();
            _tolerance = toleranceFeet;
            _nearestOnly = nearestOnly;
            // An empty priority list counts as no priority.
            _priority = priority != null && priority.Count > 0
                ? priority.ToList() : null;

            // Process smaller boundaries first and never let a containing box
            // assume a nested box's text. For every box, the smaller boxes lying
            // inside it are found once, so a text is kept only by the innermost
            // box that holds its insertion point.
            if (boundaries != null)
            {
                _boxTexts = new List<KeyValuePair<CadBoundary, List<string>>>();
                // Boxes are handled from smallest to largest area.
                var ordered = boundaries.OrderBy(b => b.Area).ToList();
                // The floor of 0.001 lets a nested box whose edges coincide with its parent's
                // still count as inside when the tolerance is zero.
                double containTol = Math.Max(_tolerance, 0.001);
                // For each box, the strictly smaller boxes inside it. Computing this once costs a
                // pass over every pair of boxes.
                var nested = ordered.ToDictionary(b => b,
                    box => ordered.Where(inner => !ReferenceEquals(inner, box)
                        && inner.Area < box.Area
                        && ContainsAll(inner, box, containTol)).ToList());
                foreach (var box in ordered)
                {
                    // Text points are tested with zero tolerance. A text that lies inside any
                    // nested box belongs to that box, not this one.
                    var around = _texts.Where(t => t?.Point != null
                            && !string.IsNullOrWhiteSpace(t.Text)
                            && box.Contains(t.Point.X, t.Point.Y, 0)
                            && !nested[box].Any(inner => inner.Contains(t.Point.X, t.Point.Y, 0)))
                        .OrderBy(t => (t.Point.X - box.Center.X) * (t.Point.X - box.Center.X)
                                    + (t.Point.Y - box.Center.Y) * (t.Point.Y - box.Center.Y))
                        .Select(t => t.Text.Trim())
                        .ToList();
                    // Boxes without text are dropped, so BoxWithTextCount counts only boxes that
                    // kept at least one text.
                    if (around.Count > 0)
                        _boxTexts.Add(new KeyValuePair<CadBoundary, List<string>>(
                            box, around.Distinct(StringComparer.Ordinal).ToList()));
                }
            }
        }

        // Each box with the texts whose insertion point lies in it and in none of
        // its nested boxes, nearest to the box center first.
        private readonly List<KeyValuePair<CadBoundary, List<string>>> _boxTexts;

        /// <summary>
        /// Distinct trimmed texts whose insertion point lies in any boundary, in input order. A
        /// null argument gives an empty list.
        /// </summary>
        public static List<string> TextsInBoundaries(List<CadText> texts,
            List<CadBoundary> boundaries)
        {
            var result = new List<string>();
            if (texts == null || boundaries == null) return result;
            foreach (var t in texts)
            {
                if (t?.Point == null || string.IsNullOrWhiteSpace(t.Text)) continue;
                string v = t.Text.Trim();
                if (!result.Contains(v) && boundaries.Any(b => b.Contains(t.Point.X, t.Point.Y, 0)))
                    result.Add(v);
            }
            return result;
        }

        public int TextCount => _texts.Count;
        /// <summary>
        /// Zero when no boundaries were passed to the constructor.
        /// </summary>
        public int BoxWithTextCount => _boxTexts?.Count ?? 0;

        public string FindText(global::Autodesk.Revit.DB.Element elem,
            global::Autodesk.Revit.DB.Transform linkTransform)
        {
            if (elem == null || _texts.Count == 0) return null;
            // An element with neither a bounding box nor a location point gets no text.
            if (!GetHostBounds(elem, linkTransform, out var minX, out var minY, out var maxX, out var maxY))
                return null;

            // A boundary list, even an empty one, selects this path. The nearest-text search below
            // is then never used, and an element in no box gets null.
            if (_boxTexts != null)
            {
                // The element's footprint (its solid edges transformed to CAD
                // coordinates) decides which boxes hold it; the bounding box
                // corners stand in when no solid geometry is available.
                var pts = ElementFootprint(elem, linkTransform);
                if (pts == null || pts.Count == 0)
                    pts = new List<double[]>
                    {
                        new[] { minX, minY }, new[] { maxX, minY },
                        new[] { minX, maxY }, new[] { maxX, maxY }
                    };
                // A box qualifies only if every footprint point lies in it within the tolerance.
                var around = _boxTexts.Where(kv =>
                    {
                        var b = kv.Key;
                        foreach (var p in pts)
                            if (!b.Contains(p[0], p[1], _tolerance)) return false;
                        return true;
                    }).ToList();
                // Without priority, an outer box is dropped when a smaller qualifying box lies
                // inside it, so only the innermost boxes speak. With priority, every box holding
                // the element is searched.
                var hits = (_priority == null
                        ? around.Where(kv => !around.Any(o => !ReferenceEquals(o.Key, kv.Key)
                            && o.Key.Area < kv.Key.Area
                            && ContainsAll(o.Key, kv.Key, Math.Max(_tolerance, 0.001))))
                        : around)
                    .Select(kv => kv.Value).ToList();
                if (hits.Count == 0) return null;
                // Priority pass: the hit that comes earliest in the priority list wins.
                if (_priority != null)
                {
                    string best = null; int bestRank = int.MaxValue;
                    foreach (var text in hits.SelectMany(h => h))
                    {
                        // The match is exact and case-sensitive against the trimmed text.
                        int r = _priority.IndexOf(text);
                        if (r >= 0 && r < bestRank) { bestRank = r; best = text; }
                    }
                    // When no hit appears in the list, the normal join below applies.
                    if (best != null) return best;
                }
                // With nearestOnly, each innermost box gives its text nearest its center. Two such
                // boxes with "A" and "B" give "A, B".
                var values = hits.SelectMany(h => _nearestOnly ? h.Take(1) : h)
                    .Distinct(StringComparer.Ordinal).ToList();
                return values.Count > 0
                    ? string.Join(Separator, values) : null;
            }

            // The search is centered on the middle of the bounds. A point element has zero-size
            // bounds here, so only the tolerance widens the search.
            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            var cand = new List<KeyValuePair<double, string>>();
            foreach (var t in _texts)
            {
                if (t == null || t.Point == null || string.IsNullOrWhiteSpace(t.Text)) continue;
                double x = t.Point.X, y = t.Point.Y;
                // The bounds are widened by the tolerance. With bounds 0..10 and tolerance 0.5, x
                // from -0.5 to 10.5 is accepted.
                if (x < minX - _tolerance || x > maxX + _tolerance || y < minY - _tolerance || y > maxY + _tolerance) continue;
                double dx = x - cx, dy = y - cy;
                cand.Add(new KeyValuePair<double, string>(dx * dx + dy * dy, t.Text.Trim()));
            }
            if (cand.Count == 0) return null;
            // Distinct: different texts can carry identical content; the joined
            // value must not repeat it.
            var distinct = cand.OrderBy(c => c.Key).Select(c => c.Value)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.Ordinal);
            if (_nearestOnly)
            {
                string first = distinct.FirstOrDefault();
                return string.IsNullOrWhiteSpace(first) ? null : first;
            }
            string joined = string.Join(Separator, distinct);
            return string.IsNullOrWhiteSpace(joined) ? null : joined;
        }

        // True when every corner of boundary `f` lies inside boundary `g` within `tol`.
        private static bool ContainsAll(CadBoundary f, CadBoundary g, double tol)
        {
            foreach (var c in f.Corners)
            {
                if (!g.Contains(c.X, c.Y, tol)) return false;
            }
            return true;
        }

        // Element footprint in CAD coordinates: the tessellated edges of its solids
        // (nested instances included), deduplicated on a 0.01 grid and thinned to
        // about 3000 points.
        private static List<double[]> ElementFootprint(global::Autodesk.Revit.DB.Element elem,
            global::Autodesk.Revit.DB.Transform linkTransform)
        {
            var pts = new List<double[]>();
            try
            {
                var opt = new global::Autodesk.Revit.DB.Options
                {
                    // Coarse detail keeps the tessellated edges few.
                    DetailLevel = global::Autodesk.Revit.DB.ViewDetailLevel.Coarse,
                    ComputeReferences = false
                };
                global::Autodesk.Revit.DB.GeometryElement geo = elem.get_Geometry(opt);
                if (geo == null) return pts;
                var seen = new HashSet<long>();
                Action<global::Autodesk.Revit.DB.XYZ> add = raw =>
                {
                    global::Autodesk.Revit.DB.XYZ p = linkTransform != null && !linkTransform.IsIdentity
        ? linkTransform.OfPoint(raw) : raw;
                    // Points are rounded to 0.01 before hashing. (1.234, 5.678) keys as 123 << 32
                    // ^ 568, so points within about 0.005 of each other collapse to one.
                    long key = ((long)Math.Round(p.X * 100) << 32) ^ (long)Math.Round(p.Y * 100);
                    if (seen.Add(key)) pts.Add(new[] { p.X, p.Y });
                };
                Action<global::Autodesk.Revit.DB.GeometryElement> walk = null;
                walk = ge =>
                {
                    foreach (var obj in ge)
                    {
                        var solid = obj as global::Autodesk.Revit.DB.Solid;
                        // Solids of near-zero volume contribute no edges. Nested instances are
                        // walked with their instance geometry.
                        if (solid != null && solid.Volume > 1e-9)
                        {
                            foreach (global::Autodesk.Revit.DB.Edge e in solid.Edges)
                                foreach (global::Autodesk.Revit.DB.XYZ p in e.Tessellate()) add(p);
                            continue;
                        }
                        var inst = obj as global::Autodesk.Revit.DB.GeometryInstance;
                        if (inst != null)
                        {
                            var sub = inst.GetInstanceGeometry();
                            if (sub != null) walk(sub);
                        }
                    }
                };
                walk(geo);
            }
            catch { }
            // If an exception is thrown, the points gathered so far are used. For thinning, 7500
            // points give a step of 3, keeping indices 0, 3, 6 and so on, which is 2500 points.
            return pts.Count <= 3000 ? pts : pts.Where((p, i) => i % (pts.Count / 3000 + 1) == 0).ToList();
        }

        // BoundingBox → CAD; fall back to Location.Point. Applies the link
        // transform when present.
        private static bool GetHostBounds(global::Autodesk.Revit.DB.Element elem,
            global::Autodesk.Revit.DB.Transform linkTransform, out double minX,
            out double minY, out double maxX, out double maxY)
        {
            minX = minY = maxX = maxY = 0;
            global::Autodesk.Revit.DB.BoundingBoxXYZ bb = null;
            // A null view asks for the model bounding box. A throw falls back to the location
            // point.
            try { bb = elem.get_BoundingBox(null); } catch { }
            if (bb != null)
            {
                global::Autodesk.Revit.DB.XYZ mn = bb.Transform != null
                    ? bb.Transform.OfPoint(bb.Min) : bb.Min;
                global::Autodesk.Revit.DB.XYZ mx = bb.Transform != null
                    ? bb.Transform.OfPoint(bb.Max) : bb.Max;
                // Z is dropped. All four plan corners are transformed before min/max is taken,
                // because a rotated link moves which corner is extreme.
                var corners = new[]
                {
                    new global::Autodesk.Revit.DB.XYZ(Math.Min(mn.X, mx.X), Math.Min(mn.Y, mx.Y), 0),
                    new global::Autodesk.Revit.DB.XYZ(Math.Max(mn.X, mx.X), Math.Min(mn.Y, mx.Y), 0),
                    new global::Autodesk.Revit.DB.XYZ(Math.Min(mn.X, mx.X), Math.Max(mn.Y, mx.Y), 0),
                    new global::Autodesk.Revit.DB.XYZ(Math.Max(mn.X, mx.X), Math.Max(mn.Y, mx.Y), 0)
                };
                if (linkTransform != null && !linkTransform.IsIdentity)
                {
                    for (int i = 0; i < corners.Length; i++)
                        corners[i] = linkTransform.OfPoint(corners[i]);
                }
                minX = corners.Min(c => c.X); maxX = corners.Max(c => c.X);
                minY = corners.Min(c => c.Y); maxY = corners.Max(c => c.Y);
                return true;
            }
            var loc = elem.Location as global::Autodesk.Revit.DB.LocationPoint;
            if (loc == null) return false;
            global::Autodesk.Revit.DB.XYZ pt = (linkTransform != null && !linkTransform.IsIdentity)
                ? linkTransform.OfPoint(loc.Point) : loc.Point;
            minX = maxX = pt.X; minY = maxY = pt.Y;
            return true;
        }

        // Texts ranked by priority; when set, the earliest listed hit wins.
        private readonly System.Collections.Generic.List<string> _priority;
    }
}

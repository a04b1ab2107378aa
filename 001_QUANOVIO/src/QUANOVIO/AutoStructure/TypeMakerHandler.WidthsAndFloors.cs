/*
 * Turns CAD drawing content into data for new Revit types, by measuring wall or floor widths from
 * drawn lines near text labels, reading coloured segments from DWG or DXF files, cleaning label
 * text into a name plus an optional depth, and turning floor marks into a floor-range type name.
 * PlanTypeRows scores pairs of near-parallel segments around each label, falls back to the
 * supplied wall lines for walls, and rounds results through RoundToCoarseGrid. The static
 * activeMmPerUnit decides whether rounding uses eighths of an inch and how label depths are
 * scaled, so it must hold the drawing's scale before PlanTypeRows runs. NameFloorFront,
 * NameSpaces, FloorRangeSep and heightOverrides shape how floor labels are parsed and named.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.AutoStructure
{
    public partial class TypeMakerHandler : Autodesk.Revit.UI.IExternalEventHandler
    {
        /// <summary>
        /// Exposes the callback held in planConfirmer, which is handed the planned rows and returns
        /// a yes or no answer.
        /// </summary>
        public System.Func<List<TypePlanRow>, bool> ConfirmPlan { get => planConfirmer; set => planConfirmer = value; }

        // Pairs parallel drawn lines near each label into a width; masonry falls back to the wall lines.
        List<TypeMakerHandler.LabelSource> PlanTypeRows(global::App.Geometry.ExportData data, bool isWall, List<double[][]> leaders, List<TypeMakerHandler.BoundsRecord> wallLines)
        {
            List<TypeMakerHandler.BoundsRecord> segments = CollectSegments(data.Polylines);
            // Limits are in drawing millimetres: walls 50 to 1500, floors 100 to 2000; any pair
            // gap outside them is ignored.
            double minWidth = isWall ? 50.0 : 100.0;
            double maxWidth = isWall ? 1500.0 : 2000.0;
            double leaderReach = 600.0;
            // Only entries for which HasLabel holds become labels; every other element is dropped
            // here.
            var labels = data.Elements.Select(TypeMakerHandler.DelegateCache.Instance.CreateTextEntry).Where(TypeMakerHandler.DelegateCache.Instance.HasLabel).ToList();
            var rows = new List<TypeMakerHandler.LabelSource>();
            foreach (var label in labels)
            {
                var placement = new TypeMakerHandler.EntryPlacement();
                placement.Exclude = label;
                placement.OriginX = placement.Exclude.Value.CenterPoint.X;
                placement.OriginY = placement.Exclude.Value.CenterPoint.Y;
                bool movedToLeader = false; // whether the origin moved to a leader end
                // Finds the leader end closest to the label centre within 600; limit shrinks to
                // each accepted range, so a later end wins only if it is strictly nearer. The
                // label's origin then moves to that leader's other end, where the labelled element
                // is.
                if (leaders != null) {
                    var limit = leaderReach;
                    double[] farEnd = null;
                    foreach (var leader in leaders)
                    foreach (bool testStart in new[] { true, false }) {
                        var candidate = new TypeMakerHandler.EndpointCandidate();
                        candidate.Parent = placement;
                        candidate.Point = leader[testStart ? 0 : 1];
                        var opposite = leader[testStart ? 1 : 0];
                        candidate.Range = Distance(candidate.Point[0], candidate.Point[1], candidate.Parent.OriginX, candidate.Parent.OriginY);
                        if (candidate.Range > limit) continue;
                        // An end that IsNearbyExcluding reports as near any label is skipped, so a
                        // leader is not claimed through an end that is close to another label.
                        if (labels.Any(candidate.IsNearbyExcluding)) continue;
                        limit = candidate.Range;
                        farEnd = opposite;
                    }
                    if (farEnd != null) { placement.OriginX = farEnd[0]; placement.OriginY = farEnd[1]; movedToLeader = true; }
                }
                // A leader end pins the element, so the search stays tight (maxWidth + 300, e.g.
                // 1800 for walls); without one it widens to four times maxWidth, e.g. 8000 for
                // floors.
                placement.Radius = movedToLeader ? maxWidth + 300.0 : maxWidth * 4.0;
                // Keeps the 16 nearest segments inside the radius, nearest first, which caps the
                // pair loop below at 120 pairs and makes nearby[0] the closest segment.
                var nearby = segments.Select(placement.Measure).Where(placement.IsWithinRadius).OrderBy(TypeMakerHandler.DelegateCache.Instance.GetEntryDistance).Take(16).Select(TypeMakerHandler.DelegateCache.Instance.GetEntryItem).ToList();
                double bestScore = double.MaxValue;
                double width = 0.0;
                for (int i = 0; i < nearby.Count; i++)
                for (int j = i + 1; j < nearby.Count; j++)
                {
                    var lineA = nearby[i];
                    var lineB = nearby[j];
                    // DirX and DirY are a unit direction, so this cross product is
                    // the sine of the angle between the lines; 0.0175 allows roughly one degree
                    // off parallel.
                    if (Math.Abs(lineA.DirX * lineB.DirY - lineA.DirY * lineB.DirX) > 0.0175) continue; // not parallel
                    // Perpendicular distance from lineB's start to lineA's line; this is the candidate
                    // width.
                    double gap = Math.Abs(-(lineB.StartX - lineA.StartX) * lineA.DirY + (lineB.StartY - lineA.StartY) * lineA.DirX);
                    if (gap < minWidth || gap > maxWidth) continue;
                    // Projects both ends of lineB onto lineA's direction; the overlap is measured from
                    // these, with lineA running from 0 to its Length.
                    double projStart = (lineB.StartX - lineA.StartX) * lineA.DirX + (lineB.StartY - lineA.StartY) * lineA.DirY, projEnd = (lineB.EndX - lineA.StartX) * lineA.DirX + (lineB.EndY - lineA.StartY) * lineA.DirY;
                    // Clamping at 0 means lineB's part lying behind lineA's start does not count
                    // toward the overlap.
                    double overlapStart = Math.Max(0, Math.Min(projStart, projEnd));
                    // The overlap must reach 30% of the shorter line: with lineA 1000 long and
                    // lineB projecting from 200 to 900, the overlap is 700 against a need of 0.3 ×
                    // 700 = 210, so the pair is kept.
                    if (Math.Min(lineA.Length, Math.Max(projStart, projEnd)) - overlapStart < Math.Min(lineA.Length, lineB.Length) * 0.3) continue;
                    // Score is the mean distance from the origin to both lines plus a small gap
                    // term, so the pair closest to the label wins and the narrower gap only
                    // settles near ties; 0.01 per millimetre makes a 200 gap cost 2.
                    double score = (DistanceToSegment(placement.OriginX, placement.OriginY, lineA) + DistanceToSegment(placement.OriginX, placement.OriginY, lineB)) / 2 + gap * 0.01;
                    if (score < bestScore) { bestScore = score; width = gap; }
                }
                // Walls with no matching pair measure from the closest segment to the supplied
                // wall lines instead; any positive overlap is enough here, and the smallest
                // in-range gap is taken.
                if (width <= 0.0 && isWall && wallLines != null && nearby.Count > 0) {
                    var nearest = nearby[0];
                    double bestGap = double.MaxValue;
                    foreach (var wallLine in wallLines) {
                        if (Math.Abs(nearest.DirX * wallLine.DirY - nearest.DirY * wallLine.DirX) > 0.0175) continue;
                        double gap = Math.Abs(-(wallLine.StartX - nearest.StartX) * nearest.DirY + (wallLine.StartY - nearest.StartY) * nearest.DirX);
                        if (gap < minWidth || gap > maxWidth) continue;
                        double projStart = (wallLine.StartX - nearest.StartX) * nearest.DirX + (wallLine.StartY - nearest.StartY) * nearest.DirY, projEnd = (wallLine.EndX - nearest.StartX) * nearest.DirX + (wallLine.EndY - nearest.StartY) * nearest.DirY;
                        double overlapStart = Math.Max(0, Math.Min(projStart, projEnd));
                        if (Math.Min(nearest.Length, Math.Max(projStart, projEnd)) - overlapStart <= 0.0) continue;
                        if (gap < bestGap) bestGap = gap;
                    }
                    if (bestGap < double.MaxValue) width = bestGap;
                }
                // A label with no width found adds no row.
                if (width <= 0.0) continue;
                var roundedWidth = RoundToCoarseGrid(width);
                // Walls never get a thickness; for other types it comes from the label's depth,
                // scaled to millimetres and rounded like the width.
                double thickness = isWall || label.Depth == null ? 0.0 : RoundToCoarseGrid(label.Depth.Value * activeMmPerUnit);
                rows.Add(new TypeMakerHandler.LabelSource { Key = label.Label, Width = roundedWidth, Thickness = thickness });
            }
            return rows;
        }

        /// <summary>
        /// Both wrappers run ExtractLabelDepth in full; CleanLabel keeps the name, ParseDepth keeps
        /// the depth.
        /// </summary>
        static string CleanLabel(string text) { System.Nullable<double> depth; return ExtractLabelDepth(text, out depth); }
        static System.Nullable<double> ParseDepth(string text) { System.Nullable<double> depth; ExtractLabelDepth(text, out depth); return depth; }
        // Reads the start and end points of every line and polyline drawn in the given colour.
        static List<double[][]> ReadSegmentsByColor(string path, short color, double mmPerUnit=1.0)
        {
            var segments = new List<double[][]>();
            try {
                // FileShare.ReadWrite lets the file be read while another program has it open; the
                // suffix check chooses the DWG or DXF reader.
                using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                foreach (var entity in (path.EndsWith(QUANOVIO.Shared.DwgReader.Suffix, System.StringComparison.OrdinalIgnoreCase)
                    ? ACadSharp.IO.DwgReader.Read(stream).Entities : ACadSharp.IO.DxfReader.Read(stream).Entities)) {
                    if (QUANOVIO.Shared.CadLayers.Hidden(entity, false)) continue;
                    short colorIndex = -1;
                    // Colour set ByLayer resolves to the layer's colour; if reading the colour
                    // fails, the index stays -1.
                    try { colorIndex = entity.Color.Index; if (entity.Color.IsByLayer && entity.Layer != null) colorIndex = entity.Layer.Color.Index; } catch { }
                    if (colorIndex != color) continue;
                    List<double[]> points = null;
                    if (entity is ACadSharp.Entities.Line line) points = new List<double[]> { new double[]{ line.StartPoint.X, line.StartPoint.Y }, new double[]{ line.EndPoint.X, line.EndPoint.Y } };
                    else if (entity is ACadSharp.Entities.LwPolyline poly) points = poly.Vertices.Select(TypeMakerHandler.DelegateCache.Instance.LwVertexToPoint).ToList();
                    else if (entity is ACadSharp.Entities.Polyline2D poly2) points = poly2.Vertices.Select(TypeMakerHandler.DelegateCache.Instance.Vertex2DToPoint).ToList();
                    // A polyline is reduced to its first and last vertex, so its middle is not
                    // kept; points are scaled to millimetres by mmPerUnit.
                    if (points != null && points.Count >= 2) segments.Add(new double[][]{ new double[]{ points[0][0] * mmPerUnit, points[0][1] * mmPerUnit }, new double[]{ points[points.Count - 1][0] * mmPerUnit, points[points.Count - 1][1] * mmPerUnit } });
                }
            } catch { }
            return segments;
        }
        // Joins segments whose ends touch and keeps the farthest pair of points of each group.
        static List<double[][]> JoinTouchingSegments(List<double[][]> segments)
        {
            var chains = new List<double[][]>();
            if (segments.Count == 0) return chains;
            double touchTol = 2.0;
            // Union-find over segment indices; find compresses paths as it walks, so repeated
            // lookups stay short.
            var parent = Enumerable.ToArray(Enumerable.Range(0, segments.Count));
            System.Func<int, int> find = null;
            find = new System.Func<int, int>(x => parent[x] == x ? x : (parent[x] = find(parent[x])));
            for (int i = 0; i < segments.Count; i++) for (int j = i + 1; j < segments.Count; j++)
            {
                bool touching = false;
                // Segments touch when any end of one lies within 2.0 of any end of the other; the
                // check compares all end pairs of all segment pairs.
                foreach (var p in segments[i]) foreach (var q in segments[j])
                    if (Distance(p[0], p[1], q[0], q[1]) <= touchTol) touching = true;
                if (touching) parent[find(i)] = find(j);
            }
            foreach (var group in Enumerable.Range(0, segments.Count).GroupBy(find))
            {
                var points = group.SelectMany(k => segments[k]).ToList();
                double span = -1;
                double[] endA = null, endB = null;
                // Each group is collapsed to its two most distant points, so an L or a chain
                // becomes a single straight span.
                for (int i = 0; i < points.Count; i++) for (int j = i + 1; j < points.Count; j++)
                {
                    var d = Distance(points[i][0], points[i][1], points[j][0], points[j][1]);
                    if (d > span) { span = d; endA = points[i]; endB = points[j]; }
                }
                // Groups whose points all coincide have span 0 and are dropped.
                if (endA != null && span > 0) chains.Add(new double[][]{ endA, endB });
            }
            return chains;
        }
        static double DistanceToSegment(double x, double y, TypeMakerHandler.BoundsRecord segment) {
            // Projects the point onto the segment's direction and clamps t to 0..Length, so a
            // point past either end measures to that end; DirX and DirY must form a unit vector.
            double t = (x - segment.StartX) * segment.DirX + (y - segment.StartY) * segment.DirY;
            t = Math.Max(0, Math.Min(segment.Length, t));
            return Distance(x, y, segment.StartX + segment.DirX * t, segment.StartY + segment.DirY * t);
        }
        static double Distance(double x1, double y1, double x2, double y2) {
            return Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
        }
        /// <summary>
        /// Values under 10 are taken as feet: 0.5 becomes 152.4, while 200 is returned as is.
        /// </summary>
        static double ConvertToMillimeters(double value) { return value < 10 ? value * 304.8 : value; }
        static double RoundToCoarseGrid(double value)
        {
            // Imperial drawings snap to the nearest eighth of an inch: 100 mm is 3.937 in, 31.5
            // eighths rounds to 31, giving 3.875 in or 98.425 mm.
            if (Imperial) return Math.Round(value / 25.4 * 8, MidpointRounding.AwayFromZero) / 8 * 25.4;
            // Metric values within 1 of a multiple of ten snap to it (200.6 becomes 200), others
            // round to whole millimetres (198 stays 198).
            double tens = Math.Round(value / 10) * 10;
            return Math.Abs(value - tens) <= 1 ? tens : Math.Round(value);
        }
        /// <summary>
        /// Only scales of exactly 25.4 or 304.8 millimetres per unit count as imperial.
        /// </summary>
        static bool Imperial { get { return Math.Abs(activeMmPerUnit - 25.4) < 1e-6 || Math.Abs(activeMmPerUnit - 304.8) < 1e-6; } }
        static string ExtractLabelDepth(string text, out double? depth)
        {
            depth = null;
            if (string.IsNullOrWhiteSpace(text)) return null;
            // The order matters: bracket marks are normalised before depthPattern runs, and the
            // depth is removed before the dimension patterns can strip its digits.
            string name = Regex.Replace(text, @"B(\d)n", "");
            name = name.Replace("（", " ").Replace("）", "").Replace("、", "");
            var match = depthPattern.Match(name);
            if (match.Success)
            {
                // Group 2 of depthPattern is parsed with the invariant culture; if it does not
                // parse, depth stays null but the match is still removed from the name.
                double value; if (double.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) depth = value;
                name = name.Remove(match.Index, match.Length);
            }
            // Removes three-part dimension strings such as 200*300*400, with optional brackets, an
            // m suffix and dashes around them.
            name = Regex.Replace(name, @"[\-]?\(?\d+\.?\d*\*\d+\.?\d*\*\d+\.?\d*[mM]?\)?[\-]?", " ");
            name = Regex.Replace(name, @"[100]?\d*\.?\d*[*]\d*\.?\d*\*?", " ");
            name = name.Trim(new[] { ' ', '-', '_', ':', ',' });
            // Drops Chinese characters, digits, brackets and some punctuation, so the name left
            // holds mostly Latin letters and symbols.
            name = Regex.Replace(name, @"[一-龥0-9\(\)（），,!.]", "");
            // An empty name or one over 40 characters gives null.
            return name.Length > 0 && name.Length <= 40 ? name : null;
        }
        // Splits a label into its title and the floors it covers.
        bool TryParseFloors(string label, out string title, out List<string> floors)
        {
            title = null; floors = null;
            if (string.IsNullOrEmpty(label)) return false;
            // NameFloorFront selects which of two label layouts is expected; in both, the title is
            // the text before the first digit or opening bracket.
            var match = NameFloorFront
                ? Regex.Match(label, @"^\s*(?<title>[^(\d]+)[^-]*([-|－](?<head>[^B-Za-z\(\)（ ]*[^B-Za-z\(\)（,，\*]))*[A-Za-z厚B\(\)（0-9\*,，]*(?<floors>[地B上下0下一二三四五六七八九十][0-9一二三四五六七八九十地下]*[-/、,\u3001至]?[0-9一二三四五六七八九十地下]*[層F].*)$")
                : Regex.Match(label, @"^\s*(?<title>[^(\d]+)[\(（]?(?<floors>[地上下0-9一二三四五六七八九十]+[-/、,\uFF0C]?[地上下0-9一二三四五六七八九十]*[層F][上下]?)[\)）]?[^-]*([-|－](?<head>[^B-Za-z\(\)（ ]*[^B-Za-z\(\)（,，\*]))");
            if (!match.Success) return false;
            title = match.Groups["title"].Value.Trim();
            // The floor part is split on dashes, slashes, commas and the range word, and empty
            // pieces are dropped, so the result is true only when at least one floor mark remains.
            floors = Regex.Split(match.Groups["floors"].Value, @"[-/、,\uFF0C至]").Select(TypeMakerHandler.DelegateCache.Instance.TrimText).Where(TypeMakerHandler.DelegateCache.Instance.IsNonEmpty).ToList();
            return floors.Count > 0;
        }
        // Builds the type name from the title and the lowest and highest floor.
        string BuildFloorName(string title, List<string> floors)
        {
            string separator = NameSpaces ? " " : "";
            // OrderBy is stable, so marks with equal keys keep their input order. floors must not be
            // empty.
            var marks = floors.Distinct(System.StringComparer.OrdinalIgnoreCase).OrderBy(FloorSortKey).ToList();
            // For floors 1, 3 and 3 with no overrides both marks have key 0 and keep input order,
            // so range is "1-3", and with NameSpaces set and NameFloorFront clear the result is
            // "Wall ✝1-3F".
            string range = marks.Count == 1 ? marks[0] : marks[0]+(FloorRangeSep??"-")+marks.Last();
            return NameFloorFront ? $"✝{range}F" + separator + title : title + separator + $"✝{range}F";
        }
        // Sort key of a floor mark: basements below zero, the roof last.
        double FloorSortKey(string mark)
        {
            if (string.IsNullOrEmpty(mark)) return 0;
            double height;
            // An override for the trimmed mark takes precedence over every pattern below.
            if (heightOverrides != null && heightOverrides.TryGetValue(mark.Trim(), out height)) return height;
            string upper = mark.Trim().ToUpperInvariant();
            var match = Regex.Match(upper, @"[^\d]B(\d+)F?$");
            // Basement marks sort below zero, scaled by 1000 so that "P-B2F" gives -2000.
            if (match.Success) return -(double.Parse(match.Groups[1].Value) * 1000);
            match = Regex.Match(upper, @"\(B(\d+)F?\)$");
            if (match.Success) return -(double.Parse(match.Groups[1].Value) * 1000);
            // The roof mark gets 1e9 so it always sorts last.
            if (Regex.IsMatch(upper, @"[^\d]\((BF)OP\)$")) return 1000000000;
            match = Regex.Match(upper, @"[^\d]F(\d+)T?F?$");
            // Upper floors sort by number times 1000: "L-F12" gives 12000; a mark matching no
            // pattern sorts at 0.
            if (match.Success) return double.Parse(match.Groups[1].Value) * 1000;
            return 0;
        }
    }
}

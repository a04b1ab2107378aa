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
        public System.Func<List<TypePlanRow>, bool> ConfirmPlan { get => planConfirmer; set => planConfirmer = value; }

        // Pairs parallel drawn lines near each label into a width; masonry falls back to the wall lines.
        List<TypeMakerHandler.LabelSource> PlanTypeRows(global::App.Geometry.ExportData z, bool aa, List<double[][]> ab, List<TypeMakerHandler.BoundsRecord> ac)
        {
            List<TypeMakerHandler.BoundsRecord> ad = CollectSegments(z.Polylines);
            double ae = 1.0;
            double af = (aa ? 50.0 : 100.0) / ae;
            double ag = (aa ? 1500.0 : 2000.0) / ae;
            double ah = 600.0 / ae;
            var ai = z.Elements.Select(TypeMakerHandler.DelegateCache.Instance.CreateTextEntry).Where(TypeMakerHandler.DelegateCache.Instance.HasLabel).ToList();
            var aj = new List<TypeMakerHandler.LabelSource>();
            foreach (var ak in ai)
            {
                var al = new TypeMakerHandler.EntryPlacement();
                al.Exclude = ak;
                al.OriginX = al.Exclude.Value.CenterPoint.X;
                al.OriginY = al.Exclude.Value.CenterPoint.Y;
                bool am = false; // whether the origin moved to a leader end
                if (ab != null) {
                    var au = ah;
                    double[] av = null;
                    foreach (var aw in ab)
                    foreach (bool ax in new[] { true, false }) {
                        var s = new TypeMakerHandler.EndpointCandidate();
                        s.Parent = al;
                        // Tests the near end against the label but keeps the opposite end, so the
                        // origin jumps to the far end of the leader.
                        s.Point = aw[ax ? 0 : 1];
                        var ay = aw[ax ? 1 : 0];
                        s.Range = Distance(s.Point[0], s.Point[1], s.Parent.OriginX, s.Parent.OriginY);
                        if (s.Range > au) continue;
                        if (ai.Any(s.IsNearbyExcluding)) continue;
                        // Shrinking the limit makes the closest qualifying leader end win across
                        // all leaders.
                        au = s.Range;
                        av = ay;
                    }
                    if (av != null) { al.OriginX = av[0]; al.OriginY = av[1]; am = true; }
                }
                // A leader end lies next to the member, so the search stays tight. Otherwise, with
                // the non-masonry limits, the radius is 8000 instead of 2300.
                al.Radius = am ? ag + 300.0 / ae : ag * 4.0;
                // Caps the search at the 16 nearest segments, which is at most 120 pairs.
                var an = ad.Select(al.Measure).Where(al.IsWithinRadius).OrderBy(TypeMakerHandler.DelegateCache.Instance.GetEntryDistance).Take(16).Select(TypeMakerHandler.DelegateCache.Instance.GetEntryItem).ToList();
                double ao = double.MaxValue;
                double ap = 0.0;
                for (int az = 0; az < an.Count; az++)
                for (int ba = az + 1; ba < an.Count; ba++)
                {
                    var bb = an[az];
                    var bc = an[ba];
                    // CenterX and CenterY are used as a unit direction, so this cross product is
                    // the sine of the angle between the lines; 0.0175 allows roughly one degree
                    // off parallel.
                    if (Math.Abs(bb.CenterX * bc.CenterY - bb.CenterY * bc.CenterX) > 0.0175) continue; // not parallel
                    // Perpendicular distance from bc's start to bb's line; this is the candidate
                    // width.
                    double bd = Math.Abs(-(bc.MinX - bb.MinX) * bb.CenterY + (bc.MinY - bb.MinY) * bb.CenterX);
                    if (bd < af || bd > ag) continue;
                    // Projects both ends of bc onto bb's direction; the overlap is measured from
                    // these, with bb running from 0 to its Radius.
                    double be = (bc.MinX - bb.MinX) * bb.CenterX + (bc.MinY - bb.MinY) * bb.CenterY, bf = (bc.MaxX - bb.MinX) * bb.CenterX + (bc.MaxY - bb.MinY) * bb.CenterY;
                    double bg = Math.Max(0, Math.Min(be, bf));
                    // The pair must overlap by at least 30% of the shorter line. For lengths 1000
                    // and 400, that is at least 120.
                    if (Math.Min(bb.Radius, Math.Max(be, bf)) - bg < Math.Min(bb.Radius, bc.Radius) * 0.3) continue;
                    // Score is the mean distance from the origin to both lines. The 1% width term
                    // breaks near ties toward the narrower pair.
                    double bh = (DistanceToSegment(al.OriginX, al.OriginY, bb) + DistanceToSegment(al.OriginX, al.OriginY, bc)) / 2 + bd * 0.01;
                    if (bh < ao) { ao = bh; ap = bd; }
                }
                // Masonry fallback: the nearest drawn line is paired with a wall line. Any overlap
                // counts, and the smallest gap wins.
                if (ap <= 0.0 && aa && ac != null && an.Count > 0) {
                    var bi = an[0];
                    double bj = double.MaxValue;
                    foreach (var bl in ac) {
                        if (Math.Abs(bi.CenterX * bl.CenterY - bi.CenterY * bl.CenterX) > 0.0175) continue;
                        double bm = Math.Abs(-(bl.MinX - bi.MinX) * bi.CenterY + (bl.MinY - bi.MinY) * bi.CenterX);
                        if (bm < af || bm > ag) continue;
                        double bn = (bl.MinX - bi.MinX) * bi.CenterX + (bl.MinY - bi.MinY) * bi.CenterY, bo = (bl.MaxX - bi.MinX) * bi.CenterX + (bl.MaxY - bi.MinY) * bi.CenterY;
                        double bp = Math.Max(0, Math.Min(bn, bo));
                        if (Math.Min(bi.Radius, Math.Max(bn, bo)) - bp <= 0.0) continue;
                        if (bm < bj) bj = bm;
                    }
                    if (bj < double.MaxValue) ap = bj;
                }
                // Labels with no width are dropped and produce no row.
                if (ap <= 0.0) continue;
                var aq = RoundToGrid2(ap * ae);
                // Masonry rows never carry a thickness.
                double ar = aa || ak.Depth == null ? 0.0 : RoundToGrid2(ak.Depth.Value * activeMmPerUnit);
                aj.Add(new TypeMakerHandler.LabelSource { Key = ak.Label, Width = aq, Thickness = ar });
            }
            return aj;
        }

        static string CleanLabel(string z) { System.Nullable<double> A; return ExtractLabelDepth(z, out A); }
        static System.Nullable<double> ParseDepth(string z) { System.Nullable<double> A; ExtractLabelDepth(z, out A); return A; }
        // Reads the start and end points of every line and polyline drawn in the given colour.
        static List<double[][]> ReadSegmentsByColor(string z, short aa, double ab=1.0)
        {
            var ac = new List<double[][]>();
            try {
                using (var W = new System.IO.FileStream(z, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                foreach (var X in (z.EndsWith(QUANOVIO.Shared.DwgReader.Suffix, System.StringComparison.OrdinalIgnoreCase)
                    ? ACadSharp.IO.DwgReader.Read(W).Entities : ACadSharp.IO.DxfReader.Read(W).Entities)) {
                    if (QUANOVIO.Shared.CadLayers.Hidden(X, false)) continue;
                    short Y = -1;
                    // ByLayer colours resolve to the layer's colour. If reading the colour throws,
                    // the index stays -1.
                    try { Y = X.Color.Index; if (X.Color.IsByLayer && X.Layer != null) Y = X.Layer.Color.Index; } catch { }
                    if (Y != aa) continue;
                    List<double[]> Z = null;
                    if (X is ACadSharp.Entities.Line Line) Z = new List<double[]> { new double[]{ Line.StartPoint.X, Line.StartPoint.Y }, new double[]{ Line.EndPoint.X, Line.EndPoint.Y } };
                    else if (X is ACadSharp.Entities.LwPolyline Poly) Z = Poly.Vertices.Select(TypeMakerHandler.DelegateCache.Instance.LwVertexToPoint).ToList();
                    else if (X is ACadSharp.Entities.Polyline2D Poly2) Z = Poly2.Vertices.Select(TypeMakerHandler.DelegateCache.Instance.Vertex2DToPoint).ToList();
                    // Only the first and last vertex are kept, so a polyline becomes its chord.
                    if (Z != null && Z.Count >= 2) ac.Add(new double[][]{ new double[]{ Z[0][0] * ab, Z[0][1] * ab }, new double[]{ Z[Z.Count - 1][0] * ab, Z[Z.Count - 1][1] * ab } });
                }
            } catch { }
            return ac;
        }
        // Joins segments whose ends touch and keeps the farthest pair of points of each group.
        static List<double[][]> ConvexHull(List<double[][]> z)
        {
            var aa = new List<double[][]>();
            if (z.Count == 0) return aa;
            double ac = 2.0;
            var ad = Enumerable.ToArray(Enumerable.Range(0, z.Count));
            System.Func<int, int> ae = null;
            // Union-find lookup with path compression.
            ae = new System.Func<int, int>(x => ad[x] == x ? x : (ad[x] = ae(ad[x])));
            for (int af = 0; af < z.Count; af++) for (int ag = af + 1; ag < z.Count; ag++)
            {
                bool ah = false;
                foreach (var ai in z[af]) foreach (var aj in z[ag])
                    if (Distance(ai[0], ai[1], aj[0], aj[1]) <= ac) ah = true;
                if (ah) ad[ae(af)] = ae(ag);
            }
            foreach (var ak in Enumerable.Range(0, z.Count).GroupBy(ae))
            {
                var al = ak.SelectMany(af => z[af]).ToList();
                double am = -1;
                double[] an = null, ao = null;
                for (int af = 0; af < al.Count; af++) for (int ah = af + 1; ah < al.Count; ah++)
                {
                    var ar = Distance(al[af][0], al[af][1], al[ah][0], al[ah][1]);
                    if (ar > am) { am = ar; an = al[af]; ao = al[ah]; }
                }
                // A group whose points all coincide has zero span and is dropped.
                if (an != null && am > 0) aa.Add(new double[][]{ an, ao });
            }
            return aa;
        }
        static double DistanceToSegment(double z, double aa, TypeMakerHandler.BoundsRecord ab) {
            double ac = (z - ab.MinX) * ab.CenterX + (aa - ab.MinY) * ab.CenterY;
            ac = Math.Max(0, Math.Min(ab.Radius, ac));
            return Distance(z, aa, ab.MinX + ab.CenterX * ac, ab.MinY + ab.CenterY * ac);
        }
        static double Distance(double z, double aa, double ab, double ac) {
            return Math.Sqrt((z - ab) * (z - ab) + (aa - ac) * (aa - ac));
        }
        /// <summary>
        /// Values under 10 are taken as feet, so 0.5 gives 152.4.
        /// </summary>
        static double ConvertToMillimeters(double z) { return z < 10 ? z * 304.8 : z; }
        static double RoundToGrid2(double z)
        {
            // Imperial sizes snap to the nearest eighth inch. For 100 mm: 100 / 25.4 × 8 = 31.5,
            // rounded to 31, gives 98.425 mm.
            if (Imperial) return Math.Round(z / 25.4 * 8, MidpointRounding.AwayFromZero) / 8 * 25.4;
            // Metric sizes snap to a multiple of ten only within 1 mm of it, otherwise to a whole
            // unit. 299.2 gives 300, 305 stays 305.
            double ab = Math.Round(z / 10) * 10;
            return Math.Abs(z - ab) <= 1 ? ab : Math.Round(z);
        }
        static bool Imperial { get { return Math.Abs(activeMmPerUnit - 25.4) < 1e-6 || Math.Abs(activeMmPerUnit - 304.8) < 1e-6; } }
        static string ExtractLabelDepth(string z, out double? aa)
        {
            aa = null;
            if (string.IsNullOrWhiteSpace(z)) return null;
            string ab = Regex.Replace(z, @"B(\d)n", "");
            ab = ab.Replace("（", " ").Replace("）", "").Replace("、", "");
            var ac = depthPattern.Match(ab);
            if (ac.Success)
            {
                double ad; if (double.TryParse(ac.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ad)) aa = ad;
                ab = ab.Remove(ac.Index, ac.Length);
            }
            ab = Regex.Replace(ab, @"[\-]?\(?\d+\.?\d*\*\d+\.?\d*\*\d+\.?\d*[mM]?\)?[\-]?", " ");
            ab = Regex.Replace(ab, @"[100]?\d*\.?\d*[*]\d*\.?\d*\*?", " ");
            ab = ab.Trim(new[] { ' ', '-', '_', ':', ',' });
            ab = Regex.Replace(ab, @"[一-龥0-9\(\)（），,!.]", "");
            // Names longer than 40 characters or emptied by the stripping become null.
            return ab.Length > 0 && ab.Length <= 40 ? ab : null;
        }
        // Splits a label into its title and the floors it covers.
        bool TryParseFloors(string z, out string aa, out List<string> ab)
        {
            aa = null; ab = null;
            if (string.IsNullOrEmpty(z)) return false;
            var ac = NameFloorFront
                ? Regex.Match(z, @"^\s*(?<title>[^(\d]+)[^-]*([-|－](?<head>[^B-Za-z\(\)（ ]*[^B-Za-z\(\)（,，\*]))*[A-Za-z厚B\(\)（0-9\*,，]*(?<floors>[地B上下0下一二三四五六七八九十][0-9一二三四五六七八九十地下]*[-/、,\u3001至]?[0-9一二三四五六七八九十地下]*[層F].*)$")
                : Regex.Match(z, @"^\s*(?<title>[^(\d]+)[\(（]?(?<floors>[地上下0-9一二三四五六七八九十]+[-/、,\uFF0C]?[地上下0-9一二三四五六七八九十]*[層F][上下]?)[\)）]?[^-]*([-|－](?<head>[^B-Za-z\(\)（ ]*[^B-Za-z\(\)（,，\*]))");
            if (!ac.Success) return false;
            aa = ac.Groups["title"].Value.Trim();
            ab = Regex.Split(ac.Groups["floors"].Value, @"[-/、,\uFF0C至]").Select(TypeMakerHandler.DelegateCache.Instance.TrimText).Where(TypeMakerHandler.DelegateCache.Instance.IsNonEmpty).ToList();
            // A label whose floor part splits into nothing counts as not parsed.
            return ab.Count > 0;
        }
        // Builds the type name from the title and the lowest and highest floor.
        string BuildFloorName(string z, List<string> aa)
        {
            string ab = NameSpaces ? " " : "";
            // OrderBy is stable, so marks with equal keys keep their input order. aa must not be
            // empty.
            var ac = aa.Distinct(System.StringComparer.OrdinalIgnoreCase).OrderBy(FloorSortKey).ToList();
            string ad = ac.Count == 1 ? ac[0] : ac[0]+(FloorRangeSep??"-")+ac.Last();
            return NameFloorFront ? $"✝{ad}F" + ab + z : z + ab + $"✝{ad}F";
        }
        // Sort key of a floor mark: basements below zero, the roof last.
        double FloorSortKey(string z)
        {
            if (string.IsNullOrEmpty(z)) return 0;
            double ab;
            // Height overrides take priority over the parsed marks.
            if (heightOverrides != null && heightOverrides.TryGetValue(z.Trim(), out ab)) return ab;
            string ac = z.Trim().ToUpperInvariant();
            // Basements sort below zero, so B2 gives -2000. A non-digit must precede the B.
            var ad = Regex.Match(ac, @"[^\d]B(\d+)F?$");
            if (ad.Success) return -(double.Parse(ad.Groups[1].Value) * 1000);
            ad = Regex.Match(ac, @"\(B(\d+)F?\)$");
            if (ad.Success) return -(double.Parse(ad.Groups[1].Value) * 1000);
            // This mark sorts after every floor.
            if (Regex.IsMatch(ac, @"[^\d]\((BF)OP\)$")) return 1000000000;
            ad = Regex.Match(ac, @"[^\d]F(\d+)T?F?$");
            if (ad.Success) return double.Parse(ad.Groups[1].Value) * 1000;
            // Unrecognised marks sort at ground level.
            return 0;
        }
    }
}

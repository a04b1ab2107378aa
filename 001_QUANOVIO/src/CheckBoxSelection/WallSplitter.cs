/*
 * Replaces one Revit wall with new "bay" walls by cutting its location curve at curve parameters
 * and, for solids, also at elevations. Cuts come either from plan lines crossing the curve or from
 * points where the set of linked solids covering the wall changes. Each bay copies its type, flip,
 * structural flag, base height and parameters from a WallJoinSnapshot. The bays are then joined by
 * the snapshot's rules or have joins disallowed at their interior ends. A null return means no
 * split was made. Wall.Create and Delete require an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using DB = Autodesk.Revit.DB;

namespace CheckBoxSelection
{
    internal static class WallSplitter
    {
        /// <summary>
        /// Forwards to SplitWallBySolidsCore with the same arguments.
        /// </summary>
        public static List<WallSpan> SplitWallBySolids(DB.Document doc, DB.Wall wall, WallJoinSnapshot snapshot, List<List<Solid>> linkSolids, List<DB.Level> levels, bool joinSegments = true)
        {
            return SplitWallBySolidsCore(doc, wall, snapshot, linkSolids, levels, joinSegments);
        }

        /// <summary>
        /// Only straight Line cut lines are used, and only their plan direction counts. Each bay
        /// spans the wall's full height.
        /// </summary>
        public static List<WallSpan> SplitWallByCurves(DB.Document doc, DB.Wall wall, WallJoinSnapshot snapshot, IList<Curve> cutLines, List<DB.Level> levels, bool joinSegments = true)
        {
            if (snapshot.LocationCurve == null) return null;
            var lCurve = snapshot.LocationCurve;
            double pStart = lCurve.GetEndParameter(0);
            double pEnd = lCurve.GetEndParameter(1);
            // The sorted set removes duplicate parameters and keeps the cuts ordered. It always
            // holds both ends, so consecutive pairs cover the whole curve.
            var cuts = new SortedSet<double> { pStart, pEnd };
            LocalFrame frame = default;

            foreach (var op in cutLines ?? new List<Curve>())
            {
                if (!(op is Line l)) continue;
                frame.Origin = l.GetEndPoint(0);
                var dir = l.GetEndPoint(1).Subtract(frame.Origin);
                // Z is dropped so that the crossing test works in plan.
                dir = new XYZ(dir.X, dir.Y, 0);
                // Skips lines with no horizontal length, because they have no usable direction.
                if (dir.GetLength() < 1e-9) continue;
                dir = dir.Normalize();
                // Rotating (x, y) to (-y, x) gives the plan normal. For example, a direction of
                // (1, 0) becomes (0, 1), so the distance becomes the Y offset from the line.
                frame.Direction = new XYZ(-dir.Y, dir.X, 0);

                IList<XYZ> pts;
                // A polyline approximation of the curve is used for the crossing test; if
                // tessellation fails, this cut line is skipped.
                try { pts = lCurve.Tessellate(); } catch { continue; }
                if (pts == null || pts.Count < 2) continue;

                for (int j = 0; j + 1 < pts.Count; j++)
                {
                    double d0 = DistanceFromLine(pts[j], ref frame);
                    double d1 = DistanceFromLine(pts[j + 1], ref frame);
                    // Only strictly opposite signs count as a crossing. A vertex lying exactly on
                    // the line has a distance of 0 and matches neither sign.
                    if (!((d0 < 0 && d1 > 0) || (d0 > 0 && d1 < 0))) continue;
                    // This is the linear interpolation fraction. For example, with d0 = -1 and d1
                    // = 3, t = 0.25, so the point lies a quarter of the way from pts[j].
                    double t = d0 / (d0 - d1);
                    var ip = pts[j].Add(pts[j + 1].Subtract(pts[j]).Multiply(t));
                    double param;
                    // The chord point is projected back onto the true curve to get a parameter
                    // that MakeBound can use.
                    try { param = lCurve.Project(ip).Parameter; } catch { continue; }
                    // The tolerance keeps out cuts at the ends, which would give zero-length
                    // spans.
                    if (param > pStart + 1e-6 && param < pEnd - 1e-6)
                        cuts.Add(param);
                }
            }

            var bounds = cuts.ToList();
            // Only the two end parameters remain, so no line crossed the wall.
            if (bounds.Count <= 2) return null;

            double H2 = snapshot.AbsoluteTop - snapshot.AbsoluteBottom;
            if (H2 < 0.05) return null;

            var result = new List<WallSpan>();
            for (int i = 0; i < bounds.Count - 1; i++)
            {
                Curve seg;
                try
                {
                    seg = snapshot.LocationCurve.Clone();
                    seg.MakeBound(bounds[i], bounds[i + 1]);
                }
                catch { continue; }
                if (seg.Length < 0.05) continue;

                // If the helper returns null, the first level is used, so levels must not be
                // empty. The base offset keeps the absolute bottom. For example, a bottom of 10 on
                // a level at elevation 8 gives an offset of 2.
                var nl = LinkedGeometry.FindHighestLevelAtOrBelow(levels, snapshot.AbsoluteBottom) ?? levels.First();
                DB.Wall seWall;
                try
                {
                    seWall = DB.Wall.Create(doc, seg, snapshot.WallTypeId, nl.Id, H2, snapshot.AbsoluteBottom - nl.Elevation, snapshot.Flipped, snapshot.Structural);
                }
                catch { continue; }
                if (seWall == null) continue;

                snapshot.RestoreParameters(seWall);
                // End 0 is blocked on every span but the first, and end 1 on every span but the
                // last. With three spans: i=0 blocks end 1 only, i=1 blocks both ends, and i=2
                // blocks end 0 only.
                if (!joinSegments)
                {
                    if (i > 0) { try { WallUtils.DisallowWallJoinAtEnd(seWall, 0); } catch { } }
                    if (i < bounds.Count - 2) { try { WallUtils.DisallowWallJoinAtEnd(seWall, 1); } catch { } }
                }
                result.Add(new WallSpan(seWall, bounds[i], bounds[i + 1], snapshot.AbsoluteBottom, snapshot.AbsoluteTop));
                DebugLog.AppendLog($"    bay wall={seWall.Id} [{bounds[i]:F2}, {bounds[i + 1]:F2}] z=({snapshot.AbsoluteBottom:F2}, {snapshot.AbsoluteTop:F2} curved)");
            }

            if (result.Count == 0) return null;

            // The rules are applied once to all the new walls together, so neighbouring bays can
            // see each other.
            if (joinSegments)
                snapshot.ApplyJoinRules(doc, result.Select(sx => sx.Wall).Where(ww => ww != null).ToList(), false);
            return result;
        }

        /// <summary>
        /// Splits the wall in plan where solid coverage changes, then stacks walls within each span
        /// at the elevations where solids begin or end.
        /// </summary>
        private static List<WallSpan> SplitWallBySolidsCore(DB.Document doc, DB.Wall wall, WallJoinSnapshot snapshot, List<List<Solid>> linkSolids, List<DB.Level> levels, bool joinSegments = true)
        {
            if (snapshot.LocationCurve == null) return null;

            // The flattened list is used for elevation sampling. The nested list is kept for state
            // comparison along the curve.
            var opSolids = LinkedGeometry.FlattenSolids(linkSolids);
            var bounds = FindStateChanges(snapshot.LocationCurve, linkSolids, snapshot.AbsoluteBottom, snapshot.AbsoluteTop);
            DebugLog.AppendLog($"Split {wall.Id}: lc={snapshot.LocationCurve.Length:F2} bounds={bounds.Count} ({string.Join(",", bounds.Select(b => b.ToString("F2")))})");

            var result = new List<WallSpan>();
            // Set to true when horizontal cuts exist, and also when any span gets vertical cuts.
            bool hasOpenings = bounds.Count > 2;

            for (int i = 0; i < bounds.Count - 1; i++)
            {
                Curve seg;
                try
                {
                    seg = snapshot.LocationCurve.Clone();
                    seg.MakeBound(bounds[i], bounds[i + 1]);
                }
                catch { continue; }

                if (seg.Length < 0.05) continue;

                var refinedForSeg = LinkedGeometry.SampleCurveElevations(opSolids, seg, snapshot.AbsoluteBottom, snapshot.AbsoluteTop);
                // The wall's bottom and top are always included; the sorted set drops any repeated
                // elevations.
                var refinedSet = new SortedSet<double> { snapshot.AbsoluteBottom, snapshot.AbsoluteTop };
                foreach (var v in refinedForSeg) refinedSet.Add(v);
                var boundsForSeg = refinedSet.ToList();
                if (boundsForSeg.Count > 2) hasOpenings = true;

                DebugLog.AppendLog($"  seg[{bounds[i]:F2}, {bounds[i + 1]:F2}] len={seg.Length:F2} refined={refinedForSeg.Count} boundsForSeg=({boundsForSeg.Count - 1})");

                // Each consecutive pair of elevations becomes one stacked wall. For example, 0, 3,
                // 7, 10 gives heights of 3, 4 and 3.
                for (int k = 0; k < boundsForSeg.Count - 1; k++)
                {
                    double z1 = boundsForSeg[k];
                    double z2 = boundsForSeg[k + 1];
                    double H = z2 - z1;
                    if (H < 0.05) continue;

                    // The level is chosen per band from its own bottom z1, so upper bands can sit
                    // on higher levels.
                    var nl = LinkedGeometry.FindHighestLevelAtOrBelow(levels, z1) ?? levels.First();

                    DB.Wall seWall;
                    try
                    {
                        seWall = DB.Wall.Create(doc, seg, snapshot.WallTypeId, nl.Id,
                            H, z1 - nl.Elevation, snapshot.Flipped, snapshot.Structural);
                    }
                    catch { continue; }

                    if (seWall != null)
                    {
                        snapshot.RestoreParameters(seWall);
                        if (!joinSegments)
                        {
                            if (i > 0) { try { WallUtils.DisallowWallJoinAtEnd(seWall, 0); } catch { } }
                            // The span index i is used, so every stacked band in a span gets the
                            // same end rules.
                            if (i < bounds.Count - 2) { try { WallUtils.DisallowWallJoinAtEnd(seWall, 1); } catch { } }
                        }

                        result.Add(new WallSpan(seWall, bounds[i], bounds[i + 1], z1, z2));
                        DebugLog.AppendLog($"    bay wall={seWall.Id} [{bounds[i]:F2}, {bounds[i + 1]:F2}] z=({z1:F2}, {z2:F2})");
                    }
                }
            }

            DebugLog.AppendLog($"Split {wall.Id}: result segments={result.Count} hasOpenings={hasOpenings}");

            // With no cut in either direction, the bays just created are deleted and null is
            // returned. Delete failures are logged, not thrown.
            if (!hasOpenings || result.Count == 0)
            {
                foreach (var sg in result)
                {
                    try { doc.Delete(sg.WallId); }
                    catch (Exception ex) { DebugLog.AppendLog($"    DELETE {sg.WallId} fail: {ex.Message}"); }
                }
                DebugLog.AppendLog($"  reverted: deleted {result.Count} synthetic bay(s), kept original");
                return null;
            }

            if (joinSegments)
                snapshot.ApplyJoinRules(doc, result.Select(sx => sx.Wall).Where(ww => ww != null).ToList(), false);
            return result;
        }

        /// <summary>
        /// Returns sorted curve parameters that include both ends, plus each point where the
        /// covering-solid state changes.
        /// </summary>
        private static List<double> FindStateChanges(Curve curve, List<List<Solid>> linkSolids, double bottom, double top)
        {
            double pStart = curve.GetEndParameter(0);
            double pEnd = curve.GetEndParameter(1);
            var cuts = new SortedSet<double> { pStart, pEnd };

            // The step count is at least 60, or about one sample per 0.3 units of length. For
            // example, a length of 30 gives 100 steps and a length of 9 gives 60.
            int steps = Math.Max(60, (int)(curve.Length / 0.3));

            string prev = GetStateAt(curve, linkSolids, pStart, bottom, top);
            for (int j = 1; j <= steps; j++)
            {
                double p = pStart + (pEnd - pStart) * j / steps;
                string cur = GetStateAt(curve, linkSolids, p, bottom, top);
                if (cur != prev)
                {
                    // Binary search the exact parameter where the state changed.
                    double lo = pStart + (pEnd - pStart) * (j - 1) / steps;
                    double hi = p;
                    // Twenty-two halvings shrink the bracketing interval to 1/2^22 of one step.
                    for (int it = 0; it < 22; it++)
                    {
                        double mid = (lo + hi) * 0.5;
                        // lo stays on the side with the old state and hi on the side with the new
                        // one.
                        if (GetStateAt(curve, linkSolids, mid, bottom, top) == prev)
                            lo = mid;
                        else
                            hi = mid;
                    }
                    double bp = (lo + hi) * 0.5;
                    if (bp > pStart + 1e-6 && bp < pEnd - 1e-6)
                        cuts.Add(bp);
                    // A state that appears and disappears between two samples leaves those samples
                    // equal, so no cut is recorded for it.
                    prev = cur;
                }
            }
            return cuts.ToList();
        }

        /// <summary>
        /// The state is the string returned by GetIndicesOfSolidsInRange at the point. Equal
        /// strings mean the same coverage.
        /// </summary>
        private static string GetStateAt(Curve curve, List<List<Solid>> linkSolids, double param, double bottom, double top)
        {
            DB.XYZ ip;
            // If evaluation fails, the result is the state "e", which differs from its neighbours
            // and so gets bounded like any other change.
            try { ip = curve.Evaluate(param, false); }
            catch { return "e"; }
            return LinkedGeometry.GetIndicesOfSolidsInRange(linkSolids, ip, bottom, top);
        }

        /// <summary>
        /// Holds a cut line's origin and its unit plan normal.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct LocalFrame
        {
            public XYZ Origin;
            public XYZ Direction;
        }

        /// <summary>
        /// Returns the signed plan distance from the line: the XY offset dotted with the normal,
        /// ignoring Z. For example, origin (0, 0), normal (0, 1) and point (5, -2) give -2.
        /// </summary>
        private static double DistanceFromLine(XYZ point, ref WallSplitter.LocalFrame frame)
        {
            return (point.X - frame.Origin.X) * frame.Direction.X + (point.Y - frame.Origin.Y) * frame.Direction.Y;
        }

    }
}

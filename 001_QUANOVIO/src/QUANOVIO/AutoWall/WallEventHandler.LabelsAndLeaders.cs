/*
 * Turns drawn wall centre lines and nearby type labels into typed wall segments, working in
 * millimetres, with Revit type widths converted from feet by 304.8. CaptureSettings groups
 * touching line pieces into runs. BuildLeaderLines offsets each usable line by half the width of
 * its label's wall type, claiming each label in the shared usedLabels set and recording every
 * skipped line as a message count. FilterRedundantLeaders drops overlapping duplicates, and
 * Analyze merges collinear pieces that share an existing wall id. The label-assignment methods
 * then copy NameFilter tags across small collinear gaps, editing the WallSegment objects in place.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using QUANOVIO.Shared;
using CheckBoxSelection;
using App.Geometry;

namespace QUANOVIO.AutoWall
{
    public partial class WallEventHandler : IRevisionMatcher, IExternalEventHandler
    {
        /// <summary>
        /// IsGapBlocked accepts any collinear gap of this size or smaller at once, without looking
        /// for a crossing segment.
        /// </summary>
        private const double RunConnectGraceMm = 30.0;        // 벽 끝 연결 구간 여유

        /// <summary>
        /// Returns true when some segment other than idx1 and idx2 is at least 60% of lineLen long,
        /// is close to perpendicular (absolute cosine of the angle no more than 0.2), and passes
        /// within flankThresholdMm of the midpoint. The threshold grows with length: lineLen 200
        /// gives 50, while lineLen 40 gives the 15 floor.
        /// </summary>
        private static bool HasNearbyAlignedSegment(List<LineSegment> segments, double midX, double midY, double dirX, double dirY, double lineLen, int idx1, int idx2)
        {
            double flankThresholdMm = Math.Max(15.0, lineLen * 0.25);
            for (int i = 0; i < segments.Count; i++)
            {
                if (i == idx1 || i == idx2) continue;
                var other = segments[i];
                double odx = other.X2 - other.X1, ody = other.Y2 - other.Y1;
                double oLen = Math.Sqrt(odx * odx + ody * ody);
                if (oLen < lineLen * 0.6) continue;
                double oDirX = odx / oLen, oDirY = ody / oLen;
                if (Math.Abs(oDirX * dirX + oDirY * dirY) > 0.2) continue;
                // Clamping t to 0..1 measures to the closest point on the other segment rather
                // than on its infinite line, so a perpendicular line that ends short of the
                // midpoint can still be too far away.
                double t = Math.Max(0, Math.Min(1, ((midX - other.X1) * odx + (midY - other.Y1) * ody) / (oLen * oLen)));
                double projX = other.X1 + odx * t;
                double projY = other.Y1 + ody * t;
                double flankDist = Math.Sqrt((midX - projX) * (midX - projX) + (midY - projY) * (midY - projY));
                if (flankDist <= flankThresholdMm) return true;
            }
            return false;
        }

        // 끊긴 단선(LINE)들을 하나의 물리적 벽 중심선으로 연결
        private List<GridCell> CaptureSettings(List<LineSegment> segments)
        {
            // Each segment s owns two node indices, 2s and 2s+1, one per endpoint. The grid below
            // stores node indices, and nb / 2 recovers the owning segment.
            GridIndex index = default;
            index.Segments = segments;
            List<GridCell> runs = new List<GridCell>();
            // A null list is treated like an empty one and yields no runs.
            int segCount = segments?.Count ?? 0;
            if (segCount == 0) return runs;

            // Bucket width in the same units as the coordinates. Which neighbouring buckets count
            // as nearby is decided inside FindNearbyIndices.
            const double cellSize = 2.0;

            index.Cells = new Dictionary<long, List<int>>();

            for (int i = 0; i < segCount * 2; i++)
            {
                // Math.Floor keeps negative coordinates in their own bucket. For example, x = -0.5
                // gives floor(-0.25) = -1, whereas truncation would give 0 and put it in the same
                // bucket as x = 0.5.
                long gx = (long)Math.Floor(GetAxisX(i, ref index) / cellSize);
                long gy = (long)Math.Floor(GetAxisY(i, ref index) / cellSize);
                long key = PackCellKey(gx, gy);

                if (!index.Cells.TryGetValue(key, out var list))
                {
                    list = new List<int>();
                    index.Cells[key] = list;
                }
                list.Add(i);
            }

            // Visited is tracked per segment, not per endpoint. Reaching either endpoint pulls in
            // the whole segment, and both of its ends are then expanded.
            bool[] visited = new bool[segCount];
            for (int i = 0; i < segCount; i++)
            {
                if (visited[i]) continue;
                List<int> comp = new List<int>();
                Stack<int> st = new Stack<int>();
                st.Push(i);
                visited[i] = true;
                // An explicit stack performs the depth-first walk, so long chains of pieces cannot
                // overflow the call stack.
                while (st.Count > 0)
                {
                    int u = st.Pop();
                    comp.Add(u);
                    for (int end = 0; end < 2; end++)
                    {
                        int nodeIloc = u * 2 + end;
                        foreach (int nb in FindNearbyIndices(nodeIloc, ref index))
                        {
                            int endpointOwner = nb / 2;
                            if (!visited[endpointOwner]) { visited[endpointOwner] = true; st.Push(endpointOwner); }
                        }
                    }
                }
                // Every endpoint pair in the component is compared, which takes time quadratic in
                // its size. The pair that is farthest apart by squared distance becomes the run's
                // two ends.
                double maxD = -1; int bi = -1, bj = -1;
                foreach (int a in comp)
                    for (int ea = 0; ea < 2; ea++)
                        foreach (int b in comp)
                            for (int eb = 0; eb < 2; eb++)
                            {
                                int ni = a * 2 + ea, nj = b * 2 + eb;
                                // Checking ni < nj skips a node paired with itself and visits each
                                // unordered pair once. It also means the run always starts at the
                                // lower node index.
                                if (ni >= nj) continue;
                                double dx = GetAxisX(ni, ref index) - GetAxisX(nj, ref index), dy = GetAxisY(ni, ref index) - GetAxisY(nj, ref index);
                                double d = dx * dx + dy * dy;
                                if (d > maxD) { maxD = d; bi = ni; bj = nj; }
                            }
                // If every endpoint in a component coincides, no run is emitted. Its segments are
                // already marked visited, so they are dropped for good.
                if (bi >= 0 && maxD > 1e-9)
                {
                    runs.Add(new GridCell { minX = GetAxisX(bi, ref index), minY = GetAxisY(bi, ref index), maxX = GetAxisX(bj, ref index), maxY = GetAxisY(bj, ref index), members = comp });
                }
            }
            return runs;
        }

        private static double ComputeDistance(double x1, double y1, double x2, double y2) =>
            Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));

        /// <summary>
        /// Nearest anchor by straight distance to its origin, ignoring anchors in skip or rejected
        /// by filter. Strict &lt; keeps the first anchor on a tie. The result is null when nothing
        /// qualifies or the nearest anchor is farther than maxDist + 0.01.
        /// </summary>
        private static WallQuery FindNearestAnchor(double px, double py, List<WallQuery> anchors, HashSet<WallQuery> skip, double maxDist, Func<WallQuery, bool> filter = null)
        {
            WallQuery best = null;
            double bestDist = double.MaxValue;
            foreach (var anchor in anchors)
            {
                if (skip.Contains(anchor)) continue;
                if (filter != null && !filter(anchor)) continue;
                double dx = anchor.OriginX - px, dy = anchor.OriginY - py;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist < bestDist) { bestDist = dist; best = anchor; }
            }
            return bestDist <= maxDist + 0.01 ? best : null;
        }

        // 지시선 예시 문구에 매칭하는 유형이 있는지 파악하는 도우미 함수
        private bool HasMatchingWallType(string tag, WallSegment label, List<WallTypeItem> wallTypes)
        {
            // True means no objection. Only an empty tag, a missing label or a non-positive
            // thickness skips the check. When no type matches the tag it also returns true, so
            // false comes back only when matching types exist and none has the label's width.
            if (string.IsNullOrEmpty(tag) || label == null || label.Thickness <= 0) return true;
            var eligible = wallTypes.Where(t => t.MatchesTag(tag)).ToList();
            if (eligible.Count == 0) return true;
            // Type widths are stored in feet and rounded to whole millimetres, e.g. 0.65617 ft ×
            // 304.8 ≈ 200 mm, before being compared within ThicknessToleranceMm.
            return eligible.Any(t => Math.Abs(Math.Round(t.RevitType.Width * 304.8) - label.Thickness) <= ThicknessToleranceMm + 0.01);
        }

        /// <summary>
        /// Picks the leader whose axis passes nearest to (x, y). The point must project within 2%
        /// beyond either end of the leader, and must lie within half the leader's thickness plus
        /// LeaderHitToleranceMm. A leader with thickness 200 therefore accepts points up to 100 +
        /// tolerance off its axis.
        /// </summary>
        private WallSegment FindClosestLeader(List<WallSegment> leaders, double x, double y, Func<WallSegment, bool> filter = null)
        {
            WallSegment best = null;
            double bestDist = double.MaxValue;
            foreach (var l in leaders)
            {
                if (filter != null && !filter(l)) continue;
                double dx = l.X2 - l.X1, dy = l.Y2 - l.Y1;
                double lenSq = dx * dx + dy * dy;
                // Zero-length leaders are skipped because the projection below would divide by
                // zero.
                if (lenSq < 1e-9) continue;
                double t = ((x - l.X1) * dx + (y - l.Y1) * dy) / lenSq;
                if (t < -0.02 || t > 1.02) continue;
                double projX = l.X1 + t * dx;
                double projY = l.Y1 + t * dy;
                double dist = Math.Sqrt((x - projX) * (x - projX) + (y - projY) * (y - projY));
                double halfW = l.Thickness > 0 ? l.Thickness / 2.0 : 0;
                if (dist > halfW + LeaderHitToleranceMm) continue;
                if (dist < bestDist) { bestDist = dist; best = l; }
            }
            return best;
        }

        private List<WallSegment> FilterRedundantLeaders(List<WallSegment> lines, Dictionary<string, int> counts)
        {
            double angleTolRad = AngleToleranceDeg * Math.PI / 180.0;
            var keep = new List<WallSegment>();
            // Longest first, so when two lines overlap the longer one is kept and the shorter one
            // counts as the duplicate.
            var sorted = lines.OrderByDescending(ln => SegmentLength2(ln)).ToList();

            foreach (var ln in sorted)
            {
                double lenI = SegmentLength2(ln);
                if (lenI < 1e-9) continue;
                double dxI = (ln.X2 - ln.X1) / lenI;
                double dyI = (ln.Y2 - ln.Y1) / lenI;

                bool isDup = false;
                foreach (var kl in keep)
                {
                    double lenJ = SegmentLength2(kl);
                    if (lenJ < 1e-9) continue;
                    double dxJ = (kl.X2 - kl.X1) / lenJ;
                    double dyJ = (kl.Y2 - kl.Y1) / lenJ;
                    // For unit directions, the 2D cross product is the sine of the angle between
                    // them. Lines more than AngleToleranceDeg apart are never duplicates.
                    if (Math.Abs(dxI * dyJ - dyI * dxJ) > Math.Sin(angleTolRad)) continue;
                    if (Math.Abs(ln.Thickness - kl.Thickness) > ThicknessToleranceMm) continue;
                    double mX = (ln.X1 + ln.X2) / 2.0 - kl.X1;
                    double mY = (ln.Y1 + ln.Y2) / 2.0 - kl.Y1;
                    // The perpendicular distance of ln's midpoint from kl's line must be 10 or
                    // less.
                    double perp = Math.Abs(-mX * dyJ + mY * dxJ);
                    if (perp > 10.0) continue;

                    // Projects both ends of ln onto kl's axis and clips them to kl's extent
                    // 0..lenJ. Only a shared length of at least 100 marks a duplicate. For
                    // example, with kl 1000 long and ln projecting to 950..1200, the overlap is
                    // 50, so ln is kept.
                    double t1 = (ln.X1 - kl.X1) * dxJ + (ln.Y1 - kl.Y1) * dyJ;
                    double t2 = (ln.X2 - kl.X1) * dxJ + (ln.Y2 - kl.Y1) * dyJ;
                    double l1 = Math.Min(Math.Max(t1, t2), lenJ);
                    double l2 = Math.Max(Math.Min(t1, t2), 0.0);
                    if (l1 - l2 >= 100.0) { isDup = true; break; }
                }
                if (isDup)
                {
                    // Each dropped line adds one to this message's count.
                    IncrementCount(counts, Lang.T("중복 LINE 발견됨. 이번 벽은 건너뜁니다.", "Duplicate LINE found. Skipping this wall."));
                    continue;
                }
                keep.Add(ln);
            }
            return keep;
        }

        // 벽 두께에 비례한 단말 어드레스 고정 지점에서의 측면 정합 허용오차
        private static double GetLabelClearance(WallSegment w) => Math.Max(10.0, w.Thickness * 0.15);
        // 벽 두께에 비례한 단말 캡 확장 허용오차
        private static double GetMaxJoinGap(WallSegment w) => Math.Min(350.0, Math.Max(30.0, w.Thickness) + 150.0);

        /// <summary>
        /// Returns the gap along first's axis between two parallel, collinear segments, 0 when they
        /// overlap or touch, and -1 for any rejection. Rejections are: zero length, an angle beyond
        /// a tolerance clamped to 0.5–2°, either end of second lying off first's line, or a gap
        /// beyond the larger of the two GetMaxJoinGap values.
        /// </summary>
        private double MeasureCollinearGap(WallSegment first, WallSegment second)
        {
            double d1 = Math.Sqrt((first.X2 - first.X1) * (first.X2 - first.X1) + (first.Y2 - first.Y1) * (first.Y2 - first.Y1));
            double d2 = Math.Sqrt((second.X2 - second.X1) * (second.X2 - second.X1) + (second.Y2 - second.Y1) * (second.Y2 - second.Y1));
            if (d1 < 1e-9 || d2 < 1e-9) return -1;

            double d1x = (first.X2 - first.X1) / d1;
            double d1y = (first.Y2 - first.Y1) / d1;
            double d2x = (second.X2 - second.X1) / d2;
            double d2y = (second.Y2 - second.Y1) / d2;

            double linAng = Math.Max(0.5, Math.Min(AngleToleranceDeg, 2.0));
            double threshold = Math.Sin(linAng * Math.PI / 180.0);
            if (Math.Abs(d1x * d2y - d1y * d2x) > threshold) return -1;

            double flankTol = Math.Max(GetLabelClearance(first), GetLabelClearance(second));
            double flank1 = -((second.X1 - first.X1) * d1y - (second.Y1 - first.Y1) * d1x);
            if (Math.Abs(flank1) > flankTol) return -1;
            double flank2 = -((second.X2 - first.X1) * d1y - (second.Y2 - first.Y1) * d1x);
            if (Math.Abs(flank2) > flankTol) return -1;

            double s1 = (second.X1 - first.X1) * d1x + (second.Y1 - first.Y1) * d1y;
            double s2 = (second.X2 - first.X1) * d1x + (second.Y2 - first.Y1) * d1y;
            double segMin = Math.Min(s1, s2);
            double segMax = Math.Max(s1, s2);
            // Example: first runs 0..1000 along its axis and second projects to 1120..2000, so the
            // gap is 120. With both thicknesses 200 the limit is 350, so 120 is returned.
            double gap = segMin > d1 ? segMin - d1 : (segMax < 0 ? -segMax : 0);
            if (gap > Math.Max(GetMaxJoinGap(first), GetMaxJoinGap(second))) return -1;
            return gap;
        }

        private bool IsGapBlocked(WallSegment first, WallSegment second, List<WallSegment> candidates, double gap)
        {
            // Callers join two pieces only when this returns true. That happens for small gaps, or
            // when a crossing segment sits at the gap.
            if (gap <= RunConnectGraceMm) return true;

            double[][] seg1 = new[] { new[] { first.X1, first.Y1 }, new[] { first.X2, first.Y2 } };
            double[][] seg2 = new[] { new[] { second.X1, second.Y1 }, new[] { second.X2, second.Y2 } };

            // Finds the closest pair of endpoints between the two segments and takes their
            // midpoint as the centre of the gap.
            double minLen = double.MaxValue; double pointX = 0; double pointY = 0;
            foreach (var p1 in seg1)
                foreach (var p2 in seg2)
                {
                    double dist = Math.Sqrt((p1[0] - p2[0]) * (p1[0] - p2[0]) + (p1[1] - p2[1]) * (p1[1] - p2[1]));
                    if (dist < minLen)
                    {
                        minLen = dist;
                        pointX = (p1[0] + p2[0]) / 2.0;
                        pointY = (p1[1] + p2[1]) / 2.0;
                    }
                }
            // Wrapped in a WallQuery only so that DistanceToSegment can be reused.
            WallQuery midPoint = new WallQuery { OriginX = pointX, OriginY = pointY };

            foreach (var cand in candidates)
            {
                if (cand == first || cand == second) continue;
                double lenFirst = Math.Sqrt((first.X2 - first.X1) * (first.X2 - first.X1) + (first.Y2 - first.Y1) * (first.Y2 - first.Y1));
                double lenCand = Math.Sqrt((cand.X2 - cand.X1) * (cand.X2 - cand.X1) + (cand.Y2 - cand.Y1) * (cand.Y2 - cand.Y1));
                if (lenFirst < 1e-9 || lenCand < 1e-9) continue;
                // Normalised cross product at least 0.5 means the candidate crosses first at 30°
                // or more. Parallel neighbours never count.
                if (Math.Abs((first.X2 - first.X1) * (cand.Y2 - cand.Y1) - (first.Y2 - first.Y1) * (cand.X2 - cand.X1)) / (lenFirst * lenCand) < 0.5) continue;
                double distToCand = DistanceToSegment(midPoint, cand);
                // Example: gap 120, candidate 200 thick and the joined pieces 200 thick gives 60 +
                // 100 + 100 + 50 = 310 as the reach from the gap centre.
                double allowedRadius = gap / 2.0 + cand.Thickness / 2.0 + Math.Max(first.Thickness, second.Thickness) / 2.0 + 50.0;
                if (distToCand <= allowedRadius) return true;
            }
            return false;
        }

        private static double DistanceToSegment(WallQuery p, WallSegment w)
        {
            double dx = w.X2 - w.X1;
            double dy = w.Y2 - w.Y1;
            double lenSq = dx * dx + dy * dy;
            // A degenerate segment returns MaxValue, so nearest-segment searches never choose it.
            if (lenSq < 1e-12) return double.MaxValue;
            double t = ((p.OriginX - w.X1) * dx + (p.OriginY - w.Y1) * dy) / lenSq;
            t = t < 0 ? 0 : (t > 1 ? 1 : t);
            double projX = w.X1 + t * dx;
            double projY = w.Y1 + t * dy;
            return Math.Sqrt((p.OriginX - projX) * (p.OriginX - projX) + (p.OriginY - projY) * (p.OriginY - projY));
        }

        /// <summary>
        /// First marks the segment nearest each label, within leaderToleranceMm, as resolved; the
        /// tags themselves are left untouched. Then it repeatedly lets each unresolved segment copy
        /// the tag of the resolved, tagged segment of similar thickness that has the smallest
        /// accepted collinear gap to it. The loop ends because every change resolves one more
        /// segment.
        /// </summary>
        private void AssignLabelsByThickness(
            List<WallSegment> work,
            List<WallQuery> labels,
            double leaderToleranceMm)
        {
            if (work.Count < 2 || labels.Count == 0) return;

            var resolved = new bool[work.Count];

            foreach (var lb in labels)
            {
                double best = double.MaxValue;
                int bestI = -1;
                for (int i = 0; i < work.Count; i++)
                {
                    double d = DistanceToSegment(lb, work[i]);
                    if (d < best) { best = d; bestI = i; }
                }
                // On equal distances the lower index wins, because the comparison is strict.
                if (bestI >= 0 && best <= leaderToleranceMm + 0.01)
                    resolved[bestI] = true;
            }

            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int i = 0; i < work.Count; i++)
                {
                    if (resolved[i]) continue;
                    int bestJ = -1;
                    double bestGap = double.MaxValue;
                    for (int j = 0; j < work.Count; j++)
                    {
                        if (j == i || !resolved[j]) continue;
                        // Resolved segments with an empty tag cannot pass a tag on, although they
                        // stay resolved.
                        if (string.IsNullOrEmpty(work[j].NameFilter)) continue;
                        if (Math.Abs(work[i].Thickness - work[j].Thickness) > ThicknessToleranceMm + 0.01) continue;

                        double gapLen = MeasureCollinearGap(work[j], work[i]);
                        if (gapLen < 0 || gapLen >= bestGap) continue;
                        if (!IsGapBlocked(work[j], work[i], work, gapLen)) continue;

                        bestGap = gapLen; bestJ = j;
                    }
                    if (bestJ >= 0)
                    {
                        work[i].NameFilter = work[bestJ].NameFilter;
                        resolved[i] = true;
                        changed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Works like AssignLabelsByThickness, but uses MaxLabelDistanceMm, keeps a map from each
        /// label to its nearest segment, and treats fixedSegments as already resolved. When
        /// propagation overwrites an existing tag, that tag is handed back to the segment of the
        /// nearest used label with the same name, if that segment is another one, is still untagged
        /// and is not fixed.
        /// </summary>
        private void AssignLabelsToSegments(
            List<WallSegment> work,
            List<WallQuery> labels,
            HashSet<WallQuery> usedLabels,
            HashSet<WallSegment> fixedSegments)
        {
            if (work.Count < 2 || labels.Count == 0) return;

            var labelToIdx = new Dictionary<WallQuery, int>();
            foreach (var lb in labels)
            {
                int nearI = -1;
                double best = double.MaxValue;
                for (int i = 0; i < work.Count; i++)
                {
                    double d = DistanceToSegment(lb, work[i]);
                    if (d < best) { best = d; nearI = i; }
                }
                if (nearI >= 0 && best <= MaxLabelDistanceMm + 0.01)
                    labelToIdx[lb] = nearI;
            }

            var resolved = new bool[work.Count];
            // Several labels may map to one segment. That segment is simply resolved once.
            foreach (var kv in labelToIdx) resolved[kv.Value] = true;

            for (int i = 0; i < work.Count; i++)
            {
                if (fixedSegments.Contains(work[i])) resolved[i] = true;
            }

            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int i = 0; i < work.Count; i++)
                {
                    if (resolved[i]) continue;
                    int bestJ = -1;
                    double bestGap = double.MaxValue;
                    for (int j = 0; j < work.Count; j++)
                    {
                        if (j == i || !resolved[j]) continue;
                        if (string.IsNullOrEmpty(work[j].NameFilter)) continue;
                        if (Math.Abs(work[i].Thickness - work[j].Thickness) > ThicknessToleranceMm + 0.01) continue;

                        double gapLen = MeasureCollinearGap(work[j], work[i]);
                        if (gapLen < 0 || gapLen >= bestGap) continue;
                        if (!IsGapBlocked(work[j], work[i], work, gapLen)) continue;

                        bestGap = gapLen; bestJ = j;
                    }
                    if (bestJ >= 0)
                    {
                        string previousTag = work[i].NameFilter;
                        work[i].NameFilter = work[bestJ].NameFilter;
                        resolved[i] = true;
                        changed = true;

                        if (!string.IsNullOrEmpty(previousTag))
                        {
                            WallQuery owner = null;
                            double ownerDist = double.MaxValue;
                            foreach (var lb in usedLabels)
                            {
                                if (lb.TypeName != previousTag) continue;
                                double d = DistanceToSegment(lb, work[i]);
                                if (d < ownerDist) { ownerDist = d; owner = lb; }
                            }
                            // The displaced tag only moves to a segment that has a label within
                            // range. The owner must be in labelToIdx, not just in usedLabels.
                            if (owner != null && labelToIdx.TryGetValue(owner, out int ownerIdx) && ownerIdx != i
                                && string.IsNullOrEmpty(work[ownerIdx].NameFilter) && !fixedSegments.Contains(work[ownerIdx]))
                            {
                                work[ownerIdx].NameFilter = previousTag;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ignores Z. It checks that p1–p2 is parallel to start–end within 1°, that both points lie
        /// within tolerance of that axis, and that both fall along its length extended by tolerance
        /// at each end. tolerance uses the same units as the XYZ values.
        /// </summary>
        private static bool IsInSegmentCorridor(XYZ start, XYZ end, XYZ p1, XYZ p2, double tolerance)
        {
            XYZ axis = new XYZ(end.X - start.X, end.Y - start.Y, 0.0);
            double axisLen = axis.GetLength();
            if (axisLen < 1e-9) return false;
            XYZ dir = axis / axisLen;

            XYZ other = new XYZ(p2.X - p1.X, p2.Y - p1.Y, 0.0);
            double otherLen = other.GetLength();
            if (otherLen < 1e-9 || Math.Abs(dir.X * other.Y - dir.Y * other.X) / otherLen > Math.Sin(Math.PI / 180.0)) return false;

            Func<XYZ, double> along = p => (p.X - start.X) * dir.X + (p.Y - start.Y) * dir.Y;
            Func<XYZ, double> offset = p => Math.Abs(-(p.X - start.X) * dir.Y + (p.Y - start.Y) * dir.X);
            if (offset(p1) > tolerance || offset(p2) > tolerance) return false;

            double a1 = along(p1);
            double a2 = along(p2);
            return Math.Min(a1, a2) >= -tolerance && Math.Max(a1, a2) <= axisLen + tolerance;
        }

        /// <summary>
        /// Merges pieces that share the same non-null existing wall id, are parallel within a
        /// tolerance clamped to 0.5–2°, lie within GetLabelClearance of each other's line, and are
        /// no farther apart than GetMaxJoinGap along it. IsGapBlocked must also accept the gap.
        /// Works on a copy of the list, so panel itself keeps its items.
        /// </summary>
        private List<WallSegment> Analyze(List<WallSegment> panel, Func<WallSegment, ElementId> extractExistingWall)
        {
            double linAng = Math.Max(0.5, Math.Min(AngleToleranceDeg, 2.0));
            double threshold = Math.Sin(linAng * Math.PI / 180.0);

            var existingIds = panel.Select(extractExistingWall).ToList();
            // existingIds and mline stay index-aligned, which is why both are trimmed together on
            // each merge.
            var mline       = panel.ToList();

            bool changed = true;
            while (changed)
            {
                changed = false;
                // The !changed condition ends the pass after the first merge, so every scan
                // restarts against the updated list.
                for (int i = 0; i < mline.Count && !changed; i++)
                {
                    if (existingIds[i] == null) continue;
                    var lineI = mline[i];
                    double lenI = Math.Sqrt((lineI.X2 - lineI.X1) * (lineI.X2 - lineI.X1) + (lineI.Y2 - lineI.Y1) * (lineI.Y2 - lineI.Y1));
                    if (lenI < 1e-9) continue;

                    double capI  = GetLabelClearance(lineI);
                    double extI  = GetMaxJoinGap(lineI);
                    double dxI   = (lineI.X2 - lineI.X1) / lenI;
                    double dyI   = (lineI.Y2 - lineI.Y1) / lenI;

                    for (int j = i + 1; j < mline.Count; j++)
                    {
                        if (existingIds[j] == null) continue;
                        if (existingIds[j] != existingIds[i]) continue;
                        var lineJ = mline[j];
                        double lenJ = Math.Sqrt((lineJ.X2 - lineJ.X1) * (lineJ.X2 - lineJ.X1) + (lineJ.Y2 - lineJ.Y1) * (lineJ.Y2 - lineJ.Y1));
                        if (lenJ < 1e-9) continue;
                        if (Math.Abs(dxI * (lineJ.Y2 - lineJ.Y1) / lenJ - dyI * (lineJ.X2 - lineJ.X1) / lenJ) > threshold) continue;

                        double perpJ1 = -(lineJ.X1 - lineI.X1) * dyI + (lineJ.Y1 - lineI.Y1) * dxI;
                        double perpJ2 = -(lineJ.X2 - lineI.X1) * dyI + (lineJ.Y2 - lineI.Y1) * dxI;
                        if (Math.Abs(perpJ1) > capI || Math.Abs(perpJ2) > capI) continue;

                        double projJ1 = (lineJ.X1 - lineI.X1) * dxI + (lineJ.Y1 - lineI.Y1) * dyI;
                        double projJ2 = (lineJ.X2 - lineI.X1) * dxI + (lineJ.Y2 - lineI.Y1) * dyI;
                        double jMin = Math.Min(projJ1, projJ2);
                        double jMax = Math.Max(projJ1, projJ2);
                        if (jMin > lenI + extI || jMax < -extI) continue;
                        // Example: lineI spans 0..1000 and lineJ projects to 1100..1800, so jGap
                        // is 100. If accepted, the merged line spans 0..1800.
                        double jGap = jMin > lenI ? jMin - lenI : (jMax < 0 ? -jMax : 0);
                        if (!IsGapBlocked(lineI, lineJ, mline, jGap)) continue;

                        double mergeStart = Math.Min(0.0, jMin);
                        double mergeEnd   = Math.Max(lenI, jMax);

                        // The merged segment lies on lineI's axis, so any small sideways offset of
                        // lineJ is dropped. lineI's thickness and tag take priority, and the
                        // result is active only if both parts were.
                        mline[i] = new WallSegment
                        {
                            X1 = lineI.X1 + dxI * mergeStart, Y1 = lineI.Y1 + dyI * mergeStart,
                            X2 = lineI.X1 + dxI * mergeEnd,   Y2 = lineI.Y1 + dyI * mergeEnd,
                            Thickness = lineI.Thickness,
                            NameFilter = lineI.NameFilter ?? lineJ.NameFilter,
                            IsActive = lineI.IsActive && lineJ.IsActive
                        };
                        existingIds.RemoveAt(j);
                        mline.RemoveAt(j);
                        changed = true;
                        break;
                    }
                }
            }

            return mline;
        }

        /// <summary>
        /// True when second's projection onto first's axis overlaps the open range 0..Len. Segments
        /// that merely touch at an end return false.
        /// </summary>
        private static bool OverlapsAlongDirection(LineSegment first, LineSegment second)
        {
            var (dX, dY) = first.Dir;
            double s1 = (second.X1 - first.X1) * dX + (second.Y1 - first.Y1) * dY;
            double s2 = (second.X2 - first.X1) * dX + (second.Y2 - first.Y1) * dY;
            return Math.Max(s1, s2) > 0 && Math.Min(s1, s2) < first.Len;
        }

        /// <summary>
        /// Reports whether a third parallel line lies strictly between parallel lines A and B and
        /// runs across the span they share. The two offsets come from ProjectOnDirection along A's
        /// normal, and 1-unit margins keep lines that sit on A, on B or at the span edges from
        /// counting.
        /// </summary>
        private bool IsSpanBlocked(List<LineSegment> lines, int idxA, int idxB, double angleTol, List<double> thicknesses, double thicknessTol)
        {
            LineSegment lineA = lines[idxA];
            LineSegment lineB = lines[idxB];
            var (dX, dY) = lineA.Dir;
            Direction2D normal = default;
            normal.X = -dY;
            normal.Y = dX;

            double offA = ProjectOnDirection(lineA, ref normal);
            double offB = ProjectOnDirection(lineB, ref normal);
            double lo = Math.Min(offA, offB);
            double hi = Math.Max(offA, offB);
            bool checkThickness = thicknesses != null && thicknesses.Count > 0;

            double s1 = (lineB.X1 - lineA.X1) * dX + (lineB.Y1 - lineA.Y1) * dY;
            double s2 = (lineB.X2 - lineA.X1) * dX + (lineB.Y2 - lineA.Y1) * dY;
            if (s1 > s2)
            {
                double tmp = s1;
                s1 = s2;
                s2 = tmp;
            }
            double spanStart = Math.Max(0.0, s1);
            double spanEnd = Math.Min(lineA.Len, s2);
            // If B's projection shares less than 1 unit of A's length, there is no span to block.
            if (spanEnd - spanStart < 1.0) return false;

            for (int i = 0; i < lines.Count; i++)
            {
                if (i == idxA || i == idxB) continue;
                LineSegment other = lines[i];
                if (!AreParallel(lineA, other, angleTol)) continue;

                double offO = ProjectOnDirection(other, ref normal);
                if (offO <= lo + 1.0 || offO >= hi - 1.0) continue;

                double o1 = (other.X1 - lineA.X1) * dX + (other.Y1 - lineA.Y1) * dY;
                double o2 = (other.X2 - lineA.X1) * dX + (other.Y2 - lineA.Y1) * dY;
                if (Math.Max(o1, o2) <= spanStart + 1.0 || Math.Min(o1, o2) >= spanEnd - 1.0) continue;

                // With a thickness list, the middle line only blocks when its distance to A or to
                // B is within tolerance of a listed thickness. Example: A at 0, B at 400, middle
                // at 200 and thicknesses [200] gives gapA = 200, which matches.
                if (checkThickness)
                {
                    double gapA = Math.Abs(offO - offA);
                    double gapB = Math.Abs(offB - offO);
                    bool matchA = thicknesses.Min(t => Math.Abs(t - gapA)) <= thicknessTol + 0.01;
                    bool matchB = thicknesses.Min(t => Math.Abs(t - gapB)) <= thicknessTol + 0.01;
                    if (!matchA && !matchB) continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the unused anchor nearest to the segment itself, projecting each one with clamping
        /// onto the segment. Returns null for a zero-length segment or when the best distance
        /// exceeds maxDist + 0.01.
        /// </summary>
        private static WallQuery FindNearestAnchorOnSegment(WallSegment segment, List<WallQuery> anchors, HashSet<WallQuery> used, double maxDist)
        {
            double dx = segment.X2 - segment.X1;
            double dy = segment.Y2 - segment.Y1;
            double lenSq = dx * dx + dy * dy;
            if (lenSq < 1e-12) return null;

            WallQuery best = null;
            double bestDist = double.MaxValue;
            foreach (var anchor in anchors)
            {
                if (used.Contains(anchor)) continue;
                double t = ((anchor.OriginX - segment.X1) * dx + (anchor.OriginY - segment.Y1) * dy) / lenSq;
                if (t < 0) t = 0;
                else if (t > 1) t = 1;
                double projX = segment.X1 + t * dx;
                double projY = segment.Y1 + t * dy;
                double ox = anchor.OriginX - projX;
                double oy = anchor.OriginY - projY;
                double dist = Math.Sqrt(ox * ox + oy * oy);
                if (dist < bestDist) { bestDist = dist; best = anchor; }
            }
            if (bestDist > maxDist + 0.01) return null;
            return best;
        }

        /// <summary>
        /// Lines are handled in index order, so earlier lines claim the nearby labels first. Each
        /// skip reason adds to its own count, and a skipped line claims no label.
        /// </summary>
        private List<WallSegment> BuildLeaderLines(List<LineSegment> lines, HashSet<int> skipIndices, List<LineSegment> refLines, List<WallQuery> labels, HashSet<WallQuery> usedLabels, List<WallTypeItem> wallTypes, Dictionary<string, int> counts)
        {
            var result = new List<WallSegment>();
            double angleTolRad = AngleToleranceDeg * Math.PI / 180.0;

            for (int i = 0; i < lines.Count; i++)
            {
                if (skipIndices.Contains(i)) continue;
                var origin = lines[i];

                if (origin.Len < 100)
                {
                    IncrementCount(counts, Lang.T(string.Concat(ProjUnits.LenMm(100.0, true), " 미만의 단선 발견됨. 이번 벽은 건너뜁니다."), string.Concat("Skipping a centerline shorter than ", ProjUnits.LenMm(100.0, true))));
                    continue;
                }

                var probe = new WallSegment
                {
                    X1 = origin.X1, Y1 = origin.Y1,
                    X2 = origin.X2, Y2 = origin.Y2
                };
                // The search passes over labels already in usedLabels, whether they were claimed
                // earlier in this loop or by the caller.
                WallQuery matchedLabel = FindNearestAnchorOnSegment(probe, labels, usedLabels, MaxLabelDistanceMm);
                if (matchedLabel == null)
                {
                    IncrementCount(counts, Lang.T("지시선 범위 내 지시선을 찾지 못함. 이번 벽은 건너뜁니다.", "No leader found within range. Skipping this wall."));
                    continue;
                }

                // The wall type is found by exact DisplayName equality with the label text. The
                // first matching entry wins.
                WallType wallType = wallTypes.FirstOrDefault(t => t.DisplayName == matchedLabel.TypeName)?.RevitType;
                if (wallType == null)
                {
                    IncrementCount(counts, Lang.T(string.Concat("단선의 가중치가 없습니다(", matchedLabel.TypeName, "). UI의 예시 문구에 가중치를 추가해주세요. 이번 벽은 건너뜁니다."), string.Concat("Weight not found for line (", matchedLabel.TypeName, "). Add weight to the example text. Skipping this wall.")));
                    continue;
                }

                // Converts the width from feet to whole millimetres. A type without a usable width
                // rounds to 0 and is rejected.
                double widthMm = Math.Round(wallType.Width * 304.8);
                if (widthMm <= 0)
                {
                    IncrementCount(counts, Lang.T("벽의 두께를 계산할 수 없습니다. 이번 벽은 건너뜁니다.", "Could not calculate wall thickness. Skipping this wall."));
                    continue;
                }

                var (dX, dY) = origin.Dir;
                var perpX = -dY;
                var perpY = dX;
                double midX = (origin.X1 + origin.X2) / 2.0;
                double midY = (origin.Y1 + origin.Y2) / 2.0;

                // A return of MaxValue means SnapNearest found no reference line. Otherwise refW
                // must equal the type width within tolerance, and the sign of signedOffset chooses
                // the side.
                double refW = SnapNearest(refLines, midX, midY, perpX, perpY, angleTolRad, out double signedOffset);

                if (refW == double.MaxValue)
                {
                    IncrementCount(counts, Lang.T(string.Concat(ProjUnits.LenMm(SingleLineMaxRefMm, true), " 이하의 단선이 없습니다. 이번 벽은 건너뜁니다."), string.Concat("No line found within ", ProjUnits.LenMm(SingleLineMaxRefMm, true))));
                    continue;
                }

                if (Math.Abs(refW - widthMm) > ThicknessToleranceMm + 0.01)
                {
                    IncrementCount(counts, Lang.T(string.Concat("지시선 두께(", ProjUnits.LenMm(refW, true), ")와 벽 두께가 다릅니다. 벽 두께=", ProjUnits.LenMm(widthMm, true)), string.Concat("Diff thk: leader=", ProjUnits.LenMm(refW, true), " wall=", ProjUnits.LenMm(widthMm, true))));
                    continue;
                }

                double side = Math.Sign(signedOffset);
                // An offset of exactly zero gives sign 0, which would leave the line unshifted. It
                // falls back to the positive normal side.
                if (side == 0) side = 1.0;
                // Example: width 200 and side -1 give -100, shifting both ends 100 along the
                // negative of the left normal (-dY, dX).
                double offset = (widthMm / 2.0) * side;

                result.Add(new WallSegment
                {
                    X1 = origin.X1 + perpX * offset,
                    Y1 = origin.Y1 + perpY * offset,
                    X2 = origin.X2 + perpX * offset,
                    Y2 = origin.Y2 + perpY * offset,
                    Thickness = widthMm,
                    NameFilter = matchedLabel.TypeName,
                    IsActive = true
                });
                // Claiming the label here prevents later lines from using the same label.
                usedLabels.Add(matchedLabel);
            }
            return result;
        }

        /// <summary>
        /// Reads the width in Revit's internal feet, returning 0 if the property throws, so callers
        /// can treat 0 as unknown.
        /// </summary>
        private static double GetWallWidth(Wall wall)
        {
            try
            {
                return wall.Width;
            }
            catch
            {
                return 0.0;
            }
        }
    }
}

/*
 * Supplies small helper objects for TypeMakerHandler. Most of them store one or two reference
 * values, such as an anchor segment, a Scale or a pair of tolerances, in public fields. Their
 * methods are then passed as predicates, sort keys or projections to LINQ queries over CadSegment
 * lists, double arrays and Revit elements. Callers must fill those fields before passing a method
 * group such as DistanceFromTarget to OrderBy or Where, because the methods read them without null
 * checks. Several filters reach a larger context such as BuildContext or LabelRange through Owner,
 * Parent or Analyzer, and that context's Scale sets every distance threshold. PolylineGraph and
 * DisjointSetIndex run a union-find over parent arrays, and TextTokenizer lazily yields the
 * trimmed, non-empty parts of a cleaned string.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUANOVIO.AutoStructure
{
    public partial class TypeMakerHandler : IExternalEventHandler
    {
        /// <summary>
        /// The explicit values 0, 1 and 2 keep each member's integer value fixed, even when the
        /// members are reordered or cast to int.
        /// </summary>
        private enum ExistingTypeAction
        {
            Primary = 0,
            Secondary = 1,
            Tertiary = 2
        }

        private static class FileChecks
        {
            /// <summary>
            /// A static delegate shared by every caller; it stays null until assigned, so invoking
            /// it before then throws NullReferenceException.
            /// </summary>
            public static Func<string, bool> NameTest;
        }

        private sealed partial class CandidateFinder
        {
            /// <summary>
            /// Returns the member of Candidates2 whose Area is closest to the segment's Area. First
            /// throws InvalidOperationException when Candidates2 is empty, and OrderBy is stable,
            /// so equal distances keep list order. Example: Areas 3, 7 and 10 against a target Area
            /// of 8 give distances 5, 1 and 2, so the segment with Area 7 is returned.
            /// </summary>
            internal CadSegment Nearest(CadSegment segment)
            {
                VerticalDistanceSorter sorter = new VerticalDistanceSorter();
                sorter.Target = segment;
                return Candidates2.OrderBy(sorter.DistanceFromTarget).First();
            }

            /// <summary>
            /// Expects at least three entries. It is true when the reference Area lies in
            /// [range[1], range[2]] widened by Tolerance on both sides and range[0] is below the
            /// reference Perimeter by more than Tolerance. Example: with Tolerance 0.5, reference
            /// Area 10 and Perimeter 20, {18, 9.8, 12} passes but {19.6, 9.8, 12} fails on index 0.
            /// </summary>
            internal bool Overlaps(double[] range)
            {
                return range[1] <= Context.ReferenceItem.Area + Tolerance && range[2] >= Context.ReferenceItem.Area - Tolerance && range[0] < Context.ReferenceItem.Perimeter - Tolerance;
            }

            internal bool IsBeyondLimit(CadSegment segment)
            {
                // Strict, and shifted by Tolerance: a Perimeter within Tolerance of the reference
                // Perimeter does not count as beyond it.
                return segment.Perimeter < Context.ReferenceItem.Perimeter - Tolerance;
            }

            internal bool IsMatch(CadSegment segment)
            {
                // All four tests must pass, in this order. KeySelector must return the very object
                // held as the reference item, compared by reference rather than Equals. TypeName
                // must have at most 30 characters and match both resource regex patterns.
                // Short-circuiting means the regexes run only for segments that pass the first two
                // tests, and a null TypeName throws at Length.
                return (object)KeySelector(segment) == (object)Context.ReferenceItem && segment.TypeName.Length <= 30 && System.Text.RegularExpressions.Regex.IsMatch(segment.TypeName, Resources.Strings.cMU()) && System.Text.RegularExpressions.Regex.IsMatch(segment.TypeName, Resources.Strings.cMu());
            }
        }

        private sealed class AnchorDistance
        {
            public CadSegment Anchor;

            /// <summary>
            /// Sort key: the absolute Perimeter difference from Anchor, which must be set first.
            /// </summary>
            internal double DistanceToAnchor(CadSegment segment)
            {
                return Math.Abs(segment.Perimeter - Anchor.Perimeter);
            }
        }

        private sealed class NameSetFilter
        {
            public string[] Names;

            internal bool IsInNames(CadSegment segment)
            {
                // TypeName goes through SimplifyKey before the lookup, so Names must hold keys in
                // that simplified form; Contains on the array compares with ordinal string
                // equality.
                return Names.Contains(SimplifyKey(segment.TypeName));
            }
        }

        private sealed class VerticalDistanceSorter
        {
            public CadSegment Target;

            internal double DistanceFromTarget(CadSegment segment)
            {
                // The same absolute-difference key as AnchorDistance, but on Area instead of
                // Perimeter; Nearest sorts with it.
                return Math.Abs(segment.Area - Target.Area);
            }
        }

        /// <summary>
        /// Ties a pivot segment to the CandidateFinder whose ResultItems and KeySelector LabelRange
        /// reaches through Owner.
        /// </summary>
        private sealed class PairingContext
        {
            public CadSegment Pivot;

            public CandidateFinder Owner;

            /// <summary>
            /// IsAbove and IsBelow are both strict, so a value equal to Pivot.Perimeter satisfies
            /// neither.
            /// </summary>
            internal bool IsAbove(double value)
            {
                return value > Pivot.Perimeter;
            }

            internal bool IsBelow(double value)
            {
                return value < Pivot.Perimeter;
            }
        }

        /// <summary>
        /// Combines an open Perimeter window (MinX, MaxX), a list of labelled Items and selectors
        /// that turn segments into strings. Its methods group results inside the window and label
        /// segments from the Item nearest by Perimeter.
        /// </summary>
        private sealed class LabelRange
        {
            public double MaxX;

            public double MinX;

            public Func<CadSegment, string> LabelSelector;

            public List<CadSegment> Items;

            public Func<CadSegment, string> TextSelector;

            public PairingContext Filter;

            public Func<CadSegment, KeyValuePair<CadSegment, string>> PairSelector;

            /// <summary>
            /// Binds a RangeMatchFilter to this window and the given segment. It keeps the owner's
            /// ResultItems that lie strictly inside (MinX, MaxX) and whose key is that same segment
            /// object. A null segment returns an empty list without filtering.
            /// </summary>
            internal List<CadSegment> FindItemsInRange(CadSegment segment)
            {
                RangeMatchFilter matchFilter = new RangeMatchFilter();
                matchFilter.Parent = this;
                matchFilter.Item = segment;
                if (matchFilter.Item != null)
                {
                    return Filter.Owner.ResultItems.Where(matchFilter.IsInRangeAndSame).ToList();
                }
                return new List<CadSegment>();
            }

            internal string ResolveLabel(CadSegment segment)
            {
                TargetXDistance distance = new TargetXDistance();
                distance.Target = segment;
                // With no Items, FirstOrDefault yields null and LabelSelector receives null, so
                // the selector must accept it.
                return LabelSelector(Items.OrderBy(distance.XDistance).FirstOrDefault());
            }

            /// <summary>
            /// Works in two modes. When either list is empty, each source is paired with its own
            /// TextSelector text, and an empty sources list gives an empty result. Otherwise each
            /// Item is paired with the source nearest by Perimeter and labelled by LabelSelector
            /// applied to that Item, giving one entry per Item; one source may appear in several
            /// entries.
            /// </summary>
            internal List<KeyValuePair<CadSegment, string>> BuildLabelPairs(List<CadSegment> sources)
            {
                NearestPairer pairer = new NearestPairer();
                pairer.Owner = this;
                pairer.Source = sources;
                if (Items.Count <= 0 || pairer.Source.Count <= 0)
                {
                    // The first use builds PairSelector from MakePair and stores it in the field,
                    // so later calls reuse that delegate, or one the caller assigned earlier.
                    return pairer.Source.Select(PairSelector ?? (PairSelector = MakePair)).ToList();
                }
                return Items.Select(pairer.NearestPair).ToList();
            }

            internal KeyValuePair<CadSegment, string> MakePair(CadSegment segment)
            {
                return new KeyValuePair<CadSegment, string>(segment, TextSelector(segment));
            }
        }

        private sealed class RangeMatchFilter
        {
            public CadSegment Item;

            public LabelRange Parent;

            internal bool IsInRangeAndSame(CadSegment segment)
            {
                // Both bounds are exclusive: with MinX 2 and MaxX 8, Perimeters 2 and 8 are
                // rejected and 5 is kept. The key comparison is by reference identity.
                return segment.Perimeter < Parent.MaxX && segment.Perimeter > Parent.MinX && (object)Parent.Filter.Owner.KeySelector(segment) == (object)Item;
            }
        }

        private sealed class TargetXDistance
        {
            public CadSegment Target;

            internal double XDistance(CadSegment segment)
            {
                // Absolute Perimeter difference from Target; ResolveLabel sorts Items by it.
                return Math.Abs(segment.Perimeter - Target.Perimeter);
            }
        }

        private sealed class NearestPairer
        {
            public List<CadSegment> Source;

            public LabelRange Owner;

            /// <summary>
            /// Picks the source closest to the given Item by Perimeter and pairs it with the Item's
            /// own label. First throws on an empty Source, and BuildLabelPairs takes its other
            /// branch before that can happen.
            /// </summary>
            internal KeyValuePair<CadSegment, string> NearestPair(CadSegment segment)
            {
                ItemXDistance distance = new ItemXDistance();
                distance.Item = segment;
                return new KeyValuePair<CadSegment, string>(Source.OrderBy(distance.XDistanceFromItem).First(), Owner.LabelSelector(distance.Item));
            }
        }

        private sealed class ItemXDistance
        {
            public CadSegment Item;

            internal double XDistanceFromItem(CadSegment segment)
            {
                return Math.Abs(segment.Perimeter - Item.Perimeter);
            }
        }

        /// <summary>
        /// Holds shared state for matching segments against each other, with every distance
        /// threshold expressed as a multiple of Scale. The delegate fields are supplied by the
        /// caller, and several of them are invoked by the methods below.
        /// </summary>
        private sealed class BuildContext
        {
            public double Scale;

            /// <summary>
            /// Each entry is read as {position, low, high}: a fixed Perimeter coordinate and the
            /// Area interval it spans, as CrossesSegment uses them.
            /// </summary>
            public List<double[]> Segments;

            /// <summary>
            /// Maps a candidate to an Area interval {from, to}; every candidate that reaches
            /// AlignmentFilter's interval test must be a key, or the indexer throws
            /// KeyNotFoundException.
            /// </summary>
            public Dictionary<CadSegment, double[]> Ranges;

            public List<CadSegment> Candidates3;

            public Func<CadSegment, CadSegment, bool> Conflicts;

            public Func<CadSegment, CadSegment> PrimarySelector;

            public Func<CadSegment, CadSegment> FallbackSelector;

            public List<string> Labels;

            public List<CadSegment> Pool;

            /// <summary>
            /// Every segment given to HasNoNeighbors or ConnectedFilter must be a key here.
            /// </summary>
            public Dictionary<CadSegment, List<CadSegment>> Adjacency;

            public Func<LabelSource, string> Prefixer;

            public bool UseSuffix;

            public Func<CadSegment, bool> Predicate;

            public Func<LabelSource, string> Namer;

            internal bool IsLongEnough(double value)
            {
                // Strict: with Scale 100, a value of 30 fails and 30.01 passes.
                return value > Scale * 0.3;
            }

            internal bool IsWideEnough(double[] range)
            {
                // Inclusive test on the span range[2] - range[1]; with Scale 10 the span must be
                // at least 15.
                return range[2] - range[1] >= Scale * 1.5;
            }

            /// <summary>
            /// Treats each segment as the point (Area, Perimeter) and joins the two points with a
            /// straight line. It reports whether any entry of Segments crosses that join strictly
            /// between its ends, using a tolerance of 0.5% of Scale.
            /// </summary>
            internal bool CrossesSegment(CadSegment first, CadSegment second)
            {
                double low = Math.Min(first.Perimeter, second.Perimeter);
                double high = Math.Max(first.Perimeter, second.Perimeter);
                double tolerance = Scale * 0.005;
                // Pairs whose Perimeters differ by less than twice the tolerance never count as
                // crossed. With a positive Scale, this also keeps the later division by the
                // Perimeter difference away from zero.
                if (high - low < tolerance * 2.0)
                {
                    return false;
                }
                foreach (double[] line in Segments)
                {
                    // Lines within tolerance of either end are skipped, so only lines inside the
                    // Perimeter span are tested.
                    if (!(line[0] <= low + tolerance) && !(line[0] >= high - tolerance))
                    {
                        // Interpolates Area at the line's position. Example: first (Area 0,
                        // Perimeter 0) and second (Area 10, Perimeter 20) with a line at 5 give 0
                        // + 10 * 5 / 20 = 2.5. With Scale 100, the tolerance is 0.5, so a line
                        // spanning Area 2 to 3 counts as crossed.
                        double crossing = first.Area + (second.Area - first.Area) * (line[0] - first.Perimeter) / (second.Perimeter - first.Perimeter);
                        if (crossing >= line[1] - tolerance && crossing <= line[2] + tolerance)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Keeps Candidates3 members whose Perimeter lies from 0.15·Scale below to 0.9·Scale
            /// above the segment's, and whose Ranges interval holds the segment's Area (start
            /// inclusive, end exclusive). It returns the one with the smallest signed Perimeter
            /// offset, or null when none qualifies.
            /// </summary>
            internal CadSegment FindBestMatch(CadSegment segment)
            {
                AlignmentFilter filter = new AlignmentFilter();
                filter.Analyzer = this;
                filter.Anchor = segment;
                // An empty Ranges map returns null at once, before any candidate is tested.
                if (Ranges.Count == 0)
                {
                    return null;
                }
                return Candidates3.Where(filter.IsAlignedCandidate).OrderBy(filter.OffsetFromAnchor).FirstOrDefault();
            }

            /// <summary>
            /// Scores each candidate by Distance from the segment plus penalties and returns the
            /// lowest-scoring one, unless that score exceeds 6·Scale.
            /// </summary>
            internal CadSegment FindNearestPartner(CadSegment segment)
            {
                ConflictFilter filter = new ConflictFilter();
                filter.Analyzer = this;
                filter.Start = segment;
                CadSegment best = null;
                double bestScore = double.MaxValue;
                List<CadSegment> pool = Candidates3.Where(filter.IsNotBlocked).ToList();
                // When Conflicts blocks every candidate, all of Candidates3 is scored instead, so
                // conflicts alone cannot empty the pool.
                if (pool.Count == 0)
                {
                    pool = Candidates3;
                }
                foreach (CadSegment candidate in pool)
                {
                    double score = Distance(filter.Start.Area, filter.Start.Perimeter, candidate.Area, candidate.Perimeter);
                    // Two penalties apply. An Area more than 0.3·Scale above the start's, or a
                    // Perimeter more than 0.15·Scale below the start's, each adds three times its
                    // excess. Example: with Scale 10, start (Area 0, Perimeter 10) and candidate
                    // (Area 5, Perimeter 10), the horizontal excess is 5 - 3 = 2, which adds 6 to
                    // the score.
                    double horizontalExcess = candidate.Area - filter.Start.Area - Scale * 0.3;
                    double verticalExcess = filter.Start.Perimeter - candidate.Perimeter - Scale * 0.15;
                    if (horizontalExcess > 0.0)
                    {
                        score += horizontalExcess * 3.0;
                    }
                    if (verticalExcess > 0.0)
                    {
                        score += verticalExcess * 3.0;
                    }
                    // The strict comparison keeps the earliest of equal scores.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = candidate;
                    }
                }
                // A best score of exactly 6·Scale is still accepted. An empty Candidates3 leaves
                // best null and returns null.
                if (best != null && !(bestScore > Scale * 6.0))
                {
                    return best;
                }
                return null;
            }

            internal CadSegment SelectFallback(CadSegment segment)
            {
                // FallbackSelector runs only when PrimarySelector returns null; if both return
                // null, the result is null.
                return PrimarySelector(segment) ?? FallbackSelector(segment);
            }

            /// <summary>
            /// Returns null when Labels is empty and Labels[0] when it holds exactly one entry.
            /// With two or more, the result comes from Pool instead. It picks the Pool segment
            /// inside the anchor band with the highest ItemArea key, breaking ties by the smallest
            /// Perimeter offset. If no segment is in the band, it uses the Pool segment nearest by
            /// Distance, which throws when Pool is empty. The chosen segment's TypeName is then
            /// normalized.
            /// </summary>
            internal string LabelFor(CadSegment segment)
            {
                AnchorBandFilter filter = new AnchorBandFilter();
                filter.Analyzer = this;
                filter.Anchor = segment;
                if (Labels.Count == 0)
                {
                    return null;
                }
                if (Labels.Count == 1)
                {
                    return Labels[0];
                }
                return NormalizeLabel((Pool.Where(filter.IsAboveAnchorBand).OrderByDescending(DelegateCache.Instance.ItemArea).ThenBy(filter.HorizontalOffset).FirstOrDefault() ?? Pool.OrderBy(filter.DistanceFromAnchor).First()).TypeName);
            }

            internal bool HasNoNeighbors(CadSegment segment)
            {
                // The indexer throws KeyNotFoundException for a segment that is not in Adjacency.
                return Adjacency[segment].Count == 0;
            }

            internal string BuildName2(LabelSource source)
            {
                // Concatenates the Prefixer result, a resource string, and then either the
                // source's Name or another resource string, chosen by UseSuffix.
                return Prefixer(source) + Resources.Strings.gS() + (UseSuffix ? source.Name : Resources.Strings.p());
            }
        }

        /// <summary>
        /// Tolerance pair for BoundsOverlapFilter: Upper limits the difference between starts, and
        /// Lower loosens the end check.
        /// </summary>
        private sealed class ClusterBounds
        {
            public double Upper;

            public double Lower;
        }

        private sealed class BoundsOverlapFilter
        {
            public double[] Bounds;

            public ClusterBounds Tolerances;

            internal bool WithinTolerance(double[] range)
            {
                // The starts range[0] and Bounds[0] may differ by at most Upper, and Bounds[1] may
                // exceed range[2] by at most Lower. Example: with Bounds {5, 12}, Upper 1 and
                // Lower 2, range {5.5, 0, 10} passes and range {5.5, 0, 9} fails.
                return Math.Abs(range[0] - Bounds[0]) <= Tolerances.Upper && Bounds[1] <= range[2] + Tolerances.Lower;
            }
        }

        private sealed class ProximityFilter
        {
            public CadSegment Reference;

            public BuildContext Analyzer;

            internal bool IsNearReference(CadSegment segment)
            {
                // Keeps segments close to Reference in Perimeter (within 0.1·Scale, inclusive) but
                // apart in Area (by more than 0.05·Scale). With a non-negative Scale, Reference
                // itself fails the second test.
                return Math.Abs(segment.Perimeter - Reference.Perimeter) <= Analyzer.Scale * 0.1 && Math.Abs(segment.Area - Reference.Area) > Analyzer.Scale * 0.05;
            }

            internal bool IsLeftOfReference(double value)
            {
                // IsLeftOfReference and IsRightOfReference are strict, so a value equal to
                // Reference.Area passes neither.
                return value < Reference.Area;
            }

            internal bool IsRightOfReference(double value)
            {
                return value > Reference.Area;
            }
        }

        private sealed class AlignmentFilter
        {
            public CadSegment Anchor;

            public BuildContext Analyzer;

            internal bool IsAlignedCandidate(CadSegment segment)
            {
                // The Perimeter window is checked first, so Ranges is indexed only for candidates
                // that fall inside it.
                return segment.Perimeter - Anchor.Perimeter >= -Analyzer.Scale * 0.15 && segment.Perimeter - Anchor.Perimeter <= Analyzer.Scale * 0.9 && Anchor.Area >= Analyzer.Ranges[segment][0] && Anchor.Area < Analyzer.Ranges[segment][1];
            }

            internal double OffsetFromAnchor(CadSegment segment)
            {
                // The offset is signed, so a candidate slightly below the anchor sorts ahead of
                // every candidate above it.
                return segment.Perimeter - Anchor.Perimeter;
            }
        }

        private sealed class ConflictFilter
        {
            public CadSegment Start;

            public BuildContext Analyzer;

            internal bool IsNotBlocked(CadSegment segment)
            {
                // Passes Start as the first argument to Conflicts, which matters if that delegate
                // is not symmetric.
                return !Analyzer.Conflicts(Start, segment);
            }
        }

        private sealed class AnchorBandFilter
        {
            public CadSegment Anchor;

            public BuildContext Analyzer;

            internal bool IsAboveAnchorBand(CadSegment segment)
            {
                // The band holds segments whose Perimeter is no more than 0.15·Scale below the
                // anchor's and whose Area is no more than 0.5·Scale above it.
                return segment.Perimeter >= Anchor.Perimeter - Analyzer.Scale * 0.15 && segment.Area <= Anchor.Area + Analyzer.Scale * 0.5;
            }

            internal double HorizontalOffset(CadSegment segment)
            {
                return segment.Perimeter - Anchor.Perimeter;
            }

            internal double DistanceFromAnchor(CadSegment segment)
            {
                return Distance(segment.Area, segment.Perimeter, Anchor.Area, Anchor.Perimeter);
            }
        }

        private sealed class ConnectedFilter
        {
            public CadSegment Reference;

            public BuildContext Analyzer;

            /// <summary>
            /// Excludes Reference by identity and keeps segments that have at least one Adjacency
            /// entry; each tested segment must be an Adjacency key.
            /// </summary>
            internal bool IsConnectedOther(CadSegment segment)
            {
                return (object)segment != (object)Reference && Analyzer.Adjacency[segment].Count > 0;
            }

            internal double DistanceToReference(CadSegment segment)
            {
                return Distance(segment.Area, segment.Perimeter, Reference.Area, Reference.Perimeter);
            }
        }

        private sealed class ItemContext
        {
            public List<double> Values;

            internal bool IsNotMinimum(double value)
            {
                // Values.Min() is recomputed on every call and throws on an empty list. Every
                // value equal to the minimum, duplicates included, is rejected.
                return value != Values.Min();
            }
        }

        private sealed class OriginDistance
        {
            public CadSegment Origin;

            internal double DistanceToOrigin(CadSegment segment)
            {
                return Distance(segment.Area, segment.Perimeter, Origin.Area, Origin.Perimeter);
            }
        }

        /// <summary>
        /// Parents, Segments and Elements share one index, so position i in each refers to the same
        /// item. Parents drives a union-find, and two of the Func fields, Transform and Neighbors,
        /// are filled lazily from this object's own methods.
        /// </summary>
        private sealed class PolylineGraph
        {
            public double Scale;

            public int[] Parents;

            public Func<int, int> FindRootFunc;

            public List<List<double[]>> Segments;

            public List<CadSegment> Elements;

            public Func<double[], double[]> Transform;

            public Func<int, List<double[]>> PrimaryGroups;

            public Func<int, List<double[]>> SecondaryGroups;

            public Func<int, List<double[]>> TertiaryGroups;

            public Func<int, List<double[]>> QuaternaryGroups;

            public Func<int, IEnumerable<double[]>> Neighbors;

            internal List<double[]> GetSegmentsOf(CadSegment segment)
            {
                // Each child point goes through Transform. On first use Transform defaults to
                // ScalePoint and is cached, but a Transform assigned earlier takes its place.
                return segment.Children.Select(Transform ?? (Transform = ScalePoint)).ToList();
            }

            internal double[] ScalePoint(double[] point)
            {
                // Keeps only the first two coordinates, each multiplied by Scale. Example: {2, 3,
                // 9} with Scale 0.5 gives {1, 1.5}.
                return new double[2]
                {
                    point[0] * Scale,
                    point[1] * Scale
                };
            }

            /// <summary>
            /// Union-find root lookup with path compression. A non-root entry is overwritten with
            /// the root that FindRootFunc returns for its parent. FindRootFunc must be set, for
            /// example to this method, so the lookup can continue to the root. Example: with
            /// Parents {0, 0, 1}, FindRootOf(2) returns 0 and sets Parents[2] to 0.
            /// </summary>
            internal int FindRootOf(int index)
            {
                if (Parents[index] != index)
                {
                    return Parents[index] = FindRootFunc(Parents[index]);
                }
                return index;
            }

            /// <summary>
            /// This accessor and the three after it each return the list object stored at that
            /// index, so changes made through the result also change Segments.
            /// </summary>
            internal List<double[]> SegmentsAt(int index)
            {
                return Segments[index];
            }

            internal List<double[]> SegmentsCopy(int index)
            {
                return Segments[index];
            }

            internal List<double[]> SegmentsView(int index)
            {
                return Segments[index];
            }

            internal List<double[]> SegmentsList(int index)
            {
                return Segments[index];
            }

            internal double ComputeExtent(List<int> indices)
            {
                // Gathers the points of all given indices through Neighbors, which defaults to
                // NeighborsOf, and multiplies the spreads (max minus min) of the two key pairs
                // from DelegateCache. Example: spreads of 4 and 3 give 12. An empty index list
                // makes Max throw.
                List<double[]> points = indices.SelectMany(Neighbors ?? (Neighbors = NeighborsOf)).ToList();
                return (points.Max(DelegateCache.Instance.RangeStartXTarget) - points.Min(DelegateCache.Instance.RangeStartXAlt)) * (points.Max(DelegateCache.Instance.RangeEndY) - points.Min(DelegateCache.Instance.RangeEndYAlt));
            }

            internal IEnumerable<double[]> NeighborsOf(int index)
            {
                return Segments[index];
            }

            internal IEnumerable<double[]> NeighborsView(int index)
            {
                return Segments[index];
            }

            internal bool HasGeometry(int index)
            {
                // GeometryHeight and GeometryOf rely on this returning true, and GeometryHeight
                // also needs Origin to have at least three entries.
                return Elements[index].Origin != null;
            }

            internal double GeometryHeight(int index)
            {
                return Elements[index].Origin[2];
            }

            internal double[] GeometryOf(int index)
            {
                return Elements[index].Origin;
            }

            internal List<double[]> SegmentsFor(int index)
            {
                return Segments[index];
            }
        }

        private sealed class MinDepthFilter
        {
            public double MinDepth;

            internal bool IsDeepEnough(BoundsRecord bounds)
            {
                // Inclusive: Length must reach 30% of MinDepth, for example at least 1.5 when
                // MinDepth is 5.
                return bounds.Length >= MinDepth * 0.3;
            }
        }

        private sealed class MinHeightFilter
        {
            public double MinHeight;

            internal bool IsTallEnough(double[] range)
            {
                // Only range[1] is read; it passes when it reaches 90% of MinHeight.
                return range[1] >= MinHeight * 0.9;
            }
        }

        private sealed class RotationFrame
        {
            public double Cos;

            public double Sin;

            internal double[] Rotate(double[] point)
            {
                // Applies the matrix [[Cos, Sin], [-Sin, Cos]]. With Cos = cos θ and Sin = sin θ,
                // this turns the point by −θ; for θ = 90°, {1, 0} becomes {0, −1}.
                return new double[2]
                {
                    point[0] * Cos + point[1] * Sin,
                    (0.0 - point[0]) * Sin + point[1] * Cos
                };
            }
        }

        private sealed class BandCandidate
        {
            public double Baseline;

            public double Band;

            public double XOrigin;

            public double CenterY;

            public double CenterX;

            public double Spread;

            public double Margin;

            internal bool IsWithinBand(double[] point)
            {
                // Only an upper limit is checked, so every point below Baseline passes however far
                // down it lies.
                return point[1] - Baseline <= Band;
            }

            internal double HeightAboveBaseline(double[] point)
            {
                return point[1] - Baseline;
            }

            internal double XFromOrigin(double[] point)
            {
                return point[0] - XOrigin;
            }

            internal bool IsBelowBand(double value)
            {
                // IsBelowBand and IsAboveBand are strict and symmetric around CenterY, so values
                // within Band of CenterY, inclusive, pass neither.
                return value < CenterY - Band;
            }

            internal bool IsAboveBand(double value)
            {
                return value > CenterY + Band;
            }

            internal bool IsNearCenter(double value)
            {
                // Compares against CenterX shifted left by Spread. Example: CenterX 10, Spread 3
                // and Margin 1 accept values from 6 to 8.
                return Math.Abs(value - (CenterX - Spread)) <= Margin;
            }
        }

        private sealed class EntryPlacement
        {
            public global::RevitBridge.Node<global::App.Geometry.LabelInfo,
                string,
                double?> Exclude;

            public double OriginX;

            public double OriginY;

            public double Radius;

            internal global::RevitBridge.Leg<BoundsRecord, double> Measure(BoundsRecord bounds)
            {
                // Pairs each record with its DistanceToSegment from (OriginX, OriginY), so the
                // distance is computed once before IsWithinRadius filters on it, inclusive of
                // Radius.
                return new global::RevitBridge.Leg<BoundsRecord,
                    double>(bounds, DistanceToSegment(OriginX, OriginY, bounds));
            }

            internal bool IsWithinRadius(global::RevitBridge.Leg<BoundsRecord,
                double> leg)
            {
                return leg.Dist <= Radius;
            }
        }

        private sealed class EndpointCandidate
        {
            public double[] Point;

            public double Range;

            public EntryPlacement Parent;

            internal bool IsNearbyExcluding(global::RevitBridge.Node<global::App.Geometry.LabelInfo, string, double?> node)
            {
                // Skips the node that is the same object as Parent.Exclude, then keeps nodes whose
                // label CenterPoint lies strictly closer than Range to Point.
                return (object)node != (object)Parent.Exclude && Distance(Point[0], Point[1], node.Value.CenterPoint.X, node.Value.CenterPoint.Y) < Range;
            }
        }

        private sealed class DisjointSetIndex
        {
            public int[] Parents;

            public Func<int, int> FindRootFunc;

            public List<double[][]> Groups;

            public Func<int, IEnumerable<double[]>> Neighbors;

            /// <summary>
            /// The same path-compressing root lookup as PolylineGraph.FindRootOf, run over this
            /// object's own Parents array.
            /// </summary>
            internal int FindRootId(int index)
            {
                if (Parents[index] != index)
                {
                    return Parents[index] = FindRootFunc(Parents[index]);
                }
                return index;
            }

            internal IEnumerable<double[]> GroupsOf(int index)
            {
                return Groups[index];
            }
        }

        private sealed class NameFilter
        {
            public string Name;

            public Document Document;

            internal bool MatchesWallTypeName(WallType wallType)
            {
                // The comparison is ordinal and ignores case, so names that differ only in letter
                // case match.
                return string.Equals(wallType.Name, Name, StringComparison.OrdinalIgnoreCase);
            }

            internal Element GetElementById(ElementId id)
            {
                return Document.GetElement(id);
            }

            internal bool MatchesElementName(Element element)
            {
                // A null element is reported as no match, so this can follow GetElementById in a
                // query without a separate null check.
                if (element != null)
                {
                    return string.Equals(element.Name, Name, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        private sealed class ParameterFinder
        {
            public FamilySymbol Symbol;

            /// <summary>
            /// Walks the symbol's parameters in enumeration order and returns the first that meets
            /// three tests: its definition name equals one of names ignoring case, it is writable,
            /// and it stores a double. Returns null when no parameter qualifies.
            /// </summary>
            internal Parameter FindWritableParameter(string[] names)
            {
                foreach (Parameter parameter in Symbol.Parameters)
                {
                    // A new matcher per parameter holds that parameter's name for the Any call.
                    ParameterNameMatcher matcher = new ParameterNameMatcher();
                    // A parameter without a Definition yields a null name and is skipped.
                    matcher.Name = parameter.Definition?.Name;
                    if (matcher.Name != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Double && names.Any(matcher.NameEquals))
                    {
                        return parameter;
                    }
                }
                return null;
            }
        }

        private sealed class ParameterNameMatcher
        {
            public string Name;

            internal bool NameEquals(string other)
            {
                return string.Equals(Name, other, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Enumerates the cleaned parts of Text. State is -2 before enumeration, 0 ready to start,
        /// 1 after yielding a part, and -1 while running or after finishing. Set Text first;
        /// GetEnumerator copies it into Input.
        /// </summary>
        private sealed class TextTokenizer : IEnumerable<string>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<string>, System.Collections.IEnumerator, IDisposable
        {
            private int State;

            private string Current;

            private int ThreadId;

            private string Input;

            public string Text;

            private string[] Parts;

            private int Index;

            [System.Diagnostics.DebuggerHidden]
            public TextTokenizer(int state)
            {
                State = state;
                ThreadId = Environment.CurrentManagedThreadId;
            }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Clears Parts and sets State to -2. A later MoveNext returns false, but
                // GetEnumerator on the same thread can restart this instance, because -2 is its
                // reuse state.
                Parts = null;
                State = -2;
            }

            bool System.Collections.IEnumerator.MoveNext()
            {
                switch (State)
                {
                    case 0:
                        {
                            State = -1;
                            // Null, empty or whitespace-only input yields nothing.
                            if (string.IsNullOrWhiteSpace(Input))
                            {
                                return false;
                            }
                            // One regex replacement and four plain replacements, all using
                            // resource strings, run in this order. The result is then split with
                            // another resource pattern.
                            string cleaned = System.Text.RegularExpressions.Regex.Replace(Input, Resources.Strings.cMV(), Resources.Strings.p());
                            cleaned = cleaned.Replace(Resources.Strings.amZ(), Resources.Strings.p()).Replace(Resources.Strings.amz(), Resources.Strings.p()).Replace(Resources.Strings.cMv(), Resources.Strings.CSR())
                                .Replace(Resources.Strings.cMW(), Resources.Strings.CSR());
                            Parts = System.Text.RegularExpressions.Regex.Split(cleaned, Resources.Strings.cMw());
                            Index = 0;
                            break;
                        }
                    case 1:
                        {
                            State = -1;
                            // Resuming after a yield moves past the part that was just returned.
                            Index++;
                            break;
                        }
                    default:
                        {
                            // A state of -1 (finished) or -2 (disposed) ends enumeration.
                            return false;
                        }
                }
                // Parts that are empty after Trim are skipped, so blank strings are never yielded.
                // When the array runs out, Parts is released and enumeration ends.
                while (Index < Parts.Length)
                {
                    string part = Parts[Index].Trim();
                    if (part.Length > 0)
                    {
                        Current = part;
                        State = 1;
                        return true;
                    }
                    Index++;
                }
                Parts = null;
                return false;
            }

            string System.Collections.Generic.IEnumerator<string>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    // Keeps the last yielded part; it is not cleared when enumeration ends.
                    return Current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                // A new enumeration needs a fresh GetEnumerator call instead of Reset.
                throw new NotSupportedException();
            }

            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return Current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            IEnumerator<string> System.Collections.Generic.IEnumerable<string>.GetEnumerator()
            {
                TextTokenizer tokenizer;
                // Reuses this instance only while it has not yet been enumerated (State -2) and
                // only on the thread that created it; otherwise it starts a new tokenizer in state
                // 0.
                if (State == -2 && ThreadId == Environment.CurrentManagedThreadId)
                {
                    State = 0;
                    tokenizer = this;
                }
                else
                {
                    tokenizer = new TextTokenizer(0);
                }
                tokenizer.Input = Text;
                return tokenizer;
            }

            [System.Diagnostics.DebuggerHidden]
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return ((System.Collections.Generic.IEnumerable<string>)this).GetEnumerator();
            }
        }
    }
}

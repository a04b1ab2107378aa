/*
 * Turns drawing segments into a list of LabelSource entries, one per distinct type key and
 * dimension set. Segments are first offered to MatchLabelsToParts, and its result is returned when
 * it has one. Otherwise the remaining segments are sorted into candidates, plain lines and labels,
 * and a spacing scale is taken from the candidates. The shared BuildContext then holds that scale,
 * the merged ranges, the neighbor intervals and an adjacency map from each candidate to its lines.
 * Each candidate's neighbors are read as dimensions according to Kind and the section flags, and
 * the results are grouped per key in first-seen order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoStructure
{

	public partial class TypeMakerHandler : IExternalEventHandler
	{
		/// <summary>
		/// Flagged segments take a separate path; all other work runs on the unflagged ones. ranges
		/// may be null, in which case no merged segments are built.
		/// </summary>
		private List<LabelSource> BuildStructureLayers(List<CadSegment> segments, List<double[]> ranges)
		{
			BuildContext context = new BuildContext();
			// A non-null result from the flagged segments ends the method at once; a null result
			// falls through to the geometric analysis.
			List<LabelSource> matched = MatchLabelsToParts(segments.Where(DelegateCache.Instance.IsFlagged).ToList(), ranges);
			if (matched != null)
			{
				return matched;
			}
			List<LabelSource> result = new List<LabelSource>();
			segments = segments.Where(DelegateCache.Instance.IsUnflagged).ToList();
			context.Candidates3 = segments.Where(DelegateCache.Instance.HasFlagV).ToList();
			List<CadSegment> lineSegments = segments.Where(DelegateCache.Instance.IsPlain).ToList();
			List<CadSegment> labelSegments = segments.Where(DelegateCache.Instance.HasFlagW).ToList();
			List<double> spacings = new List<double>();
			// For each candidate, finds its nearest other candidate, using Distance over Area and
			// Perimeter. This is quadratic in the candidate count.
			foreach (CadSegment candidate in context.Candidates3)
			{
				double nearest = double.MaxValue;
				foreach (CadSegment other in context.Candidates3)
				{
					if (candidate != other)
					{
						double distance = Distance(candidate.Area, candidate.Perimeter, other.Area, other.Perimeter);
						if (distance < nearest)
						{
							nearest = distance;
						}
					}
				}
				// A candidate with no other candidate stays at MaxValue, and coincident ones are
				// at most 1E-06; neither adds a spacing.
				if (nearest < double.MaxValue && nearest > 1E-06)
				{
					spacings.Add(nearest);
				}
			}
			spacings.Sort();
			// Takes the element at index Count/2 of the sorted spacings, the upper median, so
			// [2,3,5,8] gives 5. With no spacings the scale becomes 1E+09, above the 1E+08 checks
			// below that gate scale-based work.
			context.Scale = ((spacings.Count > 0) ? spacings[spacings.Count / 2] : 1E+09);
			// When any spacings pass IsLongEnough, the same median rule is applied to just those
			// and replaces the scale.
			List<double> longSpacings = ((spacings.Count > 0) ? spacings.Where(context.IsLongEnough).ToList() : spacings);
			if (longSpacings.Count > 0)
			{
				context.Scale = longSpacings[longSpacings.Count / 2];
			}
			context.Segments = new List<double[]>();
			// Merging needs a real scale. With scale 5 the tolerances are Upper 0.05 and Lower
			// 0.25.
			if (context.Scale < 1E+08 && ranges != null)
			{
				ClusterBounds bounds = new ClusterBounds();
				bounds.Upper = context.Scale * 0.01;
				bounds.Lower = context.Scale * 0.05;
				// Sorting by the second and then the third coordinate lets each range be compared
				// against the merged segments built so far.
				foreach (double[] range in ranges.OrderBy(DelegateCache.Instance.SecondCoordinate).ThenBy(DelegateCache.Instance.ThirdCoordinate))
				{
					BoundsOverlapFilter overlap = new BoundsOverlapFilter();
					overlap.Tolerances = bounds;
					overlap.Bounds = range;
					// An overlapping segment has its third value widened to the larger of the two.
					// Only copies are stored, so the caller's arrays are not modified.
					double[] last = context.Segments.LastOrDefault(overlap.WithinTolerance);
					if (last != null)
					{
						last[2] = Math.Max(last[2], overlap.Bounds[2]);
					}
					else
					{
						context.Segments.Add(new double[3] { overlap.Bounds[0], overlap.Bounds[1], overlap.Bounds[2] });
					}
				}
				// After merging, segments that fail IsWideEnough are dropped.
				context.Segments = context.Segments.Where(context.IsWideEnough).ToList();
			}
			context.Conflicts = context.CrossesSegment;
			context.Ranges = new Dictionary<CadSegment, double[]>();
			// Per-candidate intervals are built only for beams, columns and footings, and only
			// with a real scale.
			if (Kind == TypeMemberKind.Beam || Kind == TypeMemberKind.Column || Kind == TypeMemberKind.Footing)
			{
				if (context.Scale < 1E+08)
				{
					foreach (CadSegment candidate in context.Candidates3)
					{
						ProximityFilter proximity = new ProximityFilter();
						proximity.Analyzer = context;
						proximity.Reference = candidate;
						List<double> positions = proximity.Analyzer.Candidates3.Where(proximity.IsNearReference).Select(DelegateCache.Instance.ItemValue).ToList();
						double left = positions.Where(proximity.IsLeftOfReference).DefaultIfEmpty(double.NaN).Max();
						double right = positions.Where(proximity.IsRightOfReference).DefaultIfEmpty(double.NaN).Min();
						// Each bound is the midpoint to the nearest neighbor on that side. A
						// missing side mirrors the gap on the other side, and with no neighbors
						// the scale is used. For example, Area 10 with left 6 and right 16 gives
						// [8,13]. With only left 6 it gives [8,12], since halfGap is (10-6)/2=2.
						double halfGap = ((!double.IsNaN(left) && !double.IsNaN(right)) ? (Math.Min(proximity.Reference.Area - left, right - proximity.Reference.Area) / 2.0) : (double.IsNaN(left) ? ((!double.IsNaN(right)) ? ((right - proximity.Reference.Area) / 2.0) : proximity.Analyzer.Scale) : ((proximity.Reference.Area - left) / 2.0)));
						proximity.Analyzer.Ranges[proximity.Reference] = new double[2]
						{
							double.IsNaN(left) ? (proximity.Reference.Area - halfGap) : ((left + proximity.Reference.Area) / 2.0),
							double.IsNaN(right) ? (proximity.Reference.Area + halfGap) : ((proximity.Reference.Area + right) / 2.0)
						};
					}
				}
			}
			context.PrimarySelector = context.FindBestMatch;
			context.FallbackSelector = context.FindNearestPartner;
			// Counts the distinct candidates that own a line lying more than 15% of the scale
			// below them.
			if (context.Ranges.Count > 0)
			{
				HashSet<CadSegment> owners = new HashSet<CadSegment>();
				foreach (CadSegment line in lineSegments)
				{
					CadSegment owner = context.FallbackSelector(line);
					if (owner != null && line.Area < owner.Area - context.Scale * 0.15)
					{
						owners.Add(owner);
					}
				}
				// The intervals are discarded when fewer candidates own such lines than the larger
				// of 2 and 10% of the candidates. For example, 40 candidates need 4 owners.
				if (owners.Count < Math.Max(2.0, (double)context.Candidates3.Count * 0.1))
				{
					context.Ranges.Clear();
				}
			}
			// Every candidate starts with an empty list, so later lookups by candidate key never
			// miss.
			context.Adjacency = context.Candidates3.ToDictionary(DelegateCache.Instance.SelfItem, DelegateCache.Instance.EmptyItemList);
			int unmatched = 0;
			foreach (CadSegment line in lineSegments)
			{
				// Lines with no owner are only counted. The count appears in the diagnostic text.
				CadSegment owner = context.SelectFallback(line);
				if (owner == null)
				{
					unmatched++;
					continue;
				}
				context.Adjacency[owner].Add(line);
			}
			Dictionary<CadSegment, string> fallbackLabels = new Dictionary<CadSegment, string>();
			foreach (CadSegment label in labelSegments)
			{
				CadSegment owner = context.SelectFallback(label);
				// Only the first label assigned to each owner is kept; later ones are skipped.
				if (owner == null || fallbackLabels.ContainsKey(owner))
				{
					continue;
				}
				// The trimmed text is replaced by the regex's first group when the pattern
				// matches, then passed through FormatNumbers.
				string text = label.TypeName.Trim();
				Match match = Regex.Match(text, Resources.Strings.Csv());
				if (match.Success)
				{
					text = match.Groups[1].Value;
				}
				fallbackLabels[owner] = FormatNumbers(text);
			}
			// Labels become a pool only when they are fewer than 30% of the candidates. The pool
			// holds only those passing IsLengthName; otherwise it is empty and the per-owner
			// labels are used instead.
			context.Pool = ((labelSegments.Count > 0 && (double)labelSegments.Count < (double)context.Candidates3.Count * 0.3) ? labelSegments.Where(DelegateCache.Instance.IsLengthName).ToList() : new List<CadSegment>());
			context.Labels = context.Pool.Select(DelegateCache.Instance.NormalizedLabel).Distinct().ToList();
			// Candidates closer than 5% of the scale share their lines. Because targets are
			// updated in place while the loop runs, lines can pass along a chain of close
			// candidates.
			foreach (CadSegment target in context.Candidates3)
			{
				foreach (CadSegment source in context.Candidates3)
				{
					if (source != target && Distance(source.Area, source.Perimeter, target.Area, target.Perimeter) < context.Scale * 0.05)
					{
						// The snapshot with ToList means the list being read is a copy. Contains
						// keeps the target free of duplicates.
						foreach (CadSegment neighbor in context.Adjacency[source].ToList())
						{
							if (!context.Adjacency[target].Contains(neighbor))
							{
								context.Adjacency[target].Add(neighbor);
							}
						}
					}
				}
			}
			// A candidate that is still without lines copies the lines of its nearest connected
			// candidate, but only within 45% of the scale.
			foreach (CadSegment isolated in context.Candidates3.Where(context.HasNoNeighbors).ToList())
			{
				ConnectedFilter connected = new ConnectedFilter();
				connected.Analyzer = context;
				connected.Reference = isolated;
				CadSegment closest = connected.Analyzer.Candidates3.Where(connected.IsConnectedOther).OrderBy(connected.DistanceToReference).FirstOrDefault();
				if (closest != null && Distance(closest.Area, closest.Perimeter, connected.Reference.Area, connected.Reference.Perimeter) < connected.Analyzer.Scale * 0.45)
				{
					connected.Analyzer.Adjacency[connected.Reference].AddRange(connected.Analyzer.Adjacency[closest]);
				}
			}
			bool isWall = Kind == TypeMemberKind.Wall;
			bool isBeam = Kind == TypeMemberKind.Beam;
			bool isColumn = Kind == TypeMemberKind.Column;
			// hasRebar and hasSrc can only be true for columns and beams. They steer which branch
			// reads the dimensions.
			bool hasRebar = (isColumn || isBeam) && IsHSection;
			bool hasSrc = (isColumn || isBeam) && IsSrc;
			Dictionary<string, List<LabelSource>> sourcesByKey = new Dictionary<string, List<LabelSource>>(StringComparer.OrdinalIgnoreCase);
			// keyOrder records the first-seen order of keys, because the dictionary itself does
			// not define an output order. Keys are compared case-insensitively.
			List<string> keyOrder = new List<string>();
			foreach (CadSegment candidate in context.Candidates3)
			{
				ItemContext depthContext = new ItemContext();
				string key = candidate.TypeName;
				string name = null;
				// A negative LevelColor turns naming off, and every name stays null.
				bool useLevel = LevelColor >= 0;
				key = ExtractCodePrefix(key, out var prefix);
				// When both colors are equal, only a code prefix can supply the name.
				if (prefix != null && useLevel && LevelColor == TextColor)
				{
					name = prefix;
				}
				// When the colors differ, the name comes from the first source available: the
				// prefix, then the pooled label via LabelFor, then the per-owner label.
				if (useLevel && LevelColor != TextColor)
				{
					if (prefix != null)
					{
						name = prefix;
					}
					else if (context.Pool.Count > 0)
					{
						name = context.LabelFor(candidate);
					}
					else if (fallbackLabels.TryGetValue(candidate, out var fallback))
					{
						name = fallback;
					}
				}
				// If the cleaned key is empty, the candidate is skipped and produces no entry.
				key = Regex.Replace(key, Resources.Strings.CsY(), Resources.Strings.p()).Trim();
				if (key.Length == 0)
				{
					continue;
				}
				List<CadSegment> neighbors = context.Adjacency[candidate];
				List<CadSegment> nested = neighbors.Where(DelegateCache.Instance.HasNestedItems).ToList();
				List<double> lengths = neighbors.Where(DelegateCache.Instance.HasPositiveLength).Select(DelegateCache.Instance.LengthInMeters).Distinct().ToList();
				List<double[]> coordinateSets = neighbors.Where(DelegateCache.Instance.HasCoordinateSet).Select(DelegateCache.Instance.CoordinateSet).ToList();
				List<double[]> pointSets = neighbors.Where(DelegateCache.Instance.HasPointSet).Select(DelegateCache.Instance.PointSet).ToList();
				List<CadSegment> empties = neighbors.Where(DelegateCache.Instance.IsEmptyItem).ToList();
				List<CadSegment> kindOne = empties.Where(DelegateCache.Instance.IsKindOne).ToList();
				List<CadSegment> kindTwo = empties.Where(DelegateCache.Instance.IsKindTwo).ToList();
				List<CadSegment> kindZero = empties.Where(DelegateCache.Instance.IsKindZero).OrderBy(DelegateCache.Instance.ItemWeight).ToList();
				// When only kind-zero items exist, they are paired in ItemWeight order: even
				// indexes go to kindTwo and odd indexes to kindOne. With five items, pairs (0,1)
				// and (2,3) are formed and item 4 is unused.
				if (kindOne.Count == 0 && kindTwo.Count == 0 && kindZero.Count >= 2)
				{
					for (int index = 0; index + 1 < kindZero.Count; index += 2)
					{
						kindTwo.Add(kindZero[index]);
						kindOne.Add(kindZero[index + 1]);
					}
				}
				// Walls never collect depth values, so for walls hasSection depends only on
				// coordinate sets.
				depthContext.Values = (isWall ? new List<double>() : empties.Where(DelegateCache.Instance.IsInRange2To60).Select(DelegateCache.Instance.ItemDepth).ToList());
				bool hasSection = coordinateSets.Count > 0 || depthContext.Values.Count >= 2;
				// With two or more depths, each kind list keeps only the items that pass its
				// over-60 filter.
				if (depthContext.Values.Count >= 2)
				{
					kindOne = kindOne.Where(DelegateCache.Instance.IsOver60).ToList();
					kindTwo = kindTwo.Where(DelegateCache.Instance.IsOver60Deep).ToList();
					kindZero = kindZero.Where(DelegateCache.Instance.IsOver60Wide).ToList();
				}
				// Beams are skipped when a section is found without the H-section flag. They are
				// also skipped when the flag is set but no section is found and SchedShape is off.
				if ((isBeam && !hasRebar && hasSection) || (isBeam && hasRebar && !hasSection && !SchedShape))
				{
					continue;
				}
				// A section set is built as [inner, outer, min depth, largest non-minimum depth].
				// With depths {4,9,12} the last two values are 4 and 12; with all depths equal,
				// both are the minimum. The set is added only if inner and outer are both
				// positive.
				if (hasRebar && coordinateSets.Count == 0 && depthContext.Values.Count >= 2)
				{
					double outer = ((kindOne.Count > 0) ? kindOne.Max(DelegateCache.Instance.ItemHeight) : ((kindZero.Count > 0) ? kindZero.Max(DelegateCache.Instance.ItemHeightCopy) : 0.0));
					double inner = ((kindTwo.Count > 0) ? kindTwo.Max(DelegateCache.Instance.ItemSpan) : ((kindZero.Count > 1) ? kindZero.Min(DelegateCache.Instance.ItemSpanCopy) : 0.0));
					if (outer > 0.0 && inner > 0.0)
					{
						coordinateSets.Add(new double[4]
						{
							inner,
							outer,
							depthContext.Values.Min(),
							depthContext.Values.Where(depthContext.IsNotMinimum).DefaultIfEmpty(depthContext.Values.Min()).Max()
						});
					}
				}
				List<LabelSource> sources = new List<LabelSource>();
				// The branches are tried in this order, and only the first match produces sources
				// for the candidate.
				if (SchedShape)
				{
					sources.AddRange(BuildTypes(key, name, nested, isWall, isBeam, isColumn, hasRebar, hasSrc));
				}
				else if (isColumn && !hasRebar && lengths.Count > 0)
				{
					// Each distinct neighbor length becomes a square entry, with width equal to
					// thickness, and is the only branch that sets IsActive.
					foreach (double length in lengths)
					{
						sources.Add(new LabelSource {
							Key = key,
							Name = name,
							Width = length,
							Thickness = length,
							IsActive = true
						});
					}
				}
				else if (isWall)
				{
					// Breadths come from kind-one and kind-zero items, or from kind-two items when
					// those are empty. Only values in the 50 to 1000 range are kept. Distinct is
					// applied before rounding, so two widths can round to the same value.
					List<double> widths = kindOne.Concat(kindZero).Select(DelegateCache.Instance.ItemBreadth).ToList();
					if (widths.Count == 0)
					{
						widths = kindTwo.Select(DelegateCache.Instance.ItemBreadthCopy).ToList();
					}
					foreach (double width in widths.Where(DelegateCache.Instance.IsInRangeFiftyToThousand).Distinct())
					{
						sources.Add(new LabelSource
						{
							Key = key,
							Name = name,
							Width = RoundToCoarseGrid(width)
						});
					}
				}
				else if (hasRebar)
				{
					// The outer size comes from the kind-one maximum, then from the first point
					// set, then defaults to 0. Thickness falls back to the width.
					double width = ((kindOne.Count > 0) ? kindOne.Max(DelegateCache.Instance.GetItemBValue) : ((pointSets.Count > 0) ? pointSets[0][0] : 0.0));
					double thickness = ((kindTwo.Count > 0) ? kindTwo.Max(DelegateCache.Instance.GetItemBOrder) : ((pointSets.Count > 0) ? pointSets[0][1] : width));
					foreach (double[] set in coordinateSets)
					{
						if (hasSrc && (width <= 0.0 || thickness <= 0.0))
						{
							continue;
						}
						// The outer size must exceed the set's second and first values by more
						// than 5%. For example, 600x400 against [200,400] encloses it, since
						// 600>420 and 400>210.
						bool encloses = width > set[1] * 1.05 && thickness > set[0] * 1.05;
						// Non-beams keep every set. Beams keep a set only when whether it is
						// enclosed matches hasSrc.
						if (!isBeam || hasSrc == encloses)
						{
							LabelSource source;
							if (!hasSrc)
							{
								source = new LabelSource();
								source.Key = key;
								source.Name = name;
								source.Width = RoundToCoarseGrid(set[1]);
								source.Thickness = RoundToCoarseGrid(set[0]);
								source.Depth = RoundToGrid(set[2]);
								source.Length = RoundToGrid(set[3]);
							}
							else
							{
								source = new LabelSource();
								source.Key = key;
								source.Name = name;
								source.Width = RoundToCoarseGrid(width);
								source.Thickness = RoundToCoarseGrid(thickness);
								// In the SRC case the outer size comes from width and thickness,
								// and the set's first two values are stored as MinValue and
								// MaxValue instead.
								source.MinValue = RoundToCoarseGrid(set[0]);
								source.MaxValue = RoundToCoarseGrid(set[1]);
								source.Depth = RoundToGrid(set[2]);
								source.Length = RoundToGrid(set[3]);
							}
							sources.Add(source);
						}
					}
				}
				else if (pointSets.Count > 0)
				{
					foreach (double[] set in pointSets)
					{
						sources.Add(new LabelSource
						{
							Key = key,
							Name = name,
							Width = RoundToCoarseGrid(set[0]),
							Thickness = RoundToCoarseGrid(set[1])
						});
					}
				}
				else if (isBeam)
				{
					// Each kind-two item is paired with the kind-one item nearest to it. The
					// pair's heights give width and thickness.
					foreach (CadSegment inner in kindTwo)
					{
						OriginDistance originDistance = new OriginDistance();
						originDistance.Origin = inner;
						CadSegment nearest = kindOne.OrderBy(originDistance.DistanceToOrigin).FirstOrDefault();
						if (nearest != null)
						{
							sources.Add(new LabelSource
							{
								Key = key,
								Name = name,
								Width = RoundToCoarseGrid(nearest.Height),
								Thickness = RoundToCoarseGrid(originDistance.Origin.Height)
							});
						}
					}
				}
				else if (kindOne.Count > 0 || kindTwo.Count > 0)
				{
					// Width prefers kind-one items, and thickness prefers kind-two items, with
					// each falling back to the other.
					double widthValue = ((kindOne.Count > 0) ? kindOne.Max(DelegateCache.Instance.GetItemBSnapshot) : kindTwo.Max(DelegateCache.Instance.GetItemBCached));
					double thicknessValue = ((kindTwo.Count > 0) ? kindTwo.Max(DelegateCache.Instance.GetItemBExtent) : widthValue);
					sources.Add(new LabelSource
					{
						Key = key,
						Name = name,
						Width = RoundToCoarseGrid(widthValue),
						Thickness = RoundToCoarseGrid(thicknessValue)
					});
				}
				// A candidate with no sources adds no key, so it does not appear in keyOrder.
				if (sources.Count == 0)
				{
					continue;
				}
				// Sources from candidates with the same key are merged under the first spelling
				// seen.
				if (!sourcesByKey.TryGetValue(key, out var keySources))
				{
					sourcesByKey[key] = (keySources = new List<LabelSource>());
					keyOrder.Add(key);
				}
				keySources.AddRange(sources);
			}
			context.Prefixer = DelegateCache.Instance.FormatLabelKey;
			context.UseSuffix = LevelColor >= 0;
			// Prefixer and UseSuffix are assigned on the context before BuildName2 is used as the
			// grouping key. Only the first entry of each group is kept, and names are dropped when
			// naming is off.
			foreach (string orderedKey in keyOrder)
			{
				foreach (IGrouping<string, LabelSource> group in sourcesByKey[orderedKey].GroupBy(context.BuildName2))
				{
					LabelSource first = group.First();
					result.Add(new LabelSource
					{
						Key = first.Key,
						Width = first.Width,
						Thickness = first.Thickness,
						MinValue = first.MinValue,
						MaxValue = first.MaxValue,
						Depth = first.Depth,
						Length = first.Length,
						IsActive = first.IsActive,
						Name = (context.UseSuffix ? first.Name : null)
					});
				}
			}
			// A bilingual summary of counts, scale and merged segments is put in front of any
			// existing Diag text.
			Diag = Lang.T($"已移除外部參照柱筋 CAD 色彩{TextColor},總線{context.Candidates3.Count}筆,類廣義柱{(SchedShape ? "形狀表" : "視界")} CAD 色彩{LineColor},總線{lineSegments.Count}筆,依形狀表{unmatched}筆,全高{labelSegments.Count}筆,垂直分組{context.Scale:F2}m,柱ON{context.Segments.Count}筆。", $"Removed external CAD text color {TextColor}: {context.Candidates3.Count} line(s), schedule-shape color {LineColor}: {lineSegments.Count} line(s), {unmatched} by shape sheet, range {context.Scale:F2}m, {context.Segments.Count} column ON line(s).") + Diag;
			return result;
		}
	}
}

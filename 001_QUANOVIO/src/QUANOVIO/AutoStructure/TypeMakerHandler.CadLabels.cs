/*
 * Turns text labels and geometry read from a CAD drawing into LabelSource size candidates, each
 * holding a key, a width, a thickness and optional section values. BuildColumnCandidates sizes
 * each label from the largest nearby circle, or from the outline of nearby polylines through
 * BuildOutlineItem. ReadSourceEntities scans a DWG or DXF file into CadSegment items, a segment
 * list and a bilingual diagnostic line. MatchLabelsToParts pairs those items by keyword with
 * nearby dimension texts, which ParseDimension turns into numbers. The text helpers strip,
 * normalize and format label codes, and every stored size passes through RoundToCoarseGrid or
 * RoundToGrid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.IO;
using App.Geometry;
using Autodesk.Revit.UI;
using QUANOVIO.Column;
using QUANOVIO.DivideFloor.Events;
using Strings = Resources.Strings;

namespace QUANOVIO.AutoStructure;

/// <summary>從 DWG 文字/符號自動建立柱、梁、牆類型（回到 R2027 主執行緒執行）。</summary>
public partial class TypeMakerHandler : IExternalEventHandler
{
    /// <summary>
    /// Yields at most one candidate per label and skips a label when no size can be found, so the
    /// result may be empty; measureSection is used only by the outline fallback.
    /// </summary>
    private List<LabelSource> BuildColumnCandidates(ExportData labels, bool measureSection, bool useSteel)
    {
        var candidateSet = new CandidateSet();
        var candidates = new List<LabelSource>();
        // CandidateEntries stays null unless the steel read below runs, and restrict works from
        // whatever it holds.
        candidateSet.CandidateEntries = null;
        // The second read runs only when SteelColor is set, differs from LineColor and a file path
        // is known, so steel outlines are never taken from the same colour as ordinary lines.
        if (useSteel && SteelColor >= 0 && SteelColor != LineColor && cadFilePath != null)
        {
            // Circles are not read here, because only the steel polylines are needed to narrow the
            // nearby shapes.
            var steelLines = new ColumnEventHandler { CadMmPerUnit = cadMmPerUnit, ReadCircles = false }
                .ReadCadFile(cadFilePath, TextColor, SteelColor).Polylines;
            candidateSet.CandidateEntries = steelLines.Where(DelegateCache.Instance.IsPolylineShape).ToList();
        }

        Func<List<PolylineData>, List<PolylineData>> restrict = candidateSet.AppendContainedEntries;
        foreach (var t in labels.Elements)
        {
            // The depth found in the label is discarded, and labels that yield no name are
            // skipped.
            var name = ExtractLabelDepth(t.Text, out _);
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // 文字到最近「另一個」文字的距離（不含自己），作為搜尋半徑的上限
            double maxRadius = double.MaxValue;
            // Each label is compared with every other label, so the cost grows with the square of
            // the label count. Only the same object is excluded, so a second label at the same
            // point gives a distance of 0.
            foreach (var o in labels.Elements)
            {
                if (!ReferenceEquals(o, t))
                {
                    maxRadius = Math.Min(maxRadius, Distance(t.CenterPoint.X, t.CenterPoint.Y, o.CenterPoint.X, o.CenterPoint.Y));
                }
            }

            // The radius is 70% of the gap to the nearest other label; for example, a gap of 1000
            // gives 700. A label with no neighbour gets a fixed radius of 5000, and coinciding
            // labels get 0.
            double searchR = maxRadius == double.MaxValue ? 5000 : maxRadius * 0.7;
            // Footings pass 12000 instead of 3500 as the last argument.
            var nearby = ColumnGeometry.CollectNearbyCurves(labels.Polylines, t.CenterPoint.X, t.CenterPoint.Y, searchR, Kind == TypeMemberKind.Footing ? 12000 : 3500);
            if (nearby.Count > 0
                && ColumnEventHandler.TryGetLargestCircle(nearby, out double size, out _, out _))
            {
                // Circles whose rounded size is below 1 give no candidate, and the label gets no
                // outline fallback either.
                if (!(RoundToCoarseGrid(size) < 1))
                {
                    // A circle gives the same rounded size as width and thickness, and only this
                    // path marks the candidate active.
                    var candidate = new LabelSource
                    {
                        Key = name,
                        Width = RoundToCoarseGrid(size),
                        Thickness = RoundToCoarseGrid(size),
                        IsActive = true
                    };
                    // Section values are filled only in steel mode and when TryGetSectionSize
                    // succeeds on the restricted curves; otherwise they keep their defaults.
                    if (useSteel && TryGetSectionSize(restrict(nearby), out double maxValue, out double minValue, out double depth, out double length))
                    {
                        candidate.MaxValue = RoundToCoarseGrid(maxValue);
                        candidate.MinValue = RoundToCoarseGrid(minValue);
                        // Depth and length use RoundToGrid, while the section extremes above use
                        // RoundToCoarseGrid.
                        candidate.Depth = RoundToGrid(depth);
                        candidate.Length = RoundToGrid(length);
                    }

                    candidates.Add(candidate);
                }
            }
            else
            {
                // 找不到圓形時，以附近多段線外框估算斷面
                if (useSteel)
                {
                    // In steel mode the outline is measured only from the curves left after
                    // restriction.
                    nearby = restrict(nearby);
                }

                // A null result from the outline builder means no usable size, and the label is
                // dropped.
                var fallback = BuildOutlineItem(name, nearby.Select(DelegateCache.Instance.ShapeVertexArrays).ToList(), measureSection, useSteel);
                if (fallback != null)
                {
                    candidates.Add(fallback);
                }
            }
        }

        return candidates;
    }

    /// <summary>
    /// Flattens all shape vertices and takes one of three paths: steel detail, a measured section,
    /// or the plain bounding box. Fewer than 3 points, or a failed bounding box, gives null.
    /// </summary>
    private static LabelSource? BuildOutlineItem(string name, List<List<double[]>> shapes, bool measureSection, bool useSteel)
    {
        var points = shapes.SelectMany(DelegateCache.Instance.ArrayItems).ToList();
        if (points.Count < 3)
        {
            return null;
        }

        if (!MeasureBoundingBox(points, out double spanX, out double spanY))
        {
            return null;
        }

        // Stays 1 on every path, so each multiplication by scale leaves its value unchanged.
        double scale = 1;
        if (useSteel)
        {
            var filter = new LineSideFilter();
            // The filter compares shapes with the convex hull of all points.
            filter.SamplePoints = ConvexHull(points);
            // The threshold is 0.3% of the larger span plus 1e-06; a 600 by 400 box gives
            // 1.800001. The small term keeps the threshold above zero when both spans are 0.
            filter.Threshold = Math.Max(spanX, spanY) * 0.003 + 1e-06;
            // Only shapes that AnyPointAbove accepts contribute their points to the inner set.
            var inner = shapes.Where(filter.AnyPointAbove).SelectMany(DelegateCache.Instance.ArrayItemsCopy).ToList();
            var item = new LabelSource
            {
                Key = name,
                Width = RoundToCoarseGrid(spanX * scale),
                Thickness = RoundToCoarseGrid(spanY * scale)
            };
            // Needs at least 8 inner points. The measured angle is written straight into the
            // filter's CosAngle and SinAngle, which the rotate selectors below read, so this call
            // must run before them.
            if (inner.Count >= 8 && TryMeasureSectionDetailed(inner, out double maxValue, out double minValue, out double depth, out double length, out filter.CosAngle, out filter.SinAngle))
            {
                item.MaxValue = RoundToCoarseGrid(maxValue * scale);
                item.MinValue = RoundToCoarseGrid(minValue * scale);
                item.Depth = RoundToGrid(depth * scale);
                item.Length = RoundToGrid(length * scale);
                // 以鋼筋方向旋轉後的外框作為寬、厚
                double minX = points.Min(filter.RotateX);
                double maxX = points.Max(filter.RotateXAlt);
                double minY = points.Min(filter.RotateY);
                double maxY = points.Max(filter.RotateYAlt);
                item.Width = RoundToCoarseGrid((maxX - minX) * scale);
                item.Thickness = RoundToCoarseGrid((maxY - minY) * scale);
            }

            // Rejects the item when either side is below 1; written with negation, so a NaN side
            // is rejected too.
            if (!(item.Width >= 1) || !(item.Thickness >= 1))
            {
                return null;
            }

            return item;
        }

        // When steel mode is off and measureSection is set, a successful measurement is returned
        // without the below-1 size check.
        if (measureSection && TryMeasureSection(points, out double width, out double thickness, out double sectionDepth, out double sectionLength))
        {
            return new LabelSource
            {
                Key = name,
                Width = RoundToCoarseGrid(width * scale),
                Thickness = RoundToCoarseGrid(thickness * scale),
                Depth = RoundToGrid(sectionDepth * scale),
                Length = RoundToGrid(sectionLength * scale)
            };
        }

        // The plain fallback keeps the axis-aligned box, rounding first so a side that rounds
        // below 1 is rejected.
        spanX = RoundToCoarseGrid(spanX);
        spanY = RoundToCoarseGrid(spanY);
        if (spanX < 1 || spanY < 1)
        {
            return null;
        }

        return new LabelSource
        {
            Key = name,
            Width = spanX,
            Thickness = spanY
        };
    }

    /// <summary>
    /// Tries the leading-code pattern on the raw text, then the suffix pattern on the trimmed text.
    /// The first match returns the remaining text trimmed and sets code; with no match, code is
    /// null and the text is returned untrimmed.
    /// </summary>
    private static string ExtractCodePrefix(string text, out string? code)
    {
        code = null;
        var match = leadingCodePattern.Match(text);
        if (match.Success)
        {
            code = FormatNumbers(match.Groups[1].Value);
            return match.Groups[2].Value.Trim();
        }

        match = suffixPattern.Match(text.Trim());
        if (match.Success)
        {
            // A suffix code is upper-cased and passed through a regex replace and a plain replace;
            // only a leading code goes through FormatNumbers.
            code = Regex.Replace(match.Groups[1].Value.ToUpperInvariant(), Strings.CsQ(), Strings.Csq()).Replace(Strings.gI(), Strings.p());
            return match.Groups[2].Value.Trim();
        }

        return text;
    }

    /// <summary>
    /// Parses with the invariant culture, so the decimal mark does not depend on the machine's
    /// locale; NumberStyles.Float does not allow thousands separators.
    /// </summary>
    private static bool TryParseNumber(string text, out double value)
    {
        return double.TryParse(text.Replace(Strings.T(), Strings.p()), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// The angle is in radians. If its sine is above 0.7 in size the result is 2, below 0.3 it is
    /// 1, and between them 0. For example, 0 gives 1, π/2 gives 2, π/4 (0.707) gives 2 and 30°
    /// (0.5) gives 0.
    /// </summary>
    private static int ClassifyOrientation(double angle)
    {
        double sin = Math.Abs(Math.Sin(angle));
        if (!(sin > 0.7))
        {
            return sin < 0.3 ? 1 : 0;
        }

        return 2;
    }

    /// <summary>
    /// Tries the quad, pair, radius and height patterns in that order, and the first that matches
    /// and parses wins; otherwise it returns null. The original text, not the cleaned one, is kept
    /// as TypeName, x and y are stored as Area and Perimeter, and angle is used only by the height
    /// case.
    /// </summary>
    private static CadSegment? ParseDimension(string text, double x, double y, double angle, double scale = 1)
    {
        var cleaned = Regex.Replace(text, Strings.CsR(), Strings.p());
        double v1, v2, v3, v4;
        var quad = quadPattern.Match(cleaned);
        if (quad.Success && TryParseNumber(quad.Groups[1].Value, out v1) && TryParseNumber(quad.Groups[2].Value, out v2)
            && TryParseNumber(quad.Groups[3].Value, out v3) && TryParseNumber(quad.Groups[4].Value, out v4))
        {
            return new CadSegment
            {
                Area = x,
                Perimeter = y,
                TypeName = text,
                EndPoint = new[] { v1 * scale, v2 * scale, v3 * scale, v4 * scale }
            };
        }

        var pair = pairPattern.Match(cleaned);
        if (pair.Success && TryParseNumber(pair.Groups[1].Value, out v1) && TryParseNumber(pair.Groups[2].Value, out v2))
        {
            return new CadSegment
            {
                Area = x,
                Perimeter = y,
                TypeName = text,
                StartPoint = new[] { v1 * scale, v2 * scale }
            };
        }

        var radius = radiusPattern.Match(cleaned);
        // A radius value is accepted only between 100 and 5000 after scaling; a value of 80 at
        // scale 1 falls through to the height pattern.
        if (radius.Success && TryParseNumber(radius.Groups[1].Value, out v1) && v1 * scale >= 100 && v1 * scale <= 5000)
        {
            return new CadSegment
            {
                Area = x,
                Perimeter = y,
                TypeName = text,
                Length = v1 * scale
            };
        }

        var height = heightPattern.Match(cleaned);
        // A height is accepted only between 50 and 20000 after scaling.
        if (height.Success && TryParseNumber(height.Groups[1].Value, out v1) && v1 * scale >= 50 && v1 * scale <= 20000)
        {
            return new CadSegment
            {
                Area = x,
                Perimeter = y,
                TypeName = text,
                Height = v1 * scale,
                Kind2 = ClassifyOrientation(angle)
            };
        }

        return null;
    }

    /// <summary>
    /// Opens the file for reading while allowing other processes to keep writing to it, and chooses
    /// the DWG or DXF reader from the file extension. Any exception is caught, and its message goes
    /// into diag; the items gathered before the failure are still returned.
    /// </summary>
    private static List<CadSegment> ReadSourceEntities(string path, short byBlockColor, short targetColor, short byLayerColor, bool hasTargetFilter, out string diag, out List<double[]> segments, out double scale, short altColor = -1)
    {
        var scanner = new EntityScanner();
        scanner.HasTargetFilter = hasTargetFilter;
        scanner.TargetColor = targetColor;
        scanner.AltColor = altColor;
        scanner.ByBlockColor = byBlockColor;
        scanner.ByLayerColor = byLayerColor;
        scanner.ScaleFactor = 1;
        scanner.PlanItems = new List<CadSegment>();
        scanner.Segments = new List<double[]>();
        // The out list is the scanner's own list, so segments added during the walk reach the
        // caller.
        segments = scanner.Segments;
        scanner.SegmentCallback = scanner.AddSegmentIfVertical;
        scanner.EntityCounter = 0;
        scanner.DimensionCounter = 0;
        scanner.LayerColorCounts = new Dictionary<short, int>();
        scanner.EntityCallback = scanner.WalkEntity;
        string? error = null;
        try
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                CadDocument document = path.EndsWith(Strings.amJ(), StringComparison.OrdinalIgnoreCase)
                    ? DwgReader.Read(stream)
                    : DxfReader.Read(stream);
                // The unit factor is set before any entity is walked, so every callback sees it;
                // if reading fails first, scale stays 1.
                scanner.ScaleFactor = CadLoopService.GetInsUnitsFactor(document, out _);
                foreach (var entity in document.Entities)
                {
                    // Each top-level entity starts with an identity transform and a depth of 0.
                    scanner.EntityCallback(entity, 7, new Affine2D(), 0);
                }
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        scale = scanner.ScaleFactor;
        // Lists the ten most frequent layer colours for the diagnostic.
        var topColors = string.Join(Strings.Bz(), scanner.LayerColorCounts.OrderByDescending(DelegateCache.Instance.PairValue).Take(10).Select(DelegateCache.Instance.PairDescription));
        var zh = Strings.amk() + scanner.EntityCounter + Strings.Csr() + scanner.DimensionCounter + Strings.CsS() + topColors + Strings.aC();
        var en = Strings.Cgw() + scanner.EntityCounter + Strings.Css() + scanner.DimensionCounter + Strings.CsT() + topColors + Strings.aC();
        // Lang.T selects the Chinese or English text, and an error clause is added only when
        // reading failed.
        diag = QUANOVIO.Shared.Lang.T(zh, en)
            + (error != null
                ? QUANOVIO.Shared.Lang.T(Strings.Cst() + error + Strings.aC(), Strings.CsU() + error + Strings.aC())
                : Strings.p());
        return scanner.PlanItems;
    }

    private static bool IsSkippableText(string? text)
    {
        // A null text is replaced by a fallback string before trimming, so the checks below never
        // see null.
        text = (text ?? Strings.p()).Trim();
        if (Regex.IsMatch(text, Strings.Csu(), RegexOptions.IgnoreCase))
        {
            return true;
        }

        if (text.Contains(Strings.Bmv()) || text.Contains(Strings.atK()))
        {
            return true;
        }

        if (Regex.IsMatch(text, Strings.CsV(), RegexOptions.IgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds 33 points for 32 segments; i = 0 and i = 32 both land on angle 0, which closes the
    /// ring. For example, centre (0,0) and radius 100 start at (100,0) and reach (0,100) at i = 8.
    /// </summary>
    private static List<double[]> BuildCirclePolygon(double centerX, double centerY, double radius)
    {
        var points = new List<double[]>();
        for (int i = 0; i <= 32; i++)
        {
            double angle = i * Math.PI * 2 / 32;
            points.Add(new[] { centerX + radius * Math.Cos(angle), centerY + radius * Math.Sin(angle) });
        }

        return points;
    }

    private static bool IsValidCode(string? text)
    {
        // Null or blank text is rejected before the pattern is tried on the trimmed text.
        return !string.IsNullOrWhiteSpace(text) && cleanupPattern.IsMatch(text.Trim());
    }

    private static string NormalizeLabel(string text)
    {
        text = text.Trim();
        // If the pattern matches, only its first group is kept; otherwise the whole trimmed text
        // is kept.
        var match = Regex.Match(text, Strings.Csv());
        if (match.Success)
        {
            text = match.Groups[1].Value;
        }

        text = Regex.Replace(text.ToUpperInvariant(), Strings.CsW(), Strings.Csq()).Replace(Strings.gI(), Strings.p());
        return FormatNumbers(text);
    }

    /// <summary>
    /// Splits the text with a regex, keeps two marker strings as they are, and rewrites each part
    /// that parses as an int. Parsing drops leading zeros, so "007" is written as 7 followed by the
    /// suffix; a negative number gets a prefix, its absolute value and the suffix.
    /// </summary>
    private static string FormatNumbers(string text)
    {
        var parts = Regex.Split(text.Trim(), Strings.Csw());
        var sb = new StringBuilder();
        foreach (var part in parts)
        {
            if (part == Strings.cD() || part == Strings.T())
            {
                sb.Append(part);
            }
            else if (int.TryParse(part, out int number))
            {
                sb.Append(number < 0 ? Strings.buN() + (-number).ToString() + Strings.Sb() : number.ToString() + Strings.Sb());
            }
            else
            {
                sb.Append(part);
            }
        }

        return sb.ToString();
    }

    private static string SimplifyKey(string? text)
    {
        // Upper-cases the text, removes one substring, then removes everything the pattern
        // matches.
        return Regex.Replace((text ?? Strings.p()).ToUpperInvariant().Replace(Strings.CsX(), Strings.p()), Strings.Csx(), Strings.p());
    }

    /// <summary>
    /// For each item with a known length parameter, it finds nearby aligned items, picks keyword
    /// matches, reads their dimension texts and builds sizes per pivot. It returns the grouped
    /// results of the first reference item that produces any, and null when there are no items or
    /// no reference yields a result.
    /// </summary>
    private List<LabelSource>? MatchLabelsToParts(List<CadSegment> items, List<double[]>? edgeLines)
    {
        if (items.Count == 0)
        {
            return null;
        }

        bool isWall = Kind == TypeMemberKind.Wall;
        bool isColumn = Kind == TypeMemberKind.Column;
        bool useLevels = LevelColor >= 0;
        foreach (var reference in items.Where(DelegateCache.Instance.HasKnownLengthParam).ToList())
        {
            var labelCandidate = new LabelCandidate();
            labelCandidate.ReferenceItem = reference;
            var finder = new CandidateFinder();
            finder.Context = labelCandidate;
            finder.Items = items.Where(finder.Context.IsNearbyAligned).ToList();
            Func<string[], CadSegment?> findBest = finder.FindBestMatch;
            var top = findBest(topKeywords);
            var material = findBest(materialParams);
            var end = findBest(endKeywords);
            var bottom = findBest(bottomKeywords);
            var area = findBest(areaParams);
            // Walls prefer the top match and fall back to the bottom match; other kinds use only
            // the bottom match.
            var anchor = !isWall ? bottom : top ?? bottom;
            // Without an anchor, only a non-wall that has both a material match and an end match
            // goes on, to the end-and-material path below.
            if (anchor == null && (isWall || material == null || end == null))
            {
                continue;
            }

            // The reference item itself joins the candidates used for the nearest-edge search.
            finder.Candidates2 = finder.Items.Concat(new[] { finder.Context.ReferenceItem }).ToList();
            finder.KeySelector = finder.Nearest;
            finder.Tolerance = 1e-06;
            // Edge lines reduce to the distinct first coordinates of those that overlap, and these
            // bound each pivot's range.
            var edges = (edgeLines ?? new List<double[]>()).Where(finder.Overlaps).Select(DelegateCache.Instance.FirstCoordinate).Distinct().ToList();
            finder.ResultItems = items.Where(finder.IsBeyondLimit).ToList();
            var matches = finder.ResultItems.Where(finder.IsMatch).ToList();
            var results = new List<LabelSource>();
            foreach (var pivot in matches)
            {
                var pairing = new PairingContext();
                pairing.Owner = finder;
                pairing.Pivot = pivot;
                var range = new LabelRange();
                range.Filter = pairing;
                // The upper bound is the nearest edge above the pivot, or the reference item's
                // Perimeter when there is none. The lower bound below has no limit when no edge
                // lies under the pivot.
                range.MaxX = edges.Where(range.Filter.IsAbove).DefaultIfEmpty(range.Filter.Owner.Context.ReferenceItem.Perimeter).Min();
                range.MinX = edges.Where(range.Filter.IsBelow).DefaultIfEmpty(double.MinValue).Max();
                Func<CadSegment?, List<CadSegment>> inRange = range.FindItemsInRange;
                // Area items are collected only when a level colour is set (LevelColor >= 0).
                range.Items = useLevels ? inRange(area) : new List<CadSegment>();
                range.LabelSelector = DelegateCache.Instance.ProfileLabelOrNull;
                range.TextSelector = range.ResolveLabel;
                Func<List<CadSegment>, List<KeyValuePair<CadSegment, string>>> pairUp = range.BuildLabelPairs;
                var typeKey = range.Filter.Pivot.TypeName.Trim();
                typeKey = ExtractCodePrefix(typeKey, out _);
                // A key left empty after stripping the code and the pattern skips this pivot.
                typeKey = Regex.Replace(typeKey, Strings.CsY(), Strings.p()).Trim();
                if (typeKey.Length == 0)
                {
                    continue;
                }

                if (anchor != null)
                {
                    foreach (var pair in pairUp(inRange(anchor)))
                    {
                        var source = pair.Key;
                        // The angle passed is 0, so a parsed height always gets Kind2 equal to 1.
                        var dim = ParseDimension(source.TypeName, source.Area, source.Perimeter, 0, activeMmPerUnit);
                        if (dim == null)
                        {
                            continue;
                        }

                        var levelName = pair.Value;
                        // Branch order matters: walls take only heights up to 3000 as width; a
                        // non-wall with a parsed pair uses it for width and thickness; the radius
                        // branch runs only for a column that parsed no pair.
                        if (isWall && dim.Height > 0 && dim.Height <= 3000)
                        {
                            results.Add(new LabelSource
                            {
                                Key = typeKey,
                                Name = levelName,
                                Width = RoundToCoarseGrid(dim.Height)
                            });
                        }
                        else if (!isWall && dim.StartPoint != null)
                        {
                            results.Add(new LabelSource
                            {
                                Key = typeKey,
                                Name = levelName,
                                Width = RoundToCoarseGrid(dim.StartPoint[0]),
                                Thickness = RoundToCoarseGrid(dim.StartPoint[1])
                            });
                        }
                        else if (isColumn && dim.Length > 0)
                        {
                            results.Add(new LabelSource
                            {
                                Key = typeKey,
                                Name = levelName,
                                Width = RoundToCoarseGrid(dim.Length),
                                Thickness = RoundToCoarseGrid(dim.Length),
                                IsActive = true
                            });
                        }
                    }

                    // The anchor path skips the end-and-material pairing for this pivot.
                    continue;
                }

                // 沒有錨點時，以端部尺寸配最近的材料尺寸
                var materials = inRange(material);
                foreach (var pair in pairUp(inRange(end)))
                {
                    var anchorDistance = new AnchorDistance();
                    anchorDistance.Anchor = pair.Key;
                    var endDim = ParseDimension(anchorDistance.Anchor.TypeName, anchorDistance.Anchor.Area, anchorDistance.Anchor.Perimeter, 0, activeMmPerUnit);
                    // Each end dimension is matched with the material item nearest to it; with no
                    // material, nothing is added.
                    var nearest = materials.OrderBy(anchorDistance.DistanceToAnchor).FirstOrDefault();
                    var materialDim = nearest != null ? ParseDimension(nearest.TypeName, nearest.Area, nearest.Perimeter, 0, activeMmPerUnit) : null;
                    if (endDim != null && materialDim != null && !(endDim.Height <= 0) && !(materialDim.Height <= 0))
                    {
                        results.Add(new LabelSource
                        {
                            Key = typeKey,
                            Name = pair.Value,
                            Width = RoundToCoarseGrid(materialDim.Height),
                            Thickness = RoundToCoarseGrid(endDim.Height)
                        });
                    }
                }
            }

            if (results.Count != 0)
            {
                var grouped = results.GroupBy(DelegateCache.Instance.LayerKey).Select(DelegateCache.Instance.CountGroupItems).ToList();
                // The earlier skip ensures end is not null whenever anchor is null, so the forced
                // non-null is met.
                var anchorName = (anchor ?? end)!.TypeName;
                var zh = Strings.Csy() + finder.Context.ReferenceItem.TypeName + Strings.CsZ() + anchorName + Strings.Bv()
                    + (area != null ? Strings.Csz() + area.TypeName + Strings.Bv() : Strings.p())
                    + Strings.CTA() + matches.Count + Strings.amM();
                var en = Strings.CTa() + finder.Context.ReferenceItem.TypeName + Strings.CTB() + anchorName + Strings.Bv()
                    + (area != null ? Strings.CTb() + area.TypeName + Strings.Bv() : Strings.p())
                    + Strings.CTC() + matches.Count + Strings.aC();
                // New diagnostics are put before older ones, so the latest match reads first.
                Diag = QUANOVIO.Shared.Lang.T(zh, en) + Diag;
                return grouped;
            }
        }

        return null;
    }
}

/*
 * Detects walls in imported drawing geometry by pairing parallel architectural lines whose spacing
 * fits the configured width range and the selected wall types' thicknesses, then attaches
 * type-name labels to the resulting segments. Analyze drives the pipeline in this order: pairing,
 * leader-based labelling, proximity labelling, optional single-line tracing, redundancy filtering,
 * final label assignment and wall-type resolution. A string-keyed count dictionary travels through
 * every stage and collects the reasons that candidates were rejected, and it is used for the
 * message shown when nothing is found. ExtendFaces can stretch a paired segment to cover the full
 * length of its longer face line.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.Geometry;
using CheckBoxSelection;
using QUANOVIO.Shared;
using Strings = Resources.Strings;

namespace QUANOVIO.AutoWall
{
    public partial class WallEventHandler : IRevisionMatcher, IExternalEventHandler
    {
        /// <summary>
        /// Returns an AnalysisResult that has either the detected segments or a groupName message;
        /// resolveOverride, when given, receives each segment and the default type id and returns
        /// the id to use instead.
        /// </summary>
        private AnalysisResult Analyze(List<WallTypeItem> wallTypes, Func<WallSegment, ElementId, ElementId> resolveOverride = null)
        {
            AnalysisResult result = new AnalysisResult();
            // The geometry tuple holds, in order, architectural lines, structural lines, leader
            // lines and text labels; each later stage reads these lists.
            var geometry = ReadImportedGeometry();
            List<LineSegment> archLines = geometry.Item1;
            List<LineSegment> structLines = geometry.Item2;
            List<LineSegment> leaderLines = geometry.Item3;
            List<WallQuery> labels = geometry.Item4;
            // With no architectural lines no pair can exist, so the result carries only the
            // message and leaves its other fields at their defaults.
            if (archLines.Count == 0)
            {
                result.groupName = Lang.T(Strings.cJU() + ArchLineColorIndex + Strings.cJO(), Strings.cJu() + ArchLineColorIndex + Strings.cJP());
                return result;
            }
            // Only positive, distinct thicknesses are kept; an empty list turns off the thickness
            // check in FindWallPairs, so widths are then limited only by the min/max range.
            List<double> thicknesses = wallTypes.Select(type => type.Thickness).Where(thickness => thickness > 0).Distinct().ToList();
            Dictionary<string, int> skipReasons = new Dictionary<string, int>();
            // The reason counts start out seeded from labelCounts, so those entries appear in the
            // report and the empty-result message even when every later stage succeeds.
            foreach (var entry in labelCounts)
            {
                skipReasons[Lang.T(Strings.cJV() + entry.Key + Strings.cJv(), Strings.cJW() + entry.Key + Strings.cJw())] = entry.Value;
            }
            // Filled by FindWallPairs with the index of each architectural line used in at least
            // one pair; single-line tracing and the report read it later.
            HashSet<int> pairedIndices = new HashSet<int>();
            List<WallSegment> segments = FindWallPairs(archLines, thicknesses, ThicknessToleranceMm, pairedIndices, skipReasons);
            HashSet<WallQuery> usedLabels = new HashSet<WallQuery>();
            HashSet<WallSegment> leaderLabeled = new HashSet<WallSegment>();
            if (UseLeaderLines)
            {
                List<LineSegment> leaders = leaderLines;
                if (leaders.Count == 0)
                {
                    IncrementCount(skipReasons, Lang.T(Strings.cJX() + LeaderColorIndex + Strings.cJx(), Strings.cJY() + LeaderColorIndex));
                }
                // A leader only accepts labels whose text equals the name of one of the selected
                // wall types, so labels for other types stay available to the proximity pass.
                Func<WallQuery, bool> labelFilter = label => wallTypes.Any(type => NamesEqual(label.TypeName, type.Name));
                foreach (GridCell leader in CaptureSettings(leaders))
                {
                    // Each leader is tried in both directions: a label near its min corner paired
                    // with a wall near its max corner, and the reverse; labels already in
                    // usedLabels are not offered again.
                    WallQuery startLabel = FindNearestAnchor(leader.minX, leader.minY, labels, usedLabels, MaxLabelDistanceMm, labelFilter);
                    WallQuery endLabel = FindNearestAnchor(leader.maxX, leader.maxY, labels, usedLabels, MaxLabelDistanceMm, labelFilter);
                    // The wall is searched at the opposite corner from the label, and only among
                    // segments whose type is compatible with that label's name.
                    WallSegment startTarget = startLabel == null ? null : FindClosestLeader(segments, leader.maxX, leader.maxY, segment => HasMatchingWallType(startLabel.TypeName, segment, wallTypes));
                    WallSegment endTarget = endLabel == null ? null : FindClosestLeader(segments, leader.minX, leader.minY, segment => HasMatchingWallType(endLabel.TypeName, segment, wallTypes));
                    bool startMatched = startLabel != null && startTarget != null;
                    bool endMatched = endLabel != null && endTarget != null;
                    WallQuery chosenLabel;
                    WallSegment chosenSegment;
                    // Both bools are already computed, so the non-short-circuit & behaves like &&
                    // here.
                    if (startMatched & endMatched)
                    {
                        // When both directions match, the label closer to its own leader end wins;
                        // on an exact tie the start label is chosen because of the <=.
                        bool startIsCloser = ComputeDistance(leader.minX, leader.minY, startLabel.OriginX, startLabel.OriginY) <= ComputeDistance(leader.maxX, leader.maxY, endLabel.OriginX, endLabel.OriginY);
                        chosenLabel = startIsCloser ? startLabel : endLabel;
                        chosenSegment = startIsCloser ? startTarget : endTarget;
                    }
                    else if (startMatched)
                    {
                        chosenLabel = startLabel;
                        chosenSegment = startTarget;
                    }
                    else if (endMatched)
                    {
                        chosenLabel = endLabel;
                        chosenSegment = endTarget;
                    }
                    else
                    {
                        // No direction produced a wall, but a label was still found; it is kept so
                        // the reason can be counted, and it is not marked as used.
                        chosenLabel = startLabel ?? endLabel;
                        chosenSegment = null;
                    }
                    if (chosenLabel != null)
                    {
                        if (chosenSegment == null)
                        {
                            // The far end is the leader corner opposite the chosen label, e.g. for
                            // an end label found at (maxX,maxY) the wall was searched at
                            // (minX,minY).
                            double farX = chosenLabel == startLabel ? leader.maxX : leader.minX;
                            double farY = chosenLabel == startLabel ? leader.maxY : leader.minY;
                            // A second search with no type filter splits the failure into two
                            // reasons: some wall lies at the far end but its type does not match,
                            // or no wall lies there at all.
                            bool hasWallAtEnd = FindClosestLeader(segments, farX, farY, null) != null;
                            IncrementCount(skipReasons, hasWallAtEnd
                                ? Lang.T(Strings.cJy() + chosenLabel.TypeName + Strings.cja(), Strings.cJz() + chosenLabel.TypeName + Strings.cjB())
                                : Lang.T(Strings.cJy() + chosenLabel.TypeName + Strings.cJZ(), Strings.cJz() + chosenLabel.TypeName + Strings.cjA()));
                        }
                        else
                        {
                            // Only a successful match consumes the label, and leaderLabeled keeps
                            // the proximity pass below from overwriting the name set by a leader.
                            usedLabels.Add(chosenLabel);
                            chosenSegment.NameFilter = chosenLabel.TypeName;
                            leaderLabeled.Add(chosenSegment);
                        }
                    }
                }
            }
            // Segments that a leader did not label take the nearest unused label within
            // MaxLabelDistanceMm; the result depends on segment order, because each accepted label
            // becomes unavailable to later segments.
            foreach (var segment in segments)
            {
                if (!leaderLabeled.Contains(segment))
                {
                    var label = FindNearestAnchorOnSegment(segment, labels, usedLabels, MaxLabelDistanceMm);
                    if (label != null)
                    {
                        segment.NameFilter = label.TypeName;
                        usedLabels.Add(label);
                    }
                }
            }
            // Single-line segments are built after labelling and appended, so the proximity pass
            // above never saw them; they receive pairedIndices and usedLabels and can account for
            // lines and labels already taken.
            if (TraceSingleLines)
            {
                List<WallSegment> singleLineSegments = BuildLeaderLines(archLines, pairedIndices, structLines, labels, usedLabels, wallTypes, skipReasons);
                segments.AddRange(singleLineSegments);
            }
            // Filtering runs on the combined list, so paired and single-line segments are checked
            // against each other before the last label assignment.
            segments = FilterRedundantLeaders(segments, skipReasons);
            AssignLabelsToSegments(segments, labels, usedLabels, leaderLabeled);
            // The default resolver yields null when no wall type matches; an override is composed
            // around it and is given that default id as its second argument.
            Func<WallSegment, ElementId> defaultResolver = segment => FindMatchingWallType(segment, wallTypes)?.Id;
            segments = Analyze(segments, resolveOverride == null
                ? defaultResolver
                : segment => resolveOverride(segment, defaultResolver(segment)));
            // The raw inputs and sets go into the result next to the segments, so callers can see
            // which lines were paired and which labels were used.
            result.walls = archLines;
            result.secondaryWalls = structLines;
            result.tertiaryWalls = leaderLines;
            result.texts = labels;
            result.uniqueTexts = usedLabels;
            result.indexSet = pairedIndices;
            result.segments = segments;
            result.distances = thicknesses;
            result.typeCounts = skipReasons;
            // An empty result lists the reason keys in dictionary order; the counts are left out
            // of the message.
            if (segments.Count == 0)
            {
                string details = skipReasons.Count > 0
                    ? Strings.HG() + string.Join(Strings.Bz(), skipReasons.Select(entry => entry.Key)) + Strings.bA()
                    : Strings.p();
                result.groupName = Lang.T(Strings.cjb() + details, Strings.cjC() + details);
            }
            return result;
        }

        /// <summary>
        /// Gate for both log writers; while it returns false, WriteDebugLog and WriteReport return
        /// before any file access.
        /// </summary>
        private static bool IsLoggingEnabled()
        {
            return false;
        }

        private static void WriteDebugLog(string message)
        {
            if (!IsLoggingEnabled())
            {
                return;
            }
            // Any I/O failure is swallowed, so logging can never abort an analysis.
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Strings.cjc());
                File.AppendAllText(path, message + Environment.NewLine, new UTF8Encoding(true));
            }
            catch { }
        }

        /// <summary>
        /// Writes a diagnostic text report to the desktop with the settings, input counts,
        /// rejection reasons sorted by count, each segment, and a per-label breakdown of why nearby
        /// lines did not pair.
        /// </summary>
        private void WriteReport(List<LineSegment> archLines, List<LineSegment> structLines, List<LineSegment> leaderLines, List<WallQuery> labels, HashSet<WallQuery> usedLabels, HashSet<int> pairedIndices, List<WallSegment> segments, List<WallTypeItem> wallTypes, List<double> thicknesses, Dictionary<string, int> skipReasons)
        {
            if (!IsLoggingEnabled())
            {
                return;
            }
            try
            {
                StringBuilder report = new StringBuilder();
                // Converted to radians to match the angle tolerance that FindWallPairs passes to
                // AreParallel.
                double angleTolerance = AngleToleranceDeg * Math.PI / 180.0;
                report.AppendLine(Strings.cjD());
                report.AppendLine(Strings.cjd() + DateTime.Now.ToString(Strings.ch()));
                report.AppendLine(Strings.cjE() + (GetCadFilePath() ?? Strings.cje()));
                report.AppendLine(Strings.cjF() + ArchLineColorIndex + Strings.cjf() + StructRefColorIndex + Strings.cjG() + TextColorIndex + Strings.cjg() + LeaderColorIndex + Strings.cjH() + UseLeaderLines);
                report.AppendLine(Strings.cjh() + MinWallWidthMm + Strings.cjI() + MaxWallWidthMm + Strings.cji() + AngleToleranceDeg + Strings.cjJ() + ThicknessToleranceMm + Strings.cjj() + MaxLabelDistanceMm + Strings.cjK() + TraceSingleLines + Strings.cjk() + SingleLineMaxRefMm + Strings.cjL() + GuessTypeByThickness);
                report.AppendLine(Strings.cjl() + archLines.Count + Strings.cjf() + structLines.Count + Strings.cjg() + leaderLines.Count + Strings.cjG() + labels.Count + Strings.cjM() + segments.Count);
                report.AppendLine(Strings.cjm() + string.Join(Strings.Bz(), wallTypes.Select(type => type.Name)));
                report.AppendLine(Strings.cjN() + string.Join(Strings.Bz(), thicknesses.Select(thickness => thickness.ToString())));
                if (labelCounts.Count > 0)
                {
                    report.AppendLine(Strings.cjn() + string.Join(Strings.Bz(), labelCounts.Select(entry => entry.Key)));
                }
                report.AppendLine();
                report.AppendLine(Strings.cjO());
                // Most frequent rejection reasons come first; counts are right-aligned to a width
                // of four characters.
                foreach (var entry in skipReasons.OrderByDescending(pair => pair.Value))
                {
                    report.AppendLine(Strings.gT() + entry.Value.ToString().PadLeft(4) + Strings.gT() + entry.Key);
                }
                report.AppendLine();
                report.AppendLine(Strings.cjo());
                for (int index = 0; index < segments.Count; index++)
                {
                    var segment = segments[index];
                    report.AppendLine(Strings.cCN() + index + Strings.bqi() + segment.X1.ToString(Strings.aqy()) + Strings.T() + segment.Y1.ToString(Strings.aqy()) + Strings.ciK() + segment.X2.ToString(Strings.aqy()) + Strings.T() + segment.Y2.ToString(Strings.aqy()) + Strings.cik() + segment.Thickness.ToString(Strings.aqy()) + Strings.cij() + segment.NameFilter + Strings.cjP() + segment.IsActive);
                }
                report.AppendLine();
                // Any label that no stage consumed counts as unmatched, whether it was skipped by
                // a leader or was simply too far from every segment.
                var unmatchedLabels = labels.Where(label => !usedLabels.Contains(label)).ToList();
                report.AppendLine(Strings.cjp() + unmatchedLabels.Count + Strings.cjQ());
                foreach (var label in unmatchedLabels)
                {
                    report.AppendLine(Strings.cjq() + label.TypeName + Strings.cjR() + label.OriginX.ToString(Strings.aqy()) + Strings.T() + label.OriginY.ToString(Strings.aqy()) + Strings.bA());
                }
                report.AppendLine();
                foreach (var label in unmatchedLabels)
                {
                    // Uses a case-insensitive substring test rather than NamesEqual, so labels
                    // that merely contain a type name are also investigated.
                    if (wallTypes.Any(type => label.TypeName.IndexOf(type.Name, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        // Lines are judged near when their midpoint is within 3000 units of the
                        // label origin; a long line passing right by the label can still fall
                        // outside.
                        const double searchRadius = 3000.0;
                        report.AppendLine(Strings.cjr() + label.TypeName + Strings.cjR() + label.OriginX.ToString(Strings.aqy()) + Strings.T() + label.OriginY.ToString(Strings.aqy()) + Strings.cjS() + searchRadius.ToString(Strings.aqy()) + Strings.cjs());
                        List<int> nearbyArch = new List<int>();
                        for (int index = 0; index < archLines.Count; index++)
                        {
                            var line = archLines[index];
                            double midX = (line.X1 + line.X2) / 2.0;
                            double midY = (line.Y1 + line.Y2) / 2.0;
                            if (ComputeDistance(midX, midY, label.OriginX, label.OriginY) <= searchRadius)
                            {
                                nearbyArch.Add(index);
                            }
                        }
                        report.AppendLine(Strings.cjT() + nearbyArch.Count);
                        foreach (var index in nearbyArch)
                        {
                            var line = archLines[index];
                            report.AppendLine(Strings.cjt() + index + Strings.bqi() + line.X1.ToString(Strings.aqy()) + Strings.T() + line.Y1.ToString(Strings.aqy()) + Strings.ciK() + line.X2.ToString(Strings.aqy()) + Strings.T() + line.Y2.ToString(Strings.aqy()) + Strings.cjU() + line.Len.ToString(Strings.aqy()) + Strings.cju() + pairedIndices.Contains(index));
                        }
                        List<int> nearbyStruct = new List<int>();
                        for (int index = 0; index < structLines.Count; index++)
                        {
                            var line = structLines[index];
                            double midX = (line.X1 + line.X2) / 2.0;
                            double midY = (line.Y1 + line.Y2) / 2.0;
                            if (ComputeDistance(midX, midY, label.OriginX, label.OriginY) <= searchRadius)
                            {
                                nearbyStruct.Add(index);
                            }
                        }
                        report.AppendLine(Strings.cjV() + nearbyStruct.Count);
                        foreach (var index in nearbyStruct)
                        {
                            var line = structLines[index];
                            report.AppendLine(Strings.cjv() + index + Strings.bqi() + line.X1.ToString(Strings.aqy()) + Strings.T() + line.Y1.ToString(Strings.aqy()) + Strings.ciK() + line.X2.ToString(Strings.aqy()) + Strings.T() + line.Y2.ToString(Strings.aqy()) + Strings.cjU() + line.Len.ToString(Strings.aqy()));
                        }
                        report.AppendLine(Strings.cjW());
                        // Replays the pairing checks of FindWallPairs in the same order over each
                        // nearby pair, so the verdict names the first check that would reject that
                        // pair.
                        for (int i = 0; i < nearbyArch.Count; i++)
                        {
                            for (int j = i + 1; j < nearbyArch.Count; j++)
                            {
                                int firstIndex = nearbyArch[i];
                                int secondIndex = nearbyArch[j];
                                var firstLine = archLines[firstIndex];
                                var secondLine = archLines[secondIndex];
                                if (AreParallel(firstLine, secondLine, angleTolerance))
                                {
                                    double distance = PerpendicularDistance(firstLine, secondLine);
                                    // Parallel lines more than 2000 apart are left out of the
                                    // report entirely; this cutoff exists only here, not in
                                    // FindWallPairs.
                                    if (distance > 2000.0)
                                    {
                                        continue;
                                    }
                                    string verdict;
                                    // Same 0.01 slack on both bounds as in FindWallPairs, so a
                                    // spacing equal to MinWallWidthMm or MaxWallWidthMm is
                                    // accepted.
                                    if (distance < MinWallWidthMm - 0.01 || distance > MaxWallWidthMm + 0.01)
                                    {
                                        verdict = Strings.cjw();
                                    }
                                    else if (IsSpanBlocked(archLines, firstIndex, secondIndex, angleTolerance, thicknesses, ThicknessToleranceMm))
                                    {
                                        verdict = Strings.cjX();
                                    }
                                    else if (CreateOverlapSegment(firstLine, secondLine, distance) == null)
                                    {
                                        verdict = Strings.cjx();
                                    }
                                    else if (thicknesses.Count > 0 && thicknesses.Min(thickness => Math.Abs(distance - thickness)) > ThicknessToleranceMm + 0.01)
                                    {
                                        verdict = Strings.cjY();
                                    }
                                    else
                                    {
                                        verdict = Strings.lM();
                                    }
                                    report.AppendLine(Strings.cjt() + firstIndex + Strings.cjy() + secondIndex + Strings.cjZ() + distance.ToString(Strings.aee()) + Strings.cjz() + verdict);
                                }
                            }
                        }
                        report.AppendLine();
                    }
                }
                // Uses the same file name as WriteDebugLog but overwrites it, so any lines
                // appended earlier are replaced by the report.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Strings.cjc());
                File.WriteAllText(path, report.ToString(), new UTF8Encoding(true));
            }
            catch { }
        }

        /// <summary>
        /// Compares every unordered pair of lines once (j starts at i + 1), so the cost grows with
        /// the square of the line count; a single line may belong to several pairs.
        /// </summary>
        private List<WallSegment> FindWallPairs(List<LineSegment> lines, List<double> thicknesses, double tolerance, HashSet<int> pairedIndices, Dictionary<string, int> skipReasons)
        {
            List<WallSegment> segments = new List<WallSegment>();
            var pairs = new List<Tuple<WallSegment, int, int>>();
            double angleTolerance = AngleToleranceDeg * Math.PI / 180.0;
            // Null or empty thicknesses skip the deviation test, and every pair that passes the
            // geometric checks is kept.
            bool hasThicknesses = thicknesses != null && thicknesses.Count > 0;
            for (int i = 0; i < lines.Count; i++)
            {
                for (int j = i + 1; j < lines.Count; j++)
                {
                    var first = lines[i];
                    var second = lines[j];
                    if (AreParallel(first, second, angleTolerance))
                    {
                        double distance = PerpendicularDistance(first, second);
                        // Checks run from cheapest to most specific: parallel within the angle
                        // tolerance, spacing inside the width range, no blocking line between
                        // them, an overlapping span, and then thickness.
                        if (distance >= MinWallWidthMm - 0.01 && distance <= MaxWallWidthMm + 0.01)
                        {
                            if (!IsSpanBlocked(lines, i, j, angleTolerance, thicknesses, tolerance))
                            {
                                WallSegment segment = CreateOverlapSegment(first, second, distance);
                                if (segment != null)
                                {
                                    if (hasThicknesses)
                                    {
                                        // Deviation is the distance to the nearest allowed
                                        // thickness; e.g. with thicknesses {100, 200}, a spacing
                                        // of 148 and a tolerance of 10, the deviation of 48
                                        // exceeds 10.01 and the pair is rejected.
                                        double deviation = thicknesses.Min(thickness => Math.Abs(distance - thickness));
                                        if (deviation > tolerance + 0.01)
                                        {
                                            // Rounds to the nearest 10 so that close spacings
                                            // share one reason key: 148 becomes 150; Math.Round
                                            // rounds halves to even, so 145 becomes 140.
                                            double rounded = Math.Round(distance / 10.0) * 10.0;
                                            IncrementCount(skipReasons, Lang.T(Strings.cKA() + ProjUnits.LenMm(rounded, true) + Strings.cKa(), Strings.cKB() + ProjUnits.LenMm(rounded, true) + Strings.cKb()));
                                            continue;
                                        }
                                    }
                                    // The pair indices are stored with the segment so ExtendFaces
                                    // can look up the two face lines it came from.
                                    segments.Add(segment);
                                    pairedIndices.Add(i);
                                    pairedIndices.Add(j);
                                    pairs.Add(Tuple.Create(segment, i, j));
                                }
                            }
                        }
                    }
                }
            }
            // Extension runs only after every pair is known, because it clips each segment against
            // the other segments that share a face line.
            if (ExtendSingleFace)
            {
                ExtendFaces(lines, pairs);
            }
            return segments;
        }

        /// <summary>
        /// Turns on ExtendFaces inside FindWallPairs.
        /// </summary>
        public bool ExtendSingleFace { get => extendSingleFace; set => extendSingleFace = value; }

        /// <summary>
        /// For each pair, projects both face lines onto the segment's own axis and, where a face
        /// reaches beyond the segment, extends the segment toward that face's end, in place.
        /// </summary>
        private static void ExtendFaces(List<LineSegment> wallEdges, List<Tuple<WallSegment, int, int>> extensions)
        {
            // Coordinates are captured before any segment is changed, so every iteration measures
            // against the original spans and not against segments already extended.
            var ranges = extensions.Select(e => new[] { e.Item1.X1, e.Item1.Y1, e.Item1.X2, e.Item1.Y2 }).ToList();
            for (int i = 0; i < extensions.Count; i++)
            {
                var ext = extensions[i];
                var mid = ext.Item1;
                var w1  = wallEdges[ext.Item2];
                var w2  = wallEdges[ext.Item3];
                double px = ranges[i][0], py = ranges[i][1];
                double qx = ranges[i][2], qy = ranges[i][3];
                // Axis frame: p is t = 0 and q is t = len, so a projection below 0 lies behind p
                // and one above len lies past q.
                double dx = qx - px, dy = qy - py;
                double len  = Math.Sqrt(dx * dx + dy * dy);
                // A segment of near-zero length has no direction to project onto and is left as it
                // is.
                if (len < 1e-6) continue;
                double ux = dx / len, uy = dy / len;
                Func<double, double, double> proj = (cx, cy) => (cx - px) * ux + (cy - py) * uy;
                // wt1..wt2 and ww1..ww2 are the spans of the two face lines along the axis; tt and
                // tt2 below are their combined extremes.
                double wt1 = Math.Min(proj(w1.X1, w1.Y1), proj(w1.X2, w1.Y2));
                double wt2 = Math.Max(proj(w1.X1, w1.Y1), proj(w1.X2, w1.Y2));
                double ww1 = Math.Min(proj(w2.X1, w2.Y1), proj(w2.X2, w2.Y2));
                double ww2 = Math.Max(proj(w2.X1, w2.Y1), proj(w2.X2, w2.Y2));
                double tt = Math.Min(wt1, ww1);
                double tt2 = Math.Max(wt2, ww2);
                // When both faces stay within one unit of the segment's ends there is nothing to
                // extend.
                if (tt > -1 && tt2 < len + 1) continue;
                // w1Index is the face reaching farthest behind p and w2Index the face reaching
                // farthest past q; only other pairs that share that face can clip the extension on
                // that side.
                int w1Index = wt1 < ww1 ? ext.Item2 : ext.Item3;
                int w2Index = wt2 > ww2 ? ext.Item2 : ext.Item3;
                // If an aligned segment lies near an end, extension on that side is cancelled by
                // resetting it to the segment's own end.
                if (tt < -1 && HasNearbyAlignedSegment(wallEdges, px, py, ux, uy, mid.Thickness, ext.Item2, ext.Item3))
                    tt = 0;
                if (tt2 > len + 1 && HasNearbyAlignedSegment(wallEdges, qx, qy, ux, uy, mid.Thickness, ext.Item2, ext.Item3))
                    tt2 = len;
                for (int j = 0; j < extensions.Count; j++)
                {
                    if (j == i) continue;
                    var oe = extensions[j];
                    double o1  = proj(ranges[j][0], ranges[j][1]);
                    double o2  = proj(ranges[j][2], ranges[j][3]);
                    double oMin = Math.Min(o1, o2), oMax = Math.Max(o1, o2);
                    if (oe.Item2 == w1Index || oe.Item3 == w1Index)
                    {
                        // Stops the backward extension where another pair on the same face ends;
                        // e.g. len 1000, tt -500 and another pair spanning -800..-200 gives tt =
                        // min(0, max(-500, -200)) = -200.
                        if (tt < 0 && oMin < 0 && oMax > tt) tt = Math.Min(0, Math.Max(tt, oMax));
                    }
                    if (oe.Item2 == w2Index || oe.Item3 == w2Index)
                    {
                        // Mirror rule at the far end: with len 1000, tt2 1600 and another pair
                        // spanning 1300..1900, tt2 = max(1000, min(1600, 1300)) = 1300.
                        if (tt2 > len && oMax > len && oMin < tt2) tt2 = Math.Max(len, Math.Min(tt2, oMin));
                    }
                }
                // Min and Max keep the original span as the lower bound, so a segment can only
                // grow and is never shortened.
                double nx0 = px + ux * Math.Min(0, tt);
                double ny0 = py + uy * Math.Min(0, tt);
                double nx1 = px + ux * Math.Max(len, tt2);
                double ny1 = py + uy * Math.Max(len, tt2);
                mid.X1 = nx0; mid.Y1 = ny0;
                mid.X2 = nx1; mid.Y2 = ny1;
            }
        }
    }
}

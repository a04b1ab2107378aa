/*
 * Reads line and text geometry from one named block record of a DWG or DXF drawing, keeping only
 * entities whose explicit color matches the configured line or text index. It turns them into line
 * segments and text labels and scales both by GetMmPerUnit. PairParallelLines then tests every
 * pair of near-parallel lines, measures their gap with PerpendicularDistance and builds a centre
 * segment over their overlap with CreateOverlapSegment. FindNearestText matches a centre segment
 * to the closest label. The file also holds the handler's settings and revision state, an endpoint
 * spatial-hash lookup, and nested record types, including WallRecord, which is stored on Revit
 * elements as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using DwgReader = ACadSharp.IO.DwgReader;
using App.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CheckBoxSelection;
using QUANOVIO.Column;
using QUANOVIO.Shared;
using Resources;

namespace QUANOVIO.AutoWall
{
    /// <summary>
    /// External event handler for Auto Wall operations.
    /// </summary>
    public partial class WallEventHandler : IRevisionMatcher, IExternalEventHandler
    {
        // ────────────────────────────────────────────────────────────────
        // DWG parsing
        // ────────────────────────────────────────────────────────────────

        private (List<LineSegment> lines, List<WallQuery> labels) ReadCadGeometry()
        {
            // Both lists are returned empty rather than null when the named block record is
            // absent, so callers can iterate the result without checks.
            var lines = new List<LineSegment>();
            var labels = new List<WallQuery>();

            // A null or empty path and a path to a missing file raise different exceptions, and
            // both messages come from Lang.T in two languages.
            string cadPath = GetCadFilePath();
            if (string.IsNullOrEmpty(cadPath))
                throw new Exception(Lang.T("DXF file not found.", "DXF file non trovato."));
            if (!File.Exists(cadPath))
                throw new FileNotFoundException(Lang.T("DXF file not found: " + cadPath, "File DXF non trovato: " + cadPath));

            CadDocument doc;
            try
            {
                // The reader is chosen by a case-insensitive comparison of the file extension with
                // Strings.amJ(), and every other path goes to DxfReader.
                doc = cadPath.EndsWith(Strings.amJ(), StringComparison.OrdinalIgnoreCase)
                    ? DwgReader.Read(cadPath)
                    : DxfReader.Read(cadPath);
            }
            catch (Exception ex)
            {
                // Parser failures are rethrown as a plain Exception with only the message text, so
                // the original exception is not attached as the inner exception.
                throw new Exception(Lang.T("DXF parse error: " + ex.Message, "Errore lettura DXF: " + ex.Message));
            }

            // Only the named block record is read; without it nothing is returned.
            ACadSharp.Tables.BlockRecord paperBlock = null;
            // The first record whose name matches case-insensitively is used, and any later match
            // is ignored.
            foreach (var record in doc.BlockRecords)
            {
                if (record.Name.Equals(Strings.cKV(), StringComparison.OrdinalIgnoreCase))
                {
                    paperBlock = record;
                    break;
                }
            }

            if (paperBlock == null)
                return (lines, labels);

            foreach (var ent in paperBlock.Entities)
            {
                // Entities that CadLayers.Hidden reports are skipped before any type or color
                // test.
                if (CadLayers.Hidden(ent, false)) continue;

                // Only an explicit color index is compared. ByLayer or ByBlock entities get -1
                // from GetColorIndex, so they match LineColorIndex or TextColorIndex only if that
                // setting is -1.
                short color = GetColorIndex(ent);

                // LINE entities.
                if (ent is ACadSharp.Entities.Line ln && color == LineColorIndex)
                {
                    AddSegment(lines, ln.StartPoint.X, ln.StartPoint.Y,
                                ln.EndPoint.X, ln.EndPoint.Y);
                    continue;
                }

                // LWPOLYLINE: one segment per edge, closing edge when closed.
                if (ent is LwPolyline lwp && color == LineColorIndex)
                {
                    // Vertices are copied to a list for indexed access. An open three-vertex
                    // polyline gives edges 0-1 and 1-2, and a closed one adds 2-0. A single vertex
                    // yields no segment.
                    var verts = lwp.Vertices.ToList();
                    for (int i = 0; i < verts.Count - 1; i++)
                        AddSegment(lines, verts[i].Location.X, verts[i].Location.Y,
                                    verts[i + 1].Location.X, verts[i + 1].Location.Y);
                    if (lwp.IsClosed && verts.Count > 1)
                        AddSegment(lines, verts[verts.Count - 1].Location.X, verts[verts.Count - 1].Location.Y,
                                    verts[0].Location.X, verts[0].Location.Y);
                    continue;
                }

                // TEXT.
                if (ent is TextEntity t && color == TextColorIndex)
                {
                    // Null or whitespace-only text produces no label.
                    string txt = t.Value?.Trim();
                    if (!string.IsNullOrEmpty(txt))
                    {
                        var pos = GetTextAnchor(t);
                        labels.Add(new WallQuery { OriginX = pos.X, OriginY = pos.Y, TypeName = txt });
                    }
                    continue;
                }

                // MTEXT — strip formatting codes.
                if (ent is MText mt && color == TextColorIndex)
                {
                    // A null MText value falls back to Strings.p() before formatting is stripped,
                    // and a result that is empty after stripping adds no label.
                    string raw = mt.Value?.Trim() ?? Strings.p();
                    string txt = StripFormatting(raw);
                    if (!string.IsNullOrEmpty(txt))
                    {
                        var pos = GetMTextAnchor(mt);
                        labels.Add(new WallQuery { OriginX = pos.X, OriginY = pos.Y, TypeName = txt });
                    }
                    continue;
                }
            }

            // Scaling runs only after all entities are collected. The length filter in AddSegment
            // therefore worked in raw drawing units, while the returned lines and label positions
            // are in scaled units.
            ScaleGeometry(GetMmPerUnit(), labels, new List<LineSegment>[] { lines });
            return (lines, labels);
        }

        /// <summary>
        /// TEXT position: insertion point for left/baseline text, alignment point otherwise;
        /// falls back to the other point when the chosen one is at the origin.
        /// </summary>
        private static CSMath.XYZ GetTextAnchor(TextEntity t)
        {
            // Left/baseline is the only alignment for which the insertion point is tried first.
            bool baseline = t.HorizontalAlignment == TextHorizontalAlignment.Left &&
                            t.VerticalAlignment == TextVerticalAlignmentType.Baseline;
            CSMath.XYZ insert = baseline ? t.InsertPoint : t.AlignmentPoint;
            // The origin test is exact, so text really placed at 0,0 is moved to the other point
            // whenever that point is non-zero.
            if (insert.X == 0.0 && insert.Y == 0.0)
            {
                CSMath.XYZ alt = baseline ? t.AlignmentPoint : t.InsertPoint;
                if (alt.X != 0.0 || alt.Y != 0.0)
                    insert = alt;
            }
            return insert;
        }

        /// <summary>
        /// MText always prefers its insertion point. It uses the alignment point only when the
        /// insertion point is exactly 0,0 and the alignment point is not.
        /// </summary>
        private static CSMath.XYZ GetMTextAnchor(MText t)
        {
            CSMath.XYZ insert = t.InsertPoint;
            if (insert.X == 0.0 && insert.Y == 0.0)
            {
                CSMath.XYZ align = t.AlignmentPoint;
                if (align.X != 0.0 || align.Y != 0.0)
                    insert = align;
            }
            return insert;
        }

        /// <summary>
        /// Returns the explicit color index, or -1 for ByLayer, ByBlock or an object that is not an
        /// Entity.
        /// </summary>
        private static short GetColorIndex(CadObject ent)
        {
            if (ent is Entity entity)
            {
                var col = entity.Color;
                if (!col.IsByLayer && !col.IsByBlock) return col.Index;
            }
            return -1;
        }

        /// <summary>Layer-inherited color index when the entity color is ByLayer or ByBlock.</summary>
        private static short GetEffectiveColorIndex(CadObject ent)
        {
            if (ent is Entity entity)
            {
                var col = entity.Color;
                // An explicit color returns directly. Otherwise the layer's color index is
                // returned, and the result is -1 when there is no layer or reading it throws.
                if (!col.IsByLayer && !col.IsByBlock) return col.Index;
                try
                {
                    if (entity.Layer != null)
                    {
                        var lc = entity.Layer.Color;
                        return lc.Index;
                    }
                }
                catch { /* ignore */ }
            }
            return -1;
        }

        private static void AddSegment(List<LineSegment> lines,
            double x1, double y1, double x2, double y2)
        {
            // Segments whose Len is not above 1.0 are dropped, which also removes zero-length
            // edges from repeated polyline vertices.
            var seg = new LineSegment { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
            if (seg.Len > 1.0)
                lines.Add(seg);
        }

        // ────────────────────────────────────────────────────────────────
        // Label parsing & wall pairing
        // ────────────────────────────────────────────────────────────────

        private static string StripFormatting(string raw)
        {
            // Braces are dropped and each backslash code up to its semicolon is skipped. Example:
            // "{\fArial;Wall 200}" becomes "Wall 200".
            var sb = new StringBuilder();
            bool inFormat = false;
            foreach (char c in raw)
            {
                if (c == '{' || c == '}') continue;
                // A backslash with no later semicolon drops every remaining character.
                if (c == '\\') { inFormat = true; continue; }
                if (inFormat && c == ';') { inFormat = false; continue; }
                if (!inFormat) sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Pair near-parallel lines whose perpendicular gap lies within
        /// [MinWallWidthMm, MaxWallWidthMm] and emit one centre segment per pair.
        /// When label thicknesses are given, a pair is kept only if one of them is within tolerance.
        /// </summary>
        private List<WallSegment> PairParallelLines(
            List<LineSegment> lines, List<double> thicknesses, double labelTolMm)
        {
            var segments = new List<WallSegment>();
            // Example: 2 degrees is about 0.0349 rad, so AreParallel accepts a cross product up to
            // about 0.0349.
            double tolRad = AngleToleranceDeg * Math.PI / 180.0; // degrees → radians

            // A null or empty thickness list disables the gate. Example: with thicknesses {100,
            // 250}, a tolerance of 15 and a width of 200, the closest difference is 50, which
            // exceeds 15.01, so the pair is rejected.
            bool labelGateEnabled = thicknesses != null && thicknesses.Count > 0;

            // Each unordered pair is tested once, so cost grows with the square of the line count,
            // and one line can join several pairs and yield several centre segments.
            for (int i = 0; i < lines.Count; i++)
            {
                for (int j = i + 1; j < lines.Count; j++)
                {
                    double width;

                    // Example: l1 from (0,0) to (1000,0) and l2 from (100,200) to (900,200) are
                    // parallel with width 200, which passes limits of 50 and 800 (each widened by
                    // 0.01).
                    var l1 = lines[i];
                    var l2 = lines[j];

                    // Angle check
                    if (!AreParallel(l1, l2, tolRad)) continue;

                    // Perpendicular distance
                    width = PerpendicularDistance(l1, l2);

                    // Check thickness range
                    if (width < MinWallWidthMm - 0.01 ||
                        width > MaxWallWidthMm + 0.01)
                        continue;

                    // Label gate: accept only if at least one label thickness is within tolerance.
                    if (labelGateEnabled && thicknesses.Min(thickness => Math.Abs(thickness - width)) > labelTolMm + 0.01)
                        continue;

                    // Continuing the example, the centre segment runs from (100,100) to (900,100)
                    // with Thickness 200. A pair whose overlap is under 1 unit returns null and is
                    // skipped.
                    var segment = CreateOverlapSegment(l1, l2, width);
                    if (segment == null) continue;

                    segments.Add(segment);
                }
            }

            return segments;
        }

        // ────────────────────────────────────────────────────────────────
        // Geometry helpers
        // ────────────────────────────────────────────────────────────────

        private static bool AreParallel(LineSegment a, LineSegment b, double tolRad)
        {
            // Dir is treated as a unit vector, so the cross product equals the sine of the angle.
            // Its absolute value means lines drawn in opposite directions also count as parallel.
            var (adx, ady) = a.Dir;
            var (bdx, bdy) = b.Dir;
            // A zero direction is never parallel to anything.
            if (adx == 0 && ady == 0) return false;
            if (bdx == 0 && bdy == 0) return false;
            // cross product magnitude ≈ sin(angle between them)
            double cross = Math.Abs(adx * bdy - ady * bdx);
            return cross <= Math.Sin(tolRad) + 1e-9;
        }

        /// <summary>Perpendicular distance from the start of line2 to line1 (infinite lines).</summary>
        private static double PerpendicularDistance(LineSegment l1, LineSegment l2)
        {
            // l1's Dir must be unit length for this projection. Only l2's start is measured, which
            // is exact for truly parallel lines. Example: l1 along the x axis from (0,0) and l2
            // starting at (300,150) give dot 300, perpendicular part (0,150) and distance 150.
            var (ux, uy) = l1.Dir;
            double vx = l2.X1 - l1.X1;
            double vy = l2.Y1 - l1.Y1;
            // perpendicular component of v onto u
            double dot = vx * ux + vy * uy;
            double px = vx - dot * ux;
            double py = vy - dot * uy;
            return Math.Sqrt(px * px + py * py);
        }

        /// <summary>
        /// Build the centre segment of two parallel lines over their overlap along line1.
        /// Returns null when the overlap is shorter than 1 unit.
        /// </summary>
        private static WallSegment CreateOverlapSegment(LineSegment l1, LineSegment l2, double gapMm)
        {
            // t values are distances along l1 from its start, and the overlap interval is clamped
            // to [0, len1].
            var (ux, uy) = l1.Dir;
            double len1 = l1.Len;

            // Both ends of l2 are projected as distances along l1 from l1's start. The swap makes
            // a reversed l2 still give t2Start ≤ t2End.
            double t2Start = (l2.X1 - l1.X1) * ux + (l2.Y1 - l1.Y1) * uy;
            double t2End = (l2.X2 - l1.X1) * ux + (l2.Y2 - l1.Y1) * uy;
            if (t2Start > t2End) (t2Start, t2End) = (t2End, t2Start);

            // Example: with l1 of length 1000 and l2 projecting to [-200, 600], the overlap is [0,
            // 600]. Disjoint lines give a negative overlap and return null.
            double tStart = Math.Max(0.0, t2Start);
            double tEnd = Math.Min(len1, t2End);
            double overlap = tEnd - tStart;
            if (overlap < 1.0) return null;

            // The ends of the overlap on l1 are projected onto l2 to find the matching points on
            // the other face. The midpoints of each pair form the centre line.
            double aStartX = l1.X1 + tStart * ux;
            double aStartY = l1.Y1 + tStart * uy;
            double aEndX = l1.X1 + tEnd * ux;
            double aEndY = l1.Y1 + tEnd * uy;

            var (vx, vy) = l2.Dir;

            double projStart = (aStartX - l2.X1) * vx + (aStartY - l2.Y1) * vy;
            double bStartX = l2.X1 + projStart * vx;
            double bStartY = l2.Y1 + projStart * vy;

            double projEnd = (aEndX - l2.X1) * vx + (aEndY - l2.Y1) * vy;
            double bEndX = l2.X1 + projEnd * vx;
            double bEndY = l2.Y1 + projEnd * vy;

            // Thickness carries the measured gap, not a label value.
            return new WallSegment
            {
                X1 = (aStartX + bStartX) * 0.5,
                Y1 = (aStartY + bStartY) * 0.5,
                X2 = (aEndX + bEndX) * 0.5,
                Y2 = (aEndY + bEndY) * 0.5,
                Thickness = gapMm
            };
        }

        /// <summary>Text of the label nearest to the segment, if within tolerance.</summary>
        private static string FindNearestText(WallSegment segment, List<WallQuery> labels, double tolMm)
        {
            // No labels, or a segment whose squared length is below 1e-12, yields null.
            if (labels.Count == 0) return null;
            double dx = segment.X2 - segment.X1, dy = segment.Y2 - segment.Y1;
            double lenSq = dx * dx + dy * dy;
            if (lenSq < 1e-12) return null;

            WallQuery best = null;
            double bestDist = double.MaxValue;

            foreach (var label in labels)
            {
                double ax = label.OriginX - segment.X1;
                double ay = label.OriginY - segment.Y1;
                // t is the label's projection as a fraction of the segment, clamped to [0,1] so
                // that distance past an end is measured to that endpoint. Example: for segment
                // (0,0)-(1000,0) and a label at (1200,300), t clamps to 1 and the distance is
                // about 360.6.
                double t = (ax * dx + ay * dy) / lenSq;
                t = Math.Max(0, Math.Min(1, t));
                double closestX = segment.X1 + t * dx;
                double closestY = segment.Y1 + t * dy;
                double ex = label.OriginX - closestX;
                double ey = label.OriginY - closestY;
                double d = Math.Sqrt(ex * ex + ey * ey);
                // The strict comparison keeps the first label on ties.
                if (d < bestDist)
                {
                    bestDist = d;
                    best = label;
                }
            }

            // The nearest label is still rejected if it is farther than the tolerance plus 0.01.
            if (bestDist > tolMm + 0.01) return null;
            return best?.TypeName;
        }

        /// <summary>Convert mm to internal feet using Revit unit utility.</summary>
        private static double MmToInternalUnits(double mm) =>
            UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);

        /// <summary>
        /// These lists and strings hold state between calls on this handler instance. The lists
        /// start empty.
        /// </summary>
        private List<ColumnRevisionRow> revisionRows = new List<ColumnRevisionRow>();
        private string revisionSummaryText = Strings.p();

        // ── Wall Revision state ─────────────────────────────────────────────
        private string lastApplyMessage = Strings.p();
        private List<KeyValuePair<ElementId, WallRecord>> pendingUpdates =
            new List<KeyValuePair<ElementId, WallRecord>>();
        private List<Level> levels = new List<Level>();
        private List<WallTypeItem> availableTypes = new List<WallTypeItem>();
        private string cadFileName = Strings.p();

        private short defaultLineColorIndex = 4;
        private short defaultTextColorIndex = 4;
        private double defaultMinWidthMm = 50;
        private double defaultMaxWidthMm = 800;
        private double defaultHeightMm = 3000;
        private double angleToleranceDeg = 2;
        private double thicknessToleranceMm = 15;
        private double maxLabelDistanceMm = 1500;

        private short archLineColorIndex = 3;
        private short structRefColorIndex = 1;
        private double singleLineMaxRefMm = 600;
        private short leaderColorIndex = 5;
        private double leaderHitToleranceMm = 200;
        /// <summary>
        /// cadLevelId starts as InvalidElementId, which refers to no element.
        /// </summary>
        private ElementId cadLevelId = ElementId.InvalidElementId;

        private List<ColumnResultRow> createdRows = new List<ColumnResultRow>();

        private List<ColumnResultRow> resultRows = new List<ColumnResultRow>();
        private string placementSummary = Strings.p();
        private bool extendSingleFace = true;

        /// <summary>
        /// labelCounts is readonly, so the dictionary instance is fixed while its entries can
        /// change.
        /// </summary>
        private readonly Dictionary<string, int> labelCounts = new Dictionary<string, int>();
        /// <summary>
        /// cachedMmPerUnit starts at 1.0, a factor that leaves values unchanged.
        /// </summary>
        private double cachedMmPerUnit = 1.0;

        // ────────────────────────────────────────────────────────────────
        // Identity transform
        // ────────────────────────────────────────────────────────────────
        private static readonly AffineTransform identityTransform = new AffineTransform
        {
            offsetX = 0, offsetY = 0,
            scaleX = 1, scaleY = 1,
            rotationCos = 1, rotationSin = 0
        };

        /// <summary>X of endpoint <paramref name="i"/> (two endpoints per segment).</summary>
        private static double GetAxisX(int i, ref GridIndex grid) =>
            i % 2 != 0 ? grid.Segments[i / 2].X2 : grid.Segments[i / 2].X1;

        /// <summary>
        /// Endpoint index i maps to segment i/2, with even i as the start and odd i as the end.
        /// Example: i = 5 reads Segments[2].Y2.
        /// </summary>
        private static double GetAxisY(int i, ref GridIndex grid) =>
            i % 2 != 0 ? grid.Segments[i / 2].Y2 : grid.Segments[i / 2].Y1;

        // ────────────────────────────────────────────────────────────────
        // Spatial hash
        // ────────────────────────────────────────────────────────────────

        internal static long PackCellKey(long ix, long iy) =>
            (ix << 32) ^ (uint)iy;

        /// <summary>Return endpoints within distance 2 of endpoint i, excluding i.</summary>
        private static List<int> FindNearbyIndices(int i, ref GridIndex grid)
        {
            // Points are binned into cells of size 2 with Floor, so negative coordinates bin
            // correctly. grid.Cells must be keyed by PackCellKey over the same binning.
            // PackCellKey puts ix in the high 32 bits and XORs in iy as unsigned, so a negative iy
            // does not spill into the high bits.
            var list = new List<int>();
            double x = GetAxisX(i, ref grid);
            double y = GetAxisY(i, ref grid);
            long binX = (long)Math.Floor(x / 2.0);
            long binY = (long)Math.Floor(y / 2.0);

            // The 3 by 3 cell block covers every point within distance 2, because the cell size
            // equals the radius. Example: (3.9, 0.1) is in bin (1,0), and (5.5, -1.0) in bin
            // (2,-1) is found with squared distance 3.77.
            for (long dx = -1; dx <= 1; dx++)
            {
                for (long dy = -1; dy <= 1; dy++)
                {
                    if (!grid.Cells.TryGetValue(PackCellKey(binX + dx, binY + dy), out var indices)) continue;
                    foreach (int j in indices)
                    {
                        if (j == i) continue;
                        double ddx = GetAxisX(j, ref grid) - x;
                        double ddy = GetAxisY(j, ref grid) - y;
                        // Squared distances are compared with 4 to avoid a square root. Every
                        // other endpoint at the same location is included.
                        if (ddx * ddx + ddy * ddy <= 4.0)
                            list.Add(j);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the Euclidean length, not its square.
        /// </summary>
        internal static double SegmentLength2(WallSegment seg) =>
            Math.Sqrt((seg.X2 - seg.X1) * (seg.X2 - seg.X1) +
                      (seg.Y2 - seg.Y1) * (seg.Y2 - seg.Y1));

        /// <summary>
        /// Dots the segment's midpoint with dir. With a unit dir, the difference between two
        /// results is the offset of the midpoints along that direction.
        /// </summary>
        private static double ProjectOnDirection(LineSegment seg, ref Direction2D dir) =>
            (seg.X1 + seg.X2) * 0.5 * dir.X +
            (seg.Y1 + seg.Y2) * 0.5 * dir.Y;

        // ────────────────────────────────────────────────────────────────
        // Nested types
        // ────────────────────────────────────────────────────────────────

        internal class SettingsSnapshot
        {
            /// <summary>
            /// Fields are public and mutable, and layerNames starts as an empty list rather than
            /// null.
            /// </summary>
            public short ColorIndexLine;
            public short ColorIndexText;
            public short LayerIndex;
            public short StyleIndex;
            public short JustifyIndex;
            public bool useLevelOffset;
            public bool useJoinTrim;
            public bool useBaseAlign;
            public double minLengthMm;
            public double maxLengthMm;
            public double heightMm;
            public double offsetMm;
            public double baseOffsetMm;
            public double spacingMm;
            public double toleranceMm;
            public List<string> layerNames = new List<string>();
        }

        /// <summary>
        /// Create fills the record from a segment and Revit values, SaveTo and LoadFrom pass it
        /// through ColumnStorage as JSON, and ToSegment rebuilds a WallSegment.
        /// </summary>
        internal class WallRecord
        {
            /// <summary>
            /// Every new record starts at version 1.
            /// </summary>
            public int version = 1;
            public string wallTypeName;
            public int wallKind;
            public double startX;
            public double startY;
            public double endX;
            public double endY;
            public double wallHeight;
            public string layerName;
            public double originX;
            public double originY;
            public double directionX;
            public double directionY;
            public string uniqueId;
            public SettingsSnapshot parameters;

            internal static WallRecord Create(WallSegment segment, string typeName, int kind,
                SettingsSnapshot settings, XYZ origin, XYZ direction, WallType wallType)
            {
                // wallType may be null, which leaves uniqueId null. origin and direction are
                // dereferenced, so they must not be null, and only their X and Y are kept.
                var record = new WallRecord
                {
                    wallTypeName = typeName,
                    wallKind = kind,
                    parameters = settings,
                    uniqueId = wallType?.UniqueId
                };
                // A null segment leaves the start, end, height and layer fields at their defaults.
                if (segment != null)
                    record.ApplySegment(segment);
                record.originX = origin.X;
                record.originY = origin.Y;
                record.directionX = direction.X;
                record.directionY = direction.Y;
                return record;
            }

            /// <summary>
            /// ApplySegment and ToSegment mirror each other, mapping Thickness to wallHeight and
            /// NameFilter to layerName, so a round trip returns the same values.
            /// </summary>
            internal void ApplySegment(WallSegment segment)
            {
                startX = segment.X1;
                startY = segment.Y1;
                endX = segment.X2;
                endY = segment.Y2;
                wallHeight = segment.Thickness;
                layerName = segment.NameFilter;
            }

            internal WallSegment ToSegment()
            {
                return new WallSegment
                {
                    X1 = startX,
                    Y1 = startY,
                    X2 = endX,
                    Y2 = endY,
                    Thickness = wallHeight,
                    NameFilter = layerName
                };
            }

            /// <summary>
            /// MemberwiseClone is shallow, so the clone shares the original's SettingsSnapshot
            /// object.
            /// </summary>
            internal WallRecord Clone() => (WallRecord)MemberwiseClone();

            /// <summary>
            /// Persistence is left to ColumnStorage, so the stored form depends on its serializer.
            /// </summary>
            internal static void SaveTo(Element element, WallRecord record) =>
                ColumnStorage.SaveJson(element, record);

            internal static WallRecord LoadFrom(Element element) =>
                ColumnStorage.LoadJsonEntity<WallRecord>(element);
        }

        /// <summary>
        /// Adds the stored record, the rebuilt segment, the endpoints and the Revit wall and wall
        /// type to a ColumnRevisionRow.
        /// </summary>
        public class WallRevisionRow : ColumnRevisionRow
        {
            internal WallRecord record;
            internal WallSegment segment;
            internal bool isMoved;
            internal XYZ startPoint;
            internal XYZ endPoint;
            internal WallType wallType;
            internal Wall wall;
        }

        /// <summary>
        /// Pairs a wall with the record loaded from it.
        /// </summary>
        private class RevisionSourceInfo
        {
            public Wall wall;
            public WallRecord record;
        }

        /// <summary>
        /// Holds one segment with its matched wall type and label text.
        /// </summary>
        private class TraceResult
        {
            public WallSegment segment;
            public WallType wallType;
            public string label;
        }

        private class PendingWall
        {
            public XYZ startPoint;
            public XYZ endPoint;
            public WallType wallType;
            public string label;
            public bool isValid;
            public WallSegment segment;
            /// <summary>
            /// elementIds starts as an empty list, so callers can add to it without a null check.
            /// </summary>
            public List<ElementId> elementIds = new List<ElementId>();
        }

        /// <summary>Deletes warnings so the transaction commits without prompts.</summary>
        private class FailureWarningSuppressor : IFailuresPreprocessor
        {
            /// <summary>
            /// Only warnings are deleted; errors stay, and Continue lets Revit process them.
            /// Messages are copied with ToList before any deletion.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                foreach (FailureMessageAccessor message in failuresAccessor.GetFailureMessages().ToList())
                {
                    if (message.GetSeverity() == FailureSeverity.Warning)
                        failuresAccessor.DeleteWarning(message);
                }
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Every field except segments starts null, and segments starts empty.
        /// </summary>
        private class AnalysisResult
        {
            public List<LineSegment> walls;
            public List<LineSegment> secondaryWalls;
            public List<LineSegment> tertiaryWalls;
            public List<WallQuery> texts;
            public HashSet<WallQuery> uniqueTexts;
            public HashSet<int> indexSet;
            public List<double> distances;
            public Dictionary<string, int> typeCounts;
            public string groupName;
            public List<WallSegment> segments = new List<WallSegment>();
        }

        /// <summary>
        /// members starts null and must be assigned before use.
        /// </summary>
        private class GridCell
        {
            public double minX;
            public double minY;
            public double maxX;
            public double maxY;
            public List<int> members;
        }

        /// <summary>
        /// Applies scale, then rotation, then offset. Example: scale 2 on both axes with cos 0 and
        /// sin 1 maps (1,0) to (offsetX, offsetY + 2). identityTransform's values map each point to
        /// itself.
        /// </summary>
        private struct AffineTransform
        {
            public double offsetX;
            public double offsetY;
            public double scaleX;
            public double scaleY;
            public double rotationCos;
            public double rotationSin;

            public double TransformX(double x, double y) =>
                offsetX + x * scaleX * rotationCos - y * scaleY * rotationSin;

            public double TransformY(double x, double y) =>
                offsetY + x * scaleX * rotationSin + y * scaleY * rotationCos;
        }
    }
}

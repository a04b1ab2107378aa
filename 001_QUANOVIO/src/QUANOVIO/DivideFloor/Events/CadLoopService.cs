using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using Autodesk.Revit.DB;
using Strings = Resources.Strings;
using QUANOVIO.ParameterFill.Handlers;
using QUANOVIO.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solid = Autodesk.Revit.DB.Solid;
using XYZ = Autodesk.Revit.DB.XYZ;
using DwgReader = ACadSharp.IO.DwgReader;

namespace QUANOVIO.DivideFloor.Events
{
    /// <summary>
    /// Reads the loops painted with a chosen DWG/DXF colour and turns each closed loop into a vertical extrusion Solid.
    ///  - Read        : collects every entity by colour (Insert expanded recursively with its block transform, hidden
    ///                  layers skipped, Circle/Arc turned into polylines), converts the chosen colour to Revit feet with
    ///                  the file's units (corrected against the picked rectangle), joins open chains end to end into closed
    ///                  loops and sets aside loops nested inside larger ones as islands;
    ///  - BuildSolids : extrudes every outer loop between the given heights and reports the result.
    /// </summary>
    public static class CadLoopService
    {
        /// <summary>
        /// This holds one line per outer loop from the last BuildSolids call that got past its
        /// early returns.
        /// </summary>
        public static List<string> LoopDetail { get; private set; } = new();

        const double tolFt     = 1.0 / 304.8;    // 1 mm in feet (internal unit)

        public static CadLoopSet Read(CadPick pick, short color) => Read(pick, color, -999);
        public static CadLoopSet Read(CadPick pick, short color, short markColor)
        {
            var set = new CadLoopSet();

            // On this early return only Diag is set, so the loop lists and counts stay empty.
            if (pick == null || string.IsNullOrWhiteSpace(pick.FilePath) || !File.Exists(pick.FilePath)) { set.Diag = QUANOVIO.Shared.Lang.T("준비 안 됨: CAD 파일 경로 없음", "NOT READY: CAD file path missing"); return set; }

            var byColor = new Dictionary<short, List<LoopSegment>>();
            var dxfStats = new Dictionary<short, int>();   // every top-level entity's colour → count
            var skippedByType = new Dictionary<string, int>();
            int totalCount = 0, straightened = 0;
            double unitToMm = 1.0;
            string unitName = Strings.cm();

            CadDocument doc;
            try
            {
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (var fs = new FileStream(pick.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    doc = pick.FilePath.EndsWith(Strings.amJ(), StringComparison.OrdinalIgnoreCase)
                        ? DwgReader.Read(fs) : DxfReader.Read(fs);
                    // collect every top-level entity; Insert → block entities expanded recursively; hidden layers skipped
                    foreach (Entity top in doc.Entities)
                    {
                        totalCount++;
                        short topColor = GetColorIndex(top);
                        // Only top-level entities are counted here, and an Insert counts once
                        // under its own colour.
                        dxfStats[topColor] = dxfStats.TryGetValue(topColor, out int count) ? count + 1 : 1;
                        CollectEntity(top, byColor, null, null, ref straightened, skippedByType);
                    }
                    unitToMm = GetInsUnitsFactor(doc, out unitName);
                    set.WhereIsIt = BuildDiag(doc, totalCount);
                }
            }
            catch (Exception ex) { set.Diag = QUANOVIO.Shared.Lang.T("읽기 실패: " + ex.Message, "Read failed: " + ex.Message); return set; }

            // The survey is built before unit conversion, so widths and heights are in file units,
            // after the block transforms. It lists up to 12 colours, ordered by their larger span.
            set.ColorSurvey = BuildColorSurvey(byColor);

            // the extent of the collected geometry against the picked rectangle corrects the import scale
            double extFactor = ExtentFactor(byColor, pick.Bounds);
            // ExtentFactor compares the diagonal of every collected colour, not only the chosen
            // one, against the picked rectangle.
            if (extFactor > 0)
            {
                double snapped = SnapUnitFactor(extFactor);
                if (snapped > 0)
                {
                    // A snapped factor overrides the declared unit. For example, a raw ratio of 27
                    // is about 6% from 25.4, so the file is read as inches.
                    unitToMm = snapped;                                   // drives both file→mm AND mm→ft
                }
                else if (string.Equals(unitName, Strings.bCX(), StringComparison.OrdinalIgnoreCase))
                {
                    // This is reached only when the ratio snaps to nothing and unitName is still
                    // the initial name that GetInsUnitsFactor assigns before reading the header.
                    unitToMm = extFactor;                                 // no declared unit → take the ratio itself as the scale
                }
                // The suffix is appended whenever a ratio was found, including when neither branch
                // changed unitToMm.
                unitName += QUANOVIO.Shared.Lang.T(" (0.0.0 비교 교정)", " (corrected by 0.0.0 comparison)");
            }
            // Up to 10 skipped type names are listed, with the most frequent first.
            set.SkippedTypes = skippedByType.Count == 0 ? Strings.p() : string.Join(", ", skippedByType.OrderByDescending(kv => kv.Value).Take(10).Select(kv => $"{kv.Key}×{kv.Value}"));

            var painted = byColor.TryGetValue(color, out var bucket) ? bucket : new List<LoopSegment>();
            int paintedCount = painted.Count;
            set.Straightened = straightened;

            // spans of the painted geometry in file units, before conversion
            double rwMinX = double.MaxValue, rwMinY = double.MaxValue, rwMaxX = double.MinValue, rwMaxY = double.MinValue;
            foreach (var r in painted) foreach (var v in r.Points)
            { if (v.X < rwMinX) rwMinX = v.X; if (v.X > rwMaxX) rwMaxX = v.X; if (v.Y < rwMinY) rwMinY = v.Y; if (v.Y > rwMaxY) rwMaxY = v.Y; }
            set.RawExtentText = painted.Count == 0
                ? "—"
                : QUANOVIO.Shared.Lang.T($"원본 좌표 X {rwMinX:F6} ~ {rwMaxX:F6} (폭 {rwMaxX - rwMinX:F6})  Y {rwMinY:F6} ~ {rwMaxY:F6} (높이 {rwMaxY - rwMinY:F6})  [단위 {unitName} × {unitToMm:F4}mm]", "raw coords X " + rwMinX.ToString("F6") + " to " + rwMaxX.ToString("F6") + " (width " + (rwMaxX - rwMinX).ToString("F6") + ")  Y " + rwMinY.ToString("F6") + " to " + rwMaxY.ToString("F6") + " (height " + (rwMaxY - rwMinY).ToString("F6") + ")  [" + unitName + " x " + unitToMm.ToString("F4") + "mm]");

            set.UnitName = unitName;
            set.UnitToMm = unitToMm;
            // For example, in centimetres unitToFeet = 10 / 304.8 ≈ 0.0328, so 100 units become about 3.28
            // ft.
            double unitToFeet = unitToMm / 304.8;   // file unit → Revit feet (internal is feet)
            foreach (var loop in painted)
                for (int i = 0; i < loop.Points.Count; i++)
                {
                    var v = loop.Points[i];
                    var f = new XYZ(v.X * unitToFeet, v.Y * unitToFeet, 0);
                    var t = pick.Transform != null ? pick.Transform.OfPoint(f) : f;
                    // The painted list shares its lists with byColor, so from here on the chosen
                    // colour's bucket in byColor holds Revit feet rather than file units. Scaling
                    // happens before the pick transform, so the transform only ever sees feet.
                    loop.Points[i] = new XYZ(t.X, t.Y, 0); // Z → 0
                }
            // spans after conversion and transform, in Revit feet
            double aftMinX = double.MaxValue, aftMinY = double.MaxValue, aftMaxX = double.MinValue, aftMaxY = double.MinValue;
            foreach (var r in painted) foreach (var v in r.Points)
            { if (v.X < aftMinX) aftMinX = v.X; if (v.X > aftMaxX) aftMaxX = v.X; if (v.Y < aftMinY) aftMinY = v.Y; if (v.Y > aftMaxY) aftMaxY = v.Y; }
            set.HostExtentText = painted.Count == 0
                ? "—"
                : QUANOVIO.Shared.Lang.T($"Revit X {ProjUnits.Len(aftMinX, false)} ~ {ProjUnits.Len(aftMaxX, true)} (폭 {ProjUnits.Len(aftMaxX - aftMinX, true)})  Y {ProjUnits.Len(aftMinY, false)} ~ {ProjUnits.Len(aftMaxY, true)} (높이 {ProjUnits.Len(aftMaxY - aftMinY, true)})", "Revit X " + ProjUnits.Len(aftMinX, false) + " to " + ProjUnits.Len(aftMaxX, true) + " (width " + ProjUnits.Len(aftMaxX - aftMinX, true) + ")  Y " + ProjUnits.Len(aftMinY, false) + " to " + ProjUnits.Len(aftMaxY, true) + " (height " + ProjUnits.Len(aftMaxY - aftMinY, true) + ")");

            // ---- Join into closed loops, then split into outers and islands ----
            // closed segments are loops as they are; open chains are joined end to end and count as loops once they close.
            var allLoops = Join(painted, out int openChains);
            set.OpenChains = openChains;            // the chains that could not close at all
            // The island check runs only when no mark colour was requested, that is, through the
            // two-argument Read or an explicit -999. Islands are only counted and are never handed
            // to BuildSolids as holes.
            SplitIslands(allLoops, set, markColor == -999);

            // ---- MARK markers: painted-entity centers (separate colour), as Revit points on the current level ----
            if (markColor != -999 && byColor.TryGetValue(markColor, out var marks))
                foreach (var m in marks)
                {
                    if (m.Points.Count == 0) continue;
                    double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                    foreach (var v in m.Points) { if (v.X < minX) minX = v.X; if (v.X > maxX) maxX = v.X; if (v.Y < minY) minY = v.Y; if (v.Y > maxY) maxY = v.Y; }
                    // The mark is the centre of the entity's bounding box, not its area centroid.
                    // Scaling uses the same factor as the loops, unitToFeet.
                    var f = new XYZ((minX + maxX) / 2 * unitToMm / 304.8, (minY + maxY) / 2 * unitToMm / 304.8, 0);   // file unit → mm → Revit feet
                    var t = pick.Transform != null ? pick.Transform.OfPoint(f) : f;
                    set.Marks.Add(new XYZ(t.X, t.Y, 0));
                }

            // ---- Diagnostic ----
            string otherColors = string.Join(", ", dxfStats.OrderByDescending(kv => kv.Value).Take(10)
                .Select(kv => $"c{kv.Key}×{kv.Value}"));
            set.Diag =
                QUANOVIO.Shared.Lang.T($"파일 엔터티 {totalCount}건  ·  지정색(c{color}) {paintedCount}건", $"{totalCount} file entities  ·  {paintedCount} of color c{color}") +
                QUANOVIO.Shared.Lang.T($"  ·  루프 {set.LoopCount}개", $"  ·  loops {set.LoopCount}") +
                (openChains > 0 ? QUANOVIO.Shared.Lang.T($" (열린 체인 {openChains}건 — 실선 누락·끊김 의심)", $" (open chains {openChains} — possible missing/broken line)") : "") +
                (straightened > 0 ? QUANOVIO.Shared.Lang.T($"  ·  곡선 구간→꼭짓점 변환 {straightened}건", $"  ·  curve segments→vertices converted {straightened}") : "") +
                QUANOVIO.Shared.Lang.T(Strings.bck() + otherColors + Strings.bcL(), Strings.amq() + otherColors + Strings.bcl());
            return set;
        }

        /// <summary>Collect one entity; hidden-layer entities are skipped; Insert → expand the block's entities with the
        /// composed insert transform (children take the insert's colour); polylines and lines keep their vertices;
        /// Circle → closed 24-gon and Arc → 15°-segment polyline, both counted in Straightened. Every other type →
        /// counted by its own type name in skippedByType.</summary>
        static void CollectEntity(Entity ent, Dictionary<short, List<LoopSegment>> byColor, short? blockChildColor, Func<XYZ, XYZ> xform, ref int straightened, Dictionary<string, int> skippedByType)
        {
            // Hidden-layer entities are skipped at every depth, and the second argument tells
            // CadLayers whether the entity is inside a block.
            if (ent == null || CadLayers.Hidden(ent, blockChildColor.HasValue)) return;

            if (ent is Insert ins)
            {
                // The outermost Insert's colour is passed down to every nested level, so block
                // children never use their own colour.
                short resolvedColor = blockChildColor ?? GetColorIndex(ins);
                var childTransform = ComposeInsert(ins, xform);
                try
                {
                    var block = ins.Block;   // BlockRecord; Entities = children
                    if (block == null) return;
                    foreach (Entity child in block.Entities)
                        CollectEntity(child, byColor, resolvedColor, childTransform, ref straightened, skippedByType);
                }
                catch { }
                return;
            }

            short color = blockChildColor ?? GetColorIndex(ent);
            // The bucket is created before the type is known, so a colour holding only skipped
            // types ends up with an empty list. BuildColorSurvey and ExtentFactor tolerate this.
            if (!byColor.TryGetValue(color, out var bucket)) { bucket = new List<LoopSegment>(); byColor[color] = bucket; }

            Func<XYZ, XYZ> tx = v => xform != null ? xform(v) : v;
            if (ent is LwPolyline lw)
            {
                var ring = new LoopSegment { Closed = IsClosed(lw) };
                bool hasBulge = false;
                foreach (var v in lw.Vertices) { ring.Points.Add(tx(new XYZ(v.Location.X, v.Location.Y, 0))); if (System.Math.Abs(v.Bulge) > 1e-9) hasBulge = true; }
                // Bulge arcs are not tessellated: the vertices are kept as straight chords, and
                // the polyline is counted once no matter how many bulges it has.
                if (hasBulge) straightened++;   // counts only real curve approximations
                // Polylines with fewer than 2 vertices are dropped. A zero-length Line is still
                // added here and is removed later by CloseRun and Join.
                if (ring.Points.Count >= 2) bucket.Add(ring);
            }
            else if (ent is Polyline2D p2)
            {
                var ring = new LoopSegment { Closed = IsClosed(p2) };
                foreach (var v in p2.Vertices) ring.Points.Add(tx(new XYZ(v.Location.X, v.Location.Y, 0)));
                if (ring.Points.Count >= 2) bucket.Add(ring);
            }
            else if (ent is Polyline3D p3)
            {
                var ring = new LoopSegment { Closed = IsClosed(p3) };
                foreach (var v in p3.Vertices) ring.Points.Add(tx(new XYZ(v.Location.X, v.Location.Y, 0)));
                if (ring.Points.Count >= 2) bucket.Add(ring);
            }
            else if (ent is ACadSharp.Entities.Line line)
            {
                var ring = new LoopSegment();   // ends only — a straight segment isn't a curve approximation, doesn't count toward Straightened
                ring.Points.Add(tx(new XYZ(line.StartPoint.X, line.StartPoint.Y, 0)));
                ring.Points.Add(tx(new XYZ(line.EndPoint.X, line.EndPoint.Y, 0)));
                bucket.Add(ring);
            }
            else if (ent is ACadSharp.Entities.Circle circle)
            {
                // a circle is a closed loop → N-gon polyline
                var ring = new LoopSegment { Closed = true };
                double radius = circle.Radius; CSMath.XYZ center = circle.Center;
                // This always evaluates to 24, so vertices sit 15° apart. The first point is not
                // repeated, because Closed marks the loop.
                int spanCount = Math.Max(12, (int)Math.Ceiling(24.0));   // flat 24, never below 12
                for (int i = 0; i < spanCount; i++)
                {
                    double ang = 2 * Math.PI * i / spanCount;
                    ring.Points.Add(tx(new XYZ(center.X + radius * Math.Cos(ang), center.Y + radius * Math.Sin(ang), 0)));
                }
                bucket.Add(ring);
                straightened++;
            }
            else if (ent is ACadSharp.Entities.Arc arc)
            {
                var ring = new LoopSegment();
                double radius = arc.Radius; CSMath.XYZ center = arc.Center;
                double startAngle = arc.StartAngle; double endAngle = arc.EndAngle;
                // Angles are in radians. For example, 350° to 10° becomes a 20° sweep, which gives
                // 2 segments and 3 points, while a 90° arc gives 6 segments and 7 points.
                if (endAngle < startAngle) endAngle += 2 * Math.PI;   // strict CCW sweep: both endpoints land on the arc
                double sweep = endAngle - startAngle;
                int segmentCount = Math.Max(2, (int)Math.Ceiling(sweep / (Math.PI / 12)));   // flat 15°/segment (24 per full circle)
                for (int i = 0; i <= segmentCount; i++)
                {
                    double ang = startAngle + sweep * i / segmentCount;
                    ring.Points.Add(tx(new XYZ(center.X + radius * Math.Cos(ang), center.Y + radius * Math.Sin(ang), 0)));
                }
                bucket.Add(ring);
                straightened++;
            }
            else
            {
                // Everything else (Dimension / MText / Text / MLine / Spline / etc.) is counted by type name
                // so the shortfall stays explainable.
                if (skippedByType != null)
                {
                    string typeName; try { typeName = ent.GetType().Name; } catch { typeName = Strings.cm(); }
                    skippedByType[typeName] = skippedByType.TryGetValue(typeName, out int count) ? count + 1 : 1;
                }
            }
        }

        static short GetColorIndex(Entity ent)
        {
            // This is the entity's own colour index as stored, with no layer colour resolved here.
            // A failed read buckets the entity under -1.
            try { ACadSharp.Color col = ent.Color; return col.Index; } catch { return -1; }
        }

        /// <summary>Snap a raw factor to the nearest standard mm-per-unit value (mm/cm/inch/dm/ft/m);
        /// returns 0 when the nearest one is off by a factor of 1.6 or more.</summary>
        static double SnapUnitFactor(double rawFactor)
        {
            double[] standards = { 1.0, 10.0, 25.4, 100.0, 304.8, 1000.0 };
            double best = 0, bestLog = double.MaxValue;
            foreach (double standard in standards)
            {
                double logDistance = Math.Abs(Math.Log(rawFactor / standard));
                if (logDistance < bestLog) { bestLog = logDistance; best = standard; }
            }
            // ln(1.6) ≈ 0.47. For example, a raw factor of 500 is 1.64× from 304.8 (ln ≈ 0.495)
            // and 2× from 1000, so the result is 0.
            return bestLog < Math.Log(1.6) ? best : 0;
        }

        /// <summary>File-unit → mm scale resolved from the geometry itself: the diagonal of the picked rectangle
        /// (Revit feet → mm) over the diagonal of all collected geometry in file units.
        /// Returns 0 when there's nothing to compare against.</summary>
        static double ExtentFactor(Dictionary<short, List<LoopSegment>> byColor, Autodesk.Revit.DB.BoundingBoxXYZ bounds)
        {
            if (bounds == null || bounds.Min == null || bounds.Max == null) return 0;
            double lMinX = double.MaxValue, lMinY = double.MaxValue, lMaxX = double.MinValue, lMaxY = double.MinValue;
            foreach (var kv in byColor)
                foreach (var ring in kv.Value)
                    foreach (var v in ring.Points)
                    { if (v.X < lMinX) lMinX = v.X; if (v.X > lMaxX) lMaxX = v.X; if (v.Y < lMinY) lMinY = v.Y; if (v.Y > lMaxY) lMaxY = v.Y; }
            // No collected vertex at all means there is no span to compare, so the result is 0.
            if (lMinX == double.MaxValue) return 0;
            double geometrySpan = Math.Sqrt((lMaxX - lMinX) * (lMaxX - lMinX) + (lMaxY - lMinY) * (lMaxY - lMinY));
            if (geometrySpan < 1e-9) return 0;
            double boundsWidth = Math.Abs(bounds.Max.X - bounds.Min.X), boundsHeight = Math.Abs(bounds.Max.Y - bounds.Min.Y);
            double revitSpanMm = Math.Sqrt(boundsWidth * boundsWidth + boundsHeight * boundsHeight) * 304.8;   // rectangle diagonal, Revit feet→mm
            if (revitSpanMm < 1e-6) return 0;
            // For example, a 30 × 40 ft rectangle has a diagonal of 50 ft, or 15240 mm. Geometry
            // with a 15240-unit diagonal gives 1 (mm), and one with a 15.24-unit diagonal gives
            // 1000 (m).
            double factor = revitSpanMm / geometrySpan;
            return (factor > 1e-3 && factor < 1e6) ? factor : 0;   // sanity bounds — protect against a completely degenerate/garbage input pair
        }

        internal static double GetInsUnitsFactor(CadDocument doc, out string name)
        {
            name = Strings.bCX();
            try {
                var units = doc.Header.InsUnits;
                name = units.ToString();
                switch (units)
                {
                    case ACadSharp.Types.Units.UnitsType.Millimeters: return 1.0;
                    case ACadSharp.Types.Units.UnitsType.Centimeters: return 10.0;
                    case ACadSharp.Types.Units.UnitsType.Decimeters: return 100.0;
                    case ACadSharp.Types.Units.UnitsType.Meters: return 1000.0;
                    case ACadSharp.Types.Units.UnitsType.Kilometers: return 1e6;
                    case ACadSharp.Types.Units.UnitsType.Inches: return 25.4;
                    case ACadSharp.Types.Units.UnitsType.Feet: return 304.8;
                    case ACadSharp.Types.Units.UnitsType.Yards: return 914.4;
                    case ACadSharp.Types.Units.UnitsType.Miles: return 1609344.0;
                    case ACadSharp.Types.Units.UnitsType.Microns: return 0.001;
                    case ACadSharp.Types.Units.UnitsType.Nanometers: return 1e-6;
                    case ACadSharp.Types.Units.UnitsType.Mils: return 0.0254;
                    default: return 1.0;
                }
            } catch { return 1; }
        }

        private static string BuildDiag(CadDocument doc, int totalEntities)
        {
            var parts = new List<string> { QUANOVIO.Shared.Lang.T($"엔터티 {totalEntities}건", $"{totalEntities} entities") };
            // blocks flagged as external references (XRef / overlay)
            var xrefNames = new List<string>();
            try
            {
                foreach (var record in doc.BlockRecords)
                {
                    bool isXref = false;
                    // Flag reads that fail leave the record counted as not external, so
                    // diagnostics never abort the read.
                    try { isXref = (record.Flags & ACadSharp.Tables.BlockTypeFlags.XRef) != 0 || (record.Flags & ACadSharp.Tables.BlockTypeFlags.XRefOverlay) != 0; } catch { }
                    if (isXref) { string name = Strings.cm(); try { name = record.Name; } catch { } xrefNames.Add(name); }
                }
            }
            catch { }
            if (xrefNames.Count > 0)
            {
                parts.Add(QUANOVIO.Shared.Lang.T($"다이나믹 블록 {xrefNames.Count}종: {string.Join(", ", xrefNames.Take(5))}", $"dynamic blocks {xrefNames.Count}: {string.Join(", ", xrefNames.Take(5))}"));
            }
            // entities held by the paper-space block records
            try
            {
                int anonCount = 0;
                foreach (var record in doc.BlockRecords)
                {
                    string name = record.Name ?? "";
                    // The name test uses a resource string. Every entity in a matching block
                    // record is added to the count.
                    if (name.StartsWith(Strings.bcO(), StringComparison.OrdinalIgnoreCase) || name.Equals(Strings.bcO(), StringComparison.OrdinalIgnoreCase))
                    {
                        try { anonCount += record.Entities.Count; } catch { }
                    }
                }
                if (anonCount > 0) parts.Add(QUANOVIO.Shared.Lang.T($"PAPERSPACE 엔터티 {anonCount}건", $"{anonCount} paperspace entities"));
            }
            catch { }
            return string.Join(" · ", parts);
        }

        static string BuildColorSurvey(Dictionary<short, List<LoopSegment>> byColor)
        {
            var stats = new List<KeyValuePair<double, string>>();
            foreach (var kv in byColor)
            {
                double mnX = double.MaxValue, mnY = double.MaxValue, mxX = double.MinValue, mxY = double.MinValue;
                int pointCount = 0;
                foreach (var loop in kv.Value)
                    foreach (var v in loop.Points)
                    {
                        pointCount++;
                        if (v.X < mnX) mnX = v.X; if (v.X > mxX) mxX = v.X;
                        if (v.Y < mnY) mnY = v.Y; if (v.Y > mxY) mxY = v.Y;
                    }
                if (pointCount == 0) continue;
                double w = mxX - mnX, h = mxY - mnY;
                double span = Math.Max(w, h);
                stats.Add(new KeyValuePair<double, string>(span, QUANOVIO.Shared.Lang.T($"색{kv.Key,3}: {kv.Value.Count,5}건   {w:F3} × {h:F3}", $"c{kv.Key,3}: {kv.Value.Count,5} entities   {w:F3} × {h:F3}")));
            }
            if (stats.Count == 0) return QUANOVIO.Shared.Lang.T("(painted geometry 없음)", "(no painted geometry)");
            return QUANOVIO.Shared.Lang.T("검출 색: ", "Detected colors: ") + string.Join("   ·   ", stats.OrderByDescending(s => s.Key).Take(12).Select(s => s.Value));
        }

        // Segment of painted geometry, Closed flag, polyline close test
        class LoopSegment { public List<XYZ> Points = new List<XYZ>(); public bool Closed; }

        static bool IsClosed(LwPolyline p) { try { return p.IsClosed; } catch { return false; } }
        static bool IsClosed(Polyline2D p) { try { return p.IsClosed; } catch { return false; } }
        static bool IsClosed(Polyline3D p) { try { return p.IsClosed; } catch { return false; } }

        /// <summary>
        /// Compose an Insert (block reference) transform: block geometry local coords → subtract block BasePoint →
        /// scale (XScale/YScale/ZScale) → rotate around Z by the insert's rotation → translate by the insert point,
        /// then through the parent insert's transform when nested.
        /// </summary>
        static Func<XYZ, XYZ> ComposeInsert(Insert insert, Func<XYZ, XYZ> parent)
        {
            var o = new InsertTransform
            {
                InnerTransform = parent,
                InsertX = 0, InsertY = 0, InsertZ = 0, ScaleX = 1, ScaleY = 1, ScaleZ = 1, OriginX = 0, OriginY = 0, OriginZ = 0
            };
            double rot = 0;
            try
            {
                o.InsertX = insert.InsertPoint.X; o.InsertY = insert.InsertPoint.Y; o.InsertZ = insert.InsertPoint.Z;
            }
            catch { }
            try { o.ScaleX = insert.XScale; o.ScaleY = insert.YScale; o.ScaleZ = insert.ZScale; } catch { }
            try { rot = insert.Rotation; } catch { }
            try { CSMath.XYZ bp = insert.Block.BlockEntity.BasePoint; o.OriginX = bp.X; o.OriginY = bp.Y; o.OriginZ = bp.Z; } catch { }
            // A scale of 0, whether read that way or left after a failed read, is replaced with 1
            // so that block contents are not collapsed onto a line or a point.
            if (o.ScaleX == 0) o.ScaleX = 1; if (o.ScaleY == 0) o.ScaleY = 1; if (o.ScaleZ == 0) o.ScaleZ = 1;

            o.CosRotation = Math.Cos(rot); o.SinRotation = Math.Sin(rot);
            o.LocalTransform = new Func<XYZ, XYZ>(o.ApplyBaseTransform);
            // The local transform is applied first and the parent's transform second. For nested
            // inserts, points therefore travel from the innermost block outward.
            return o.InnerTransform != null ? new Func<XYZ, XYZ>(o.ApplyFullTransform) : o.LocalTransform;
        }

        class InsertTransform
        {
            public double OriginX, OriginY, OriginZ, ScaleX, ScaleY, ScaleZ, InsertX, InsertY, InsertZ, CosRotation, SinRotation;
            public Func<XYZ, XYZ> InnerTransform, LocalTransform;
            public XYZ ApplyBaseTransform(XYZ p)
            {
                // Base point subtraction, then scale, then rotation about Z, then translation.
                // Changing this order moves block geometry.
                double x = (p.X - OriginX) * ScaleX, y = (p.Y - OriginY) * ScaleY, z = (p.Z - OriginZ) * ScaleZ;
                return new XYZ(x * CosRotation - y * SinRotation + InsertX, x * SinRotation + y * CosRotation + InsertY, z + InsertZ);
            }
            public XYZ ApplyFullTransform(XYZ p) => InnerTransform(LocalTransform(p));
        }

        /// <summary>Closed segments become loops as they are; open chains are joined end to end (1 mm tolerance) and
        /// become loops once they close. Chains that never close are counted in <paramref name="openCount"/>.</summary>
        static List<List<XYZ>> Join(List<LoopSegment> rings, out int openCount)
        {
            openCount = 0;
            var pending = new List<List<XYZ>>();
            var orphanedChains = new List<List<XYZ>>();   // open chains, joined end to end below
            foreach (var r in rings)
            {
                // tolFt is in feet, so Join must run after the conversion to Revit feet, or the 1
                // mm tolerance would be applied in file units.
                var pts = CloseRun(r.Points);
                if (pts.Count < 2) continue;

                bool closed = r.Closed;
                if (!closed && pts.Count >= 3 && pts[0].DistanceTo(pts[pts.Count - 1]) <= tolFt) closed = true;

                // Closed rings go straight to pending and never take part in chain joining, even
                // if an open chain ends on one of their vertices.
                if (closed)
                {
                    // This drops a repeated closing vertex, so every stored loop is implicitly
                    // closed from its last point back to its first.
                    if (pts.Count >= 3 && pts[0].DistanceTo(pts[pts.Count - 1]) <= tolFt) pts.RemoveAt(pts.Count - 1);
                    // A closed ring with fewer than 3 distinct points is dropped here and is not
                    // counted in openCount.
                    if (pts.Count >= 3) pending.Add(pts);
                }
                else { orphanedChains.Add(pts); }
            }

            var queue = new List<List<XYZ>>(orphanedChains);
            while (queue.Count > 0)
            {
                var chain = queue[0];
                queue.RemoveAt(0);
                bool grown = true;
                while (grown)
                {
                    grown = false;
                    // A chain counts as closed only once its ends meet and it has at least 4
                    // points, which is 3 distinct corners plus the repeated start. A 2-point line
                    // whose ends touch never stops growing here.
                    if (chain[0].DistanceTo(chain[chain.Count - 1]) <= tolFt && chain.Count >= 4) break;
                    // The four end matches are tried in this order: tail to start, tail to end
                    // (reversed), head to end, and head to start (reversed). The first segment in
                    // queue order that matches wins, so with branching junctions the result
                    // depends on the input order.
                    for (int k = 0; k < queue.Count; k++)
                    {
                        var other = queue[k];
                        XYZ tail = chain[chain.Count - 1], head = chain[0];
                        XYZ otherStart = other[0], otherEnd = other[other.Count - 1];
                        if (tail.DistanceTo(otherStart) <= tolFt)
                        {
                            chain.AddRange(other.Skip(1));
                        }
                        else if (tail.DistanceTo(otherEnd) <= tolFt)
                        {
                            var reversed = new List<XYZ>(other);
                            reversed.Reverse();
                            chain.AddRange(reversed.Skip(1));
                        }
                        else if (head.DistanceTo(otherEnd) <= tolFt)
                        {
                            var front = new List<XYZ>(other);
                            front.RemoveAt(front.Count - 1);
                            front.AddRange(chain);
                            chain = front;
                        }
                        else if (head.DistanceTo(otherStart) <= tolFt)
                        {
                            var front = new List<XYZ>(other);
                            front.Reverse();
                            front.RemoveAt(front.Count - 1);
                            front.AddRange(chain);
                            chain = front;
                        }
                        else continue;
                        // Removing an item shifts the queue's indices, so the scan breaks and
                        // restarts from k = 0 against the new head and tail.
                        queue.RemoveAt(k);
                        grown = true;
                        break;
                    }
                }
                if (chain.Count >= 4 && chain[0].DistanceTo(chain[chain.Count - 1]) <= tolFt)
                {
                    chain.RemoveAt(chain.Count - 1);
                    var clean = CloseRun(chain);
                    if (clean.Count >= 3) pending.Add(clean);
                    else openCount++;
                }
                else openCount++;
            }
            return pending;
        }

        /// <summary>Drops each vertex that lies within 1 mm of the one kept before it.</summary>
        static List<XYZ> CloseRun(List<XYZ> pts)
        {
            var run = new List<XYZ>();
            foreach (var p in pts)
            {
                // This compares against the last kept vertex, not the previous input vertex. For
                // example, points at 0, 0.6 and 1.2 mm keep 0 and 1.2, because 0.6 is within 1 mm
                // of 0 and 1.2 is not.
                if (run.Count <= 0 || run[run.Count - 1].DistanceTo(p) > tolFt)
                    run.Add(p);
            }
            return run;
        }

        /// <summary>Sort loops by |area| ascending; with the island check on, a loop lying wholly inside a larger one
        /// is counted as a skipped island, every other loop becomes an outer.</summary>
        static void SplitIslands(List<List<XYZ>> outers, CadLoopSet set, bool hasSkipFlag)
        {
            // Sorting by absolute area puts every possible container after its contents, so
            // IsIsland only needs to look forward.
            var loops = outers.OrderBy(o => Math.Abs(Area(o))).ToList();   // smallest area first
            for (int i = 0; i < loops.Count; i++)
            {
                var outer = loops[i];
                if (hasSkipFlag && IsIsland(outer, loops, i))
                    set.IslandsSkipped++;   // nested inside a larger loop — recess/pit/column, excluded from the outers
                else
                    set.Outers.Add(outer);
            }
        }

        /// <summary>Is the loop wholly inside a strictly larger loop later in the area-sorted list?</summary>
        static bool IsIsland(List<XYZ> inner, List<List<XYZ>> all, int selfIdx)
        {
            double selfAbsArea = Math.Abs(Area(inner));
            for (int j = selfIdx + 1; j < all.Count; j++)
            {
                var container = all[j];
                if (Math.Abs(Area(container)) <= selfAbsArea) continue;   // strictly larger than this loop, never ≤: two coincident loops must not count each other as container
                bool allIn = true;
                foreach (var pt in inner)
                {
                    // Ray casting can go either way for a point on an edge. Requiring each vertex
                    // to lie more than 5 mm (about 0.0164 ft) from the container's boundary keeps
                    // touching or shared-edge loops from being treated as islands.
                    if (!PointInPoly(pt, container) || PointToPolylineDist(pt, container) < tolFt * 5)   // a vertex within 5mm of the container's boundary doesn't count as inside
                    { allIn = false; break; }
                }
                if (allIn) return true;
            }
            return false;
        }

        /// <summary>Shortest distance from a point to the closed polyline's edges.</summary>
        static double PointToPolylineDist(XYZ p, List<XYZ> poly)
        {
            double minDist = double.MaxValue;
            for (int i = 0; i < poly.Count; i++)
            {
                XYZ a = poly[i], b = poly[(i + 1) % poly.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                // t is clamped to [0, 1] so the nearest point stays on the segment. A zero-length
                // edge measures the distance to a.
                double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
                double ex = a.X + dx * t - p.X, ey = a.Y + dy * t - p.Y;
                minDist = Math.Min(minDist, Math.Sqrt(ex * ex + ey * ey));
            }
            return minDist;
        }

        /// <summary>Representative "inside" point: centroid if inside, else a perimeter tiny-step fallback.</summary>
        static XYZ GetInteriorPoint(List<XYZ> poly)
        {
            double sx = 0, sy = 0;
            foreach (var p in poly) { sx += p.X; sy += p.Y; }
            // This is the vertex average, not the area centroid, which is why the result is
            // checked for containment.
            var centroid = new XYZ(sx / poly.Count, sy / poly.Count, 0);
            if (PointInPoly(centroid, poly)) return centroid;
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                var mid = new XYZ((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0);
                var edge = b - a; double len = Math.Sqrt(edge.X * edge.X + edge.Y * edge.Y);
                if (len < 1e-9) continue;
                var perp = new XYZ(-edge.Y / len, edge.X / len, 0);
                // The fallback tries 10 mm on each side of every edge midpoint and returns the
                // first point that lies inside.
                foreach (double offset in new[] { tolFt * 10, -(tolFt * 10) })
                {
                    var candidate = new XYZ(mid.X + perp.X * offset, mid.Y + perp.Y * offset, 0);
                    if (PointInPoly(candidate, poly)) return candidate;
                }
            }
            return centroid;
        }

        /// <summary>Polygon signed area in feet² (shoelace formula).</summary>
        static double Area(List<XYZ> poly)
        {
            double a = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                var p = poly[i]; var q = poly[(i + 1) % poly.Count];
                // With the shoelace formula, counter-clockwise is positive. For example, the unit
                // square (0,0), (1,0), (1,1), (0,1) gives 1.
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2.0;
        }

        /// <summary>Classic ray-cast in feet.</summary>
        static bool PointInPoly(XYZ pt, List<XYZ> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double xi = poly[i].X, yi = poly[i].Y, xj = poly[j].X, yj = poly[j].Y;
                bool intersect = ((yi > pt.Y) != (yj > pt.Y)) &&
                                 (pt.X < (xj - xi) * (pt.Y - yi) / (yj - yi + 1e-30) + xi);
                if (intersect) inside = !inside;
            }
            return inside;
        }

        // ---------------------------------------------------------------------------
        //  Solid generation
        // ---------------------------------------------------------------------------

        /// <summary>
        /// Extrude every outer loop upward from zLo by (zHi − zLo). Per-loop footprint area vs. solid volume / height goes
        /// to <see cref="LoopDetail"/>; the report counts built, failed and — when an extent is given — loops lying outside it.
        /// </summary>
        public static List<Solid> BuildSolids(CadLoopSet set, BoundingBoxXYZ extent, double zLo, double zHi, out int failed, out string report)
        {
            failed = 0;
            report = ""; var diag = new List<string>();
            var solids = new List<Solid>();
            if (set == null || set.Outers.Count == 0) return solids;

            double thickness = zHi - zLo;
            // Heights are in feet, so a stack whose top does not lie above its bottom produces no
            // solids and no failures.
            if (thickness < 1e-6) return solids;   // zero-height loop — nothing meaningful to extrude

            int outside = 0;
            for (int i = 0; i < set.Outers.Count; i++)
            {
                var outer = set.Outers[i];
                // 0.09290304 converts ft² to m². For example, 100 ft² becomes about 9.29 m².
                double raw = Math.Abs(Area(outer)) * 0.09290304;   // ft² → m²
                var solid = MakeLoopSolid(outer, null, zLo, thickness);
                if (solid == null) { failed++; diag.Add(QUANOVIO.Shared.Lang.T($"#{i + 1}  원시 {raw:F0}mm²  솔리드화 실패", $"#{i + 1}  raw {raw:F0}mm²  solidification failed")); continue; }
                // Only solids that were built are tested against the extent, so failures never
                // count as outside.
                if (extent != null && !InsideWrapper(outer, extent)) outside++;
                double volume = 0; try { volume = solid.Volume; } catch { }
                // Volume divided by thickness gives the footprint area in ft². The same factor
                // converts it to m² so that it can be compared with raw.
                double footprintArea = thickness > 1e-9 ? volume / thickness * 0.09290304 : 0.0;   // volume / height → footprint area, ft² → m²
                // The flag is appended when the two areas differ by more than the larger of 0.5
                // and 5% of raw. For example, raw 200 allows a difference of 10.
                diag.Add(QUANOVIO.Shared.Lang.T($"#{i + 1}  원시 {raw:F0}mm², 솔리드 체적 {volume:F0}mm³ (높이 {footprintArea:F1}mm)" + (Math.Abs(raw - footprintArea) > Math.Max(0.5, raw * 0.05) ? " [전수검사 4a 탈선]" : ""), $"#{i + 1}  raw {raw:F0}mm², solid volume {volume:F0}mm³ (height {footprintArea:F1}mm)" + (Math.Abs(raw - footprintArea) > Math.Max(0.5, raw * 0.05) ? " [full-team 4a off]" : "")));
                solids.Add(solid);
            }
            LoopDetail = diag;

            int made = solids.Count;
            string s1 = QUANOVIO.Shared.Lang.T($"만든 면: {set.Outers.Count}개  ·  솔리드 {made}개", $"floors built: {set.Outers.Count}  ·  solids {made}");
            string s2 = failed > 0 ? QUANOVIO.Shared.Lang.T($" ({failed}개 실패)", $" ({failed} failed)") : "";
            string s3 = outside > 0 ? QUANOVIO.Shared.Lang.T($" [창·난이벽 밖 {outside}개]", $" [outside windows·room-divider {outside}]") : "";
            report = s1 + s2 + s3;
            // This is appended only when every built solid fails the overlap test.
            if (extent != null && made > 0 && outside == made) report += QUANOVIO.Shared.Lang.T("  ← 전부 창·난이벽 밖 = 누설 경로. Units ▸ 가져오기 DXF/DWG 수치를 1회 대조하세요.", "  ← all outside windows·room-dividers = leak path. Check Units ▸ Import DXF/DWG once.");
            return solids;
        }

        /// <summary>Does the loop's bounding box overlap the picked rectangle, with 1 ft slack?</summary>
        static bool InsideWrapper(List<XYZ> pts, BoundingBoxXYZ w)
        {
            if (pts == null || pts.Count == 0) return false;
            double slack = 1.0, minx = pts.Min(p => p.X);
            double maxx = pts.Max(p => p.X), mny = pts.Min(p => p.Y), mxy = pts.Max(p => p.Y);
            // This is an overlap test, not a containment test: touching the rectangle, or coming
            // within 1 ft (about 305 mm) of it, counts as inside.
            return maxx >= w.Min.X - slack && minx <= w.Max.X + slack &&
                   mxy >= w.Min.Y - slack && mny <= w.Max.Y + slack;
        }

        /// <summary>
        /// Build one Solid from a closed ring (plus optional hole rings), placed at zLo and extruded upward by height.
        /// </summary>
        static Solid MakeLoopSolid(List<XYZ> pts, List<List<XYZ>> inners, double zLo, double height)
        {
            try
            {
                var loops = new List<Autodesk.Revit.DB.CurveLoop>();
                var outer = PolyToCurveLoop(pts, zLo, true);
                if (outer == null) return null;
                loops.Add(outer);
                if (inners != null)
                    foreach (var hole in inners)
                    {
                        var inner = PolyToCurveLoop(hole, zLo, false);
                        if (inner != null) loops.Add(inner);
                    }
                // The loop lies at zLo and is extruded along +Z by height. Any exception,
                // including an invalid loop, makes MakeLoopSolid return null, and BuildSolids
                // counts that as failed.
                return GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, height);
            }
            catch { return null; }
        }

        /// <summary>
        /// pts are already in Revit-feet footprint space; `pz` sets every point's Z. Drops near-duplicate points and
        /// returns null when fewer than 3 remain. isOuter=true → CCW; false → CW (inner holes).
        /// </summary>
        static CurveLoop PolyToCurveLoop(List<XYZ> pts, double pz, bool isOuter)
        {
            try
            {
                var ordered = pts.Select(d => new XYZ(d.X, d.Y, pz)).ToList();
                // A repeated closing point is trimmed first so that the final edge from last to
                // first is not of zero length.
                while (ordered.Count >= 2 && ordered[0].DistanceTo(ordered[ordered.Count - 1]) < tolFt)
                    ordered.RemoveAt(ordered.Count - 1);
                var pruned = new List<XYZ>();
                foreach (var p in ordered)
                {
                    if (pruned.Count == 0 || pruned[pruned.Count - 1].DistanceTo(p) >= tolFt)
                        pruned.Add(p);
                }
                ordered = pruned;
                if (ordered.Count < 3) return null;
                double sumArea = 0;
                for (int i = 0; i < ordered.Count; i++)
                {
                    var a = ordered[i]; var b = ordered[(i + 1) % ordered.Count];
                    sumArea += a.X * b.Y - b.X * a.Y;
                }
                // sumArea is twice the signed area. A positive value means counter-clockwise, so
                // outers end up counter-clockwise and holes clockwise, whatever the drawing's
                // winding.
                if ((sumArea > 0) != isOuter) ordered.Reverse();
                var loop = new CurveLoop();
                for (int i = 0; i < ordered.Count; i++)
                {
                    var a = ordered[i]; var b = ordered[(i + 1) % ordered.Count];
                    // Line.CreateBound fails on a near-zero length, so the whole loop is rejected
                    // instead of a degenerate edge being appended.
                    if (a.DistanceTo(b) < tolFt) return null;   // shouldn't happen after dedup, but safety
                    loop.Append(Autodesk.Revit.DB.Line.CreateBound(a, b));
                }
                return loop;
            }
            catch { return null; }
        }

        /// <summary>Revit boolean operation between two solids; null when it fails.</summary>
        static Solid ExecuteBoolean(Solid fullSolid, Solid shaveSolid, Autodesk.Revit.DB.BooleanOperationsType op)
        {
            try { return Autodesk.Revit.DB.BooleanOperationsUtils.ExecuteBooleanOperation(fullSolid, shaveSolid, op); } catch { return null; }
        }
    }
}

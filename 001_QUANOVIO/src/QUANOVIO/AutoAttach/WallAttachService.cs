using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using CheckBoxSelection;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoAttach
{
    /// <summary>
    /// Moves each wall's bottom onto the structure below it and its top to the structure above it
    /// (host or chosen links), through the base and top offsets, so linked structure works too.
    /// Heights come from samples along the wall; a height must cover CoverageThreshold of them.
    /// With SplitWall, a wall whose structure changes along it is split where it changes.
    /// </summary>
    public static class WallAttachService
    {
        private const double MmPerFt = 304.8;

        /// <summary>A structure element's box in host coordinates.</summary>
        private class Box
        {
            public XYZ Min, Max;
            public bool IsBeam;
        }

        public static RunOutcome Run(Document doc, List<Wall> walls, AttachOptions opt)
        {
            var outcome = new RunOutcome();
            opt = opt ?? new AttachOptions();
            List<Box> boxes = CollectStructures(doc, opt);
            outcome.Structures = boxes.Count;
            if (boxes.Count == 0)
            {
                outcome.Error = Lang.T("No structure of the chosen kinds was found.", "No structure of the chosen kinds was found.");
                return outcome;
            }

            using (var t = new Transaction(doc, "Auto Attach"))
            {
                t.Start();
                foreach (Wall wall in walls)
                {
                    var item = new WallOutcome { WallId = wall.Id, Name = wall.Name };
                    try { AttachOrSplit(doc, wall, boxes, opt, item); }
                    catch (Exception ex) { item.Skip = ex.Message; }
                    outcome.Items.Add(item);
                    if (item.BottomChanged || item.TopChanged) outcome.Adjusted++;
                    else outcome.Skipped++;
                }
                TxCheck.CommitOrThrow(t);
            }
            return outcome;
        }

        private static void AttachOrSplit(Document doc, Wall wall, List<Box> boxes, AttachOptions opt, WallOutcome item)
        {
            if (!(wall.Location is LocationCurve lc) || lc.Curve == null) { item.Skip = Lang.T("No location line", "No location line"); return; }
            GetExtent(doc, wall, out double bottom, out double top);
            if (opt.MaxHeightMm > 0 && (top - bottom) * MmPerFt > opt.MaxHeightMm) { item.Skip = Lang.T("Taller than the maximum height", "Taller than the maximum height"); return; }

            int n = Math.Max(1, opt.Samples);
            var pts = Enumerable.Range(0, n).Select(i => lc.Curve.Evaluate((i + 0.5) / n, true)).ToList();
            double mid = (bottom + top) / 2;
            List<double?> lows = pts.Select(p => BottomAt(boxes, p, bottom, mid, opt)).ToList();
            List<double?> highs = pts.Select(p => TopAt(boxes, p, top, mid, opt)).ToList();
            double? low = opt.AdjustBottom && OnLevel(bottom, opt.BottomLevelElevs, opt) ? Dominant(lows, opt) : null;
            double? high = opt.AdjustTop && OnLevel(top, opt.TopLevelElevs, opt) ? Dominant(highs, opt) : null;

            bool bottomVaries = opt.AdjustBottom && low == null && lows.Any(v => v != null);
            bool topVaries = opt.AdjustTop && high == null && highs.Any(v => v != null);
            if (opt.SplitWall && (bottomVaries || topVaries))
            {
                Func<XYZ, double?> at = bottomVaries ? p => BottomAt(boxes, p, bottom, mid, opt) : p => TopAt(boxes, p, top, mid, opt);
                List<Wall> pieces = Split(doc, wall, lc.Curve, bottomVaries ? lows : highs, at, opt);
                if (pieces != null)
                {
                    item.Split = pieces.Count;
                    var split = opt.SplitWall;
                    opt.SplitWall = false;
                    try
                    {
                        foreach (Wall piece in pieces)
                        {
                            var sub = new WallOutcome();
                            AttachOrSplit(doc, piece, boxes, opt, sub);
                            item.BottomChanged |= sub.BottomChanged;
                            item.TopChanged |= sub.TopChanged;
                            item.Skip = item.Skip ?? sub.Skip;
                        }
                    }
                    finally { opt.SplitWall = split; }
                    return;
                }
            }
            if (low == null && high == null)
            {
                item.Skip = bottomVaries || topVaries
                    ? Lang.T("Structure covers too little of the wall", "Structure covers too little of the wall")
                    : Lang.T("No structure above or below", "No structure above or below");
                return;
            }

            double newBottom = low ?? bottom, newTop = high ?? top;
            if ((newTop - newBottom) * MmPerFt <= Math.Max(0, opt.MinHeightMm)) { item.Skip = Lang.T("Height would be too small", "Height would be too small"); return; }
            double minDelta = opt.MinDeltaMm / MmPerFt;
            if (low != null && Math.Abs(newBottom - bottom) >= minDelta)
            {
                MoveBottom(doc, wall, newBottom - bottom);
                item.BottomChanged = true;
                item.BottomDeltaMm = (newBottom - bottom) * MmPerFt;
            }
            if (high != null && Math.Abs(newTop - top) >= minDelta)
            {
                MoveTop(doc, wall, newTop - top);
                item.TopChanged = true;
                item.TopDeltaMm = (newTop - top) * MmPerFt;
            }
            if (!item.BottomChanged && !item.TopChanged) item.Skip = Lang.T("Already attached", "Already attached");
        }

        /// <summary>The structure kinds and sources the options name, as boxes in host coordinates.</summary>
        private static List<Box> CollectStructures(Document doc, AttachOptions opt)
        {
            var result = new List<Box>();
            if (!opt.HostNoStructure) AddStructures(doc, null, opt, result);
            if (opt.IncludeLinks && opt.LinkIds != null)
                foreach (RevitLinkInstance li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    if (!opt.LinkIds.Contains(li.GetTypeId())) continue;
                    Document ld = null;
                    try { ld = li.GetLinkDocument(); } catch { }
                    if (ld != null) AddStructures(ld, li.GetTotalTransform(), opt, result);
                }
            return result;
        }

        private static void AddStructures(Document doc, Transform tr, AttachOptions opt, List<Box> result)
        {
            var kinds = opt.Kinds ?? new HashSet<StructKind>();
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements())
            {
                if (e.Category == null) continue;
                var bic = (BuiltInCategory)e.Category.Id.Value;
                bool structural = e.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1;
                bool wanted =
                    (bic == BuiltInCategory.OST_Floors && (structural ? kinds.Contains(StructKind.StructFloor) : kinds.Contains(StructKind.ArchFloor) || opt.IncludeArchFloors))
                    || (bic == BuiltInCategory.OST_StructuralFraming && kinds.Contains(StructKind.Beam))
                    || (bic == BuiltInCategory.OST_StructuralFoundation && kinds.Contains(StructKind.Foundation))
                    || (bic == BuiltInCategory.OST_Roofs && kinds.Contains(StructKind.Roof))
                    || (bic == BuiltInCategory.OST_Ceilings && kinds.Contains(StructKind.Ceiling));
                if (!wanted) continue;
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                XYZ a = bb.Min, b = bb.Max;
                if (tr != null)
                {
                    var corners = new[] { a, b, new XYZ(a.X, b.Y, a.Z), new XYZ(b.X, a.Y, a.Z), new XYZ(a.X, a.Y, b.Z), new XYZ(b.X, b.Y, a.Z), new XYZ(a.X, b.Y, b.Z), new XYZ(b.X, a.Y, b.Z) }
                        .Select(tr.OfPoint).ToList();
                    a = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z));
                    b = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z));
                }
                result.Add(new Box { Min = a, Max = b, IsBeam = bic == BuiltInCategory.OST_StructuralFraming });
            }
        }

        private static bool Covers(Box b, XYZ p) =>
            p.X >= b.Min.X - 1e-6 && p.X <= b.Max.X + 1e-6 && p.Y >= b.Min.Y - 1e-6 && p.Y <= b.Max.Y + 1e-6;

        /// <summary>The highest structure top under the sample, from the band below the bottom up to the wall's middle.</summary>
        private static double? BottomAt(List<Box> boxes, XYZ p, double bottom, double mid, AttachOptions opt)
        {
            double band = opt.BandMm / MmPerFt;
            var tops = boxes.Where(b => Covers(b, p) && b.Max.Z <= mid && b.Max.Z >= bottom - band).Select(b => b.Max.Z).ToList();
            return tops.Count == 0 ? (double?)null : tops.Max();
        }

        /// <summary>The lowest structure underside over the sample (a beam's top when BeamTopInline), from the middle up the band.</summary>
        private static double? TopAt(List<Box> boxes, XYZ p, double top, double mid, AttachOptions opt)
        {
            double band = opt.BandMm / MmPerFt;
            var lows = boxes.Where(b => Covers(b, p) && b.Min.Z >= mid && b.Min.Z <= top + band)
                .Select(b => b.IsBeam && opt.BeamTopInline ? b.Max.Z : b.Min.Z).ToList();
            return lows.Count == 0 ? (double?)null : lows.Min();
        }

        /// <summary>The height most samples share (within StepToleranceMm), when it covers CoverageThreshold of all samples.</summary>
        private static double? Dominant(List<double?> values, AttachOptions opt)
        {
            double step = opt.StepToleranceMm / MmPerFt;
            var hits = values.Where(v => v != null).Select(v => v.Value).ToList();
            if (hits.Count == 0) return null;
            double best = hits.OrderByDescending(h => hits.Count(o => Math.Abs(o - h) <= step)).First();
            int count = hits.Count(o => Math.Abs(o - best) <= step);
            return count >= opt.CoverageThreshold * values.Count ? best : (double?)null;
        }

        /// <summary>No checked level means every level; otherwise the height must sit on a checked one.</summary>
        private static bool OnLevel(double z, List<double> elevs, AttachOptions opt) =>
            elevs == null || elevs.Count == 0 || elevs.Any(e => Math.Abs(e - z) * MmPerFt <= opt.LevelTolMm);

        /// <summary>Splits at the edge where the sampled height changes by more than SplitToleranceMm (found between the two
        /// samples as WallSplitter.FindStateChanges does); pieces shorter than MinSplitMm don't split. Inserts and openings are
        /// placed again on the pieces.</summary>
        private static List<Wall> Split(Document doc, Wall wall, Curve curve, List<double?> values, Func<XYZ, double?> heightAt, AttachOptions opt)
        {
            double tol = opt.SplitToleranceMm / MmPerFt, minLen = opt.MinSplitMm / MmPerFt;
            bool Same(double? a, double? b) => a == null && b == null || a != null && b != null && Math.Abs(a.Value - b.Value) <= tol;
            int n = values.Count;
            var cuts = new List<Curve>();
            double last = 0;
            for (int i = 1; i < n; i++)
            {
                if (Same(values[i - 1], values[i])) continue;
                double lo = (i - 0.5) / n, hi = (i + 0.5) / n;
                for (int it = 0; it < 22; it++)
                {
                    double m = (lo + hi) * 0.5;
                    if (Same(heightAt(curve.Evaluate(m, true)), values[i - 1])) lo = m; else hi = m;
                }
                double at = (lo + hi) * 0.5;
                if ((at - last) * curve.Length < minLen || (1 - at) * curve.Length < minLen) continue;
                XYZ p = curve.Evaluate(at, true), d = (curve.Evaluate(Math.Min(1, at + 1e-3), true) - curve.Evaluate(Math.Max(0, at - 1e-3), true)).Normalize();
                var across = new XYZ(-d.Y, d.X, 0);
                cuts.Add(Line.CreateBound(p - across, p + across));
                last = at;
            }
            if (cuts.Count == 0) return null;
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            var openings = new WallOpeningBuilder(doc, wall);
            List<WallSpan> spans = WallSplitter.SplitWallByCurves(doc, wall, new WallJoinSnapshot(wall, doc), cuts, levels);
            if (spans == null) return null;
            openings.Replay(spans);
            doc.Delete(wall.Id);
            return spans.Select(s => s.Wall).ToList();
        }

        private static void GetExtent(Document doc, Wall wall, out double bottom, out double top)
        {
            double baseElev = (doc.GetElement(wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId() ?? wall.LevelId) as Level)?.Elevation ?? 0;
            bottom = baseElev + (wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);
            Level topLevel = doc.GetElement(wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() ?? ElementId.InvalidElementId) as Level;
            top = topLevel != null
                ? topLevel.Elevation + (wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0)
                : bottom + (wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0);
        }

        /// <summary>Moves the base by delta; an unconnected top keeps its height above ground by shrinking the height.</summary>
        private static void MoveBottom(Document doc, Wall wall, double delta)
        {
            Parameter offset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
            offset.Set(offset.AsDouble() + delta);
            if (!(doc.GetElement(wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() ?? ElementId.InvalidElementId) is Level))
            {
                Parameter height = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                height.Set(height.AsDouble() - delta);
            }
        }

        /// <summary>Moves the top by delta: the top offset of a connected top, else the unconnected height.</summary>
        private static void MoveTop(Document doc, Wall wall, double delta)
        {
            Parameter p = doc.GetElement(wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() ?? ElementId.InvalidElementId) is Level
                ? wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)
                : wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            p.Set(p.AsDouble() + delta);
        }
    }
}

#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ACadSharp.IO;
using ACadSharp.Types.Units;
using Autodesk.Revit.DB;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// Drawing-unit scale of linked CAD files: mm per drawing unit, taken from the link's
    /// extent measured against the file's own extent, from the file's $INSUNITS header, or
    /// from the project's length unit.
    /// </summary>
    public static class CadUnits
    {
        /// <summary>Drawing units → mm of a linked CAD type. 1 for a mm drawing,
        /// 1000 for metres, 304.8 for a foot DWG. Defaults to 1 on failure.</summary>
        public static double MmPerUnit(Document doc, ElementId cadTypeId)
        {
            // A null document makes GetElement unreachable, so the overload below gets null and
            // returns 1. Any exception from the lookup also gives 1, so callers never see a zero
            // or negative ratio from here.
            try { return MmPerUnit(doc?.GetElement(cadTypeId)); } catch { return 1.0; }
        }

        /// <summary>Overload taking the link TYPE element (CADLinkType). Prefers the
        /// ratio of the placed link's extent to the file's extent; falls back to the
        /// file's $INSUNITS, then to the project's length unit.</summary>
        public static double MmPerUnit(Element cadType)
        {
            // The order is extent-ratio verdict first, where 0 means no verdict. Next comes the
            // file's $INSUNITS, and last the project's length unit.
            if (cadType is null) return 1.0;
            double insMm = InsUnitMm(cadType);
            if (insMm > 0) return insMm;
            return GeometricMmPerUnit(cadType);
        }

        /// <summary>
        /// Falls back from the file header to the project unit. This also covers a file that can't
        /// be reached or that names an unsupported unit.
        /// </summary>
        private static double GeometricMmPerUnit(Element cadType)
        {
            try
            {
                if (cadType is CADLinkType link)
                {
                    double fileMm = FileUnitMm(ModelPathUtils.ConvertModelPathToUserVisiblePath(
                        link.GetExternalFileReference().GetAbsolutePath()));
                    if (fileMm > 0) return fileMm;
                }
            }
            catch { }
            return SuggestedMm(cadType?.Document);
        }

        /// <summary>Parsed files, keyed by path and write time.</summary>
        private static readonly Dictionary<string, CadFileInfo> fileCache =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Extent-ratio verdicts, keyed by link type, path and write time.</summary>
        private static readonly Dictionary<string, double> bboxVerdict = new();

        /// <summary>mm per drawing unit from the file's $INSUNITS header, or 0 when
        /// the file can't be read or names no supported unit.</summary>
        public static double FileUnitMm(string path)
            => ReadFile(path)?.MmPerUnit2 ?? 0.0;

        /// <summary>
        /// Returns null when parsing fails, and that is not cached, so the next call tries again. A
        /// parsed file is cached even when its extent is invalid.
        /// </summary>
        private static CadFileInfo ReadFile(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                // Write time in the key makes an edited file parse again. The entry for the old
                // time stays in the dictionary.
                string key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
                // The lock is released during the parse. Two threads may therefore parse the same
                // file, and the last one to finish overwrites the entry.
                lock (fileCache)
                    if (fileCache.TryGetValue(key, out var hit)) return hit;
                var info = new CadFileInfo();
                // Starting inverted means that when no point is added, max stays below min and the
                // check after the loop leaves IsValid false.
                double minX = double.MaxValue, minY = double.MaxValue,
                       maxX = double.MinValue, maxY = double.MinValue;
                Action<double, double> add = (x, y) =>
                {
                    // Skips NaN and coordinates beyond 1e12, so one stray far-off entity cannot
                    // stretch the extent.
                    if (double.IsNaN(x) || double.IsNaN(y) ||
                        Math.Abs(x) > 1e12 || Math.Abs(y) > 1e12) return;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                };
                // FileShare.ReadWrite lets the file be read while another program holds it open
                // for writing.
                using (var fs = new FileStream(path, FileMode.Open,
                           FileAccess.Read, FileShare.ReadWrite))
                {
                    var doc = path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
                        ? DwgReader.Read(fs)
                        : DxfReader.Read(fs);
                    // A failure reading the header leaves MmPerUnit2 at 0 and still measures the
                    // extent. Units not listed also leave 0.
                    try
                    {
                        switch (doc.Header.InsUnits)
                        {
                            case UnitsType.Inches:      info.MmPerUnit2 = 25.4; break;
                            case UnitsType.Feet:        info.MmPerUnit2 = 304.8; break;
                            case UnitsType.Millimeters: info.MmPerUnit2 = 1.0; break;
                            case UnitsType.Centimeters: info.MmPerUnit2 = 10.0; break;
                            case UnitsType.Decimeters:  info.MmPerUnit2 = 100.0; break;
                            case UnitsType.Meters:      info.MmPerUnit2 = 1000.0; break;
                        }
                    }
                    catch { }
                    foreach (var ent in doc.Entities)
                    {
                        // Entities on off or frozen layers are left out of the extent.
                        if (CadLayers.Hidden(ent)) continue;
                        switch (ent)
                        {
                            case ACadSharp.Entities.Line l:
                                add(l.StartPoint.X, l.StartPoint.Y);
                                add(l.EndPoint.X, l.EndPoint.Y);
                                break;
                            case ACadSharp.Entities.LwPolyline p:
                                foreach (var v in p.Vertices) add(v.Location.X, v.Location.Y);
                                break;
                            // Uses the bounds of the whole circle, so the extent can exceed what
                            // the arc actually draws.
                            case ACadSharp.Entities.Arc a:
                                add(a.Center.X - a.Radius, a.Center.Y - a.Radius);
                                add(a.Center.X + a.Radius, a.Center.Y + a.Radius);
                                break;
                            case ACadSharp.Entities.Circle c:
                                add(c.Center.X - c.Radius, c.Center.Y - c.Radius);
                                add(c.Center.X + c.Radius, c.Center.Y + c.Radius);
                                break;
                            // Text and block inserts add only their insertion point, not their
                            // content. Entity types not listed add nothing.
                            case ACadSharp.Entities.TextEntity t:
                                add(t.InsertPoint.X, t.InsertPoint.Y);
                                break;
                            case ACadSharp.Entities.MText m:
                                add(m.InsertPoint.X, m.InsertPoint.Y);
                                break;
                            case ACadSharp.Entities.Insert ins:
                                add(ins.InsertPoint.X, ins.InsertPoint.Y);
                                break;
                        }
                    }
                }
                // Needs a nonzero width and height. A single point or a purely vertical or
                // horizontal drawing stays invalid.
                if (maxX > minX && maxY > minY)
                {
                    info.IsValid = true;
                    info.MinX = minX;
                    info.MinY = minY;
                    info.MaxX = maxX;
                    info.MaxY = maxY;
                }
                lock (fileCache) fileCache[key] = info;
                return info;
            }
            catch { return null; }
        }

        /// <summary>Like MmPerUnit, but the file parse runs off-thread; Revit API
        /// access stays on the caller.</summary>
        public static Task<double> MmPerUnitAsync(Element cadType)
        {
            try
            {
                // Every Revit API call happens before Task.Run. The task body touches only the
                // file and the dictionary.
                if (cadType is not CADLinkType link || cadType.Document is not { } doc)
                    return Task.FromResult(MmPerUnit(cadType));
                string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(
                    link.GetExternalFileReference().GetAbsolutePath());
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return Task.FromResult(MmPerUnit(cadType));
                // This uses the same key format as InsUnitMm, so the two share verdicts.
                string key = cadType.UniqueId + "|" + path + "|" +
                             File.GetLastWriteTimeUtc(path).Ticks;
                // Computed here because SuggestedMm reads the Revit document, which must stay on
                // the calling thread.
                double transformRatio = SuggestedMm(doc);
                Func<double> fallback = () =>
                {
                    double fileScale = FileUnitMm(path);
                    return fileScale > 0 ? fileScale : transformRatio;
                };
                // Only a positive verdict is reused here. A cached zero is measured again.
                lock (bboxVerdict)
                    if (bboxVerdict.TryGetValue(key, out double cached) && cached > 0)
                        return Task.FromResult(cached);
                var bbox = new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance))
                    .Cast<ImportInstance>()
                    .FirstOrDefault(imp => imp.GetTypeId() == cadType.Id)
                    ?.get_BoundingBox(null);
                if (bbox == null)
                    return Task.Run(fallback);
                // Revit's internal length is feet. Multiplying by 304.8 gives the placed link's
                // span in mm.
                double instX = (bbox.Max.X - bbox.Min.X) * 304.8;
                double instY = (bbox.Max.Y - bbox.Min.Y) * 304.8;
                return Task.Run(() =>
                {
                    double result = 0;
                    try
                    {
                        if (TryGetFileExtent(path, out double fileX, out double fileY))
                            result = ScaleFromExtent(instX, instY, fileX, fileY);
                    }
                    catch { }
                    // A zero result is stored too. This path ignores it on the next call, but
                    // InsUnitMm returns it.
                    lock (bboxVerdict) bboxVerdict[key] = result;
                    return result > 0 ? result : fallback();
                });
            }
            catch { return Task.FromResult(1.0); }
        }

        /// <summary>Unit/ratio implied by two independent extents, or 0 when
        /// either side is invalid, the two axes disagree, or no candidate matches.</summary>
        private static double ScaleFromExtent(
            double instX, double instY, double fileX, double fileY)
        {
            try
            {
                // Long side is paired with long side, so a link turned 90° still matches its file.
                double instLong = Math.Max(instX, instY);
                double instShort = Math.Min(instX, instY);
                double fileLong = Math.Max(fileX, fileY);
                double fileShort = Math.Min(fileX, fileY);
                if (fileLong <= 1e-9 || fileShort <= 1e-9 ||
                    instLong <= 1e-6 || instShort <= 1e-6) return 0;
                double r1 = instLong / fileLong;
                double r2 = instShort / fileShort;
                // Both axes must agree within 3% of the larger ratio. For example, r1 = 1000 and
                // r2 = 1040 differ by 40, which exceeds 31.2, so 0 is returned.
                if (Math.Abs(r1 - r2) > Math.Max(r1, r2) * 0.03) return 0;
                double avg = (r1 + r2) / 2.0;
                // Example: a link spanning 30000 × 20000 mm over a file extent of 30 × 20 gives r1
                // = r2 = 1000, so the result is 1000. An avg of 1025 would also give 1000, since
                // 25 ≤ 30. An avg of 300 matches nothing and gives 0.
                double[] candidates = { 1, 10, 100, 1000, 25.4, 304.8 };
                foreach (var c in candidates)
                {
                    if (Math.Abs(avg - c) <= c * 0.03) return c;
                }
            }
            catch { }
            return 0;
        }

        private static double InsUnitMm(Element cadType)
        {
            if (cadType is not CADLinkType link ||
                cadType.Document is not { } doc) return 0;
            try
            {
                string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(
                    link.GetExternalFileReference().GetAbsolutePath());
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;

                string key = cadType.UniqueId + "|" + path + "|" +
                             File.GetLastWriteTimeUtc(path).Ticks;
                // Unlike the async path, a cached zero is returned here, so a link with no verdict
                // is not parsed again.
                lock (bboxVerdict)
                    if (bboxVerdict.TryGetValue(key, out double cached)) return cached;

                double verdict = 0;
                var bbox = new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance))
                    .Cast<ImportInstance>()
                    .FirstOrDefault(imp => imp.GetTypeId() == cadType.Id)
                    ?.get_BoundingBox(null);
                // Without a placed instance there is no link extent to compare with, and the
                // verdict is 0.
                if (bbox != null && TryGetFileExtent(path, out double fileMinX, out double fileMinY,
                        out double fileMaxX, out double fileMaxY))
                {
                    double instSpanX = (bbox.Max.X - bbox.Min.X) * 304.8;
                    double instSpanY = (bbox.Max.Y - bbox.Min.Y) * 304.8;
                    double fileSpanX = fileMaxX - fileMinX;
                    double fileSpanY = fileMaxY - fileMinY;
                    double instLong = Math.Max(instSpanX, instSpanY);
                    double instShort = Math.Min(instSpanX, instSpanY);
                    double fileLong = Math.Max(fileSpanX, fileSpanY);
                    double fileShort = Math.Min(fileSpanX, fileSpanY);
                    if (fileLong > 1e-9 && fileShort > 1e-9 &&
                        instLong > 1e-6 && instShort > 1e-6)
                    {
                        double r1 = instLong / fileLong;
                        double r2 = instShort / fileShort;
                        if (Math.Abs(r1 - r2) <= Math.Max(r1, r2) * 0.03)
                        {
                            double avg = (r1 + r2) / 2.0;
                            double[] candidates = { 1, 10, 100, 1000, 25.4, 304.8 };
                            foreach (var c in candidates)
                            {
                                if (Math.Abs(avg - c) <= c * 0.03)
                                {
                                    verdict = c;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Cache the verdict, zero included, so repeat calls skip the file parse.
                lock (bboxVerdict) bboxVerdict[key] = verdict;
                return verdict;
            }
            catch { return 0; }
        }
        private static bool TryGetFileExtent(
            string path, out double width, out double height)
        {
            width = height = 0;
            if (!TryGetFileExtent(
                    path, out double minX, out double minY,
                    out double maxX, out double maxY))
                return false;
            width = maxX - minX;
            height = maxY - minY;
            return true;
        }

        /// <summary>mm per unit of the project's length display unit: 1 under a
        /// millimetre project, 304.8 for feet, 25.4 for inches. 1 on failure.</summary>
        private static double SuggestedMm(Document doc)
        {
            try
            {
                if (doc is null) return 1.0;
                var lenUnits = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
                // Internal units are feet: this is the display units per foot.
                double unitsPerFoot = UnitUtils.ConvertFromInternalUnits(1.0, lenUnits);
                // Example: a mm project gives 304.8 units per foot, so 304.8 / 304.8 = 1. Feet
                // gives 1, so 304.8. Metres gives 0.3048, so 1000.
                return unitsPerFoot > 1e-9 ? 304.8 / unitsPerFoot : 1.0;
            }
            catch { return 1.0; }
        }

        /// <summary>Level to host things on for a CAD import: the owner view's level
        /// for a view-specific import, else the import's own level, else the highest
        /// level at or below the import origin (1 mm tolerance).</summary>
        public static ElementId LevelOf(ImportInstance imp)
        {
            try
            {
                if (imp is null) return ElementId.InvalidElementId;
                var doc = imp.Document;

                // A view-specific import belongs to the level of its owner view.
                if (imp.ViewSpecific && imp.OwnerViewId != ElementId.InvalidElementId &&
                    doc.GetElement(imp.OwnerViewId) is View ownerView &&
                    ownerView.GenLevel is Level ownerLevel)
                    return ownerLevel.Id;

                var lv = imp.LevelId;
                if (lv != null && lv != ElementId.InvalidElementId &&
                    doc.GetElement(lv) is Level existing)
                    return existing.Id;

                // The 1 mm tolerance lets a level a hair above the origin count as the import's
                // floor.
                const double eps  = 1.0 / 304.8;   // ≈1 mm
                double origin     = imp.GetTransform().Origin.Z;
                var best = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level)).Cast<Level>()
                    .Where(l => l.Elevation <= origin + eps)
                    .OrderByDescending(l => l.Elevation)          // elevation ≤ origin, highest = floor
                    .FirstOrDefault();
                // Invalid when every level lies above the origin or when no level exists.
                return best?.Id ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>Drawing-units → mm symbol for tags/labels: "" for a mm drawing,
        /// "cm" for ×10, "dm" for ×100, "m" for ×1000, "in" for ×25.4, "ft" for ×304.8.
        /// "" when the ratio can't be named.</summary>
        public static string Symbol(double mmPerUnit)
        {
            // The tolerance is relative, 1e-4 of the candidate, so 1.00005 still counts as mm. A
            // mm drawing and an unnamed ratio both give "".
            if (Approx(mmPerUnit, 1.0))     return "";
            if (Approx(mmPerUnit, 10.0))    return "cm";
            if (Approx(mmPerUnit, 100.0))   return "dm";
            if (Approx(mmPerUnit, 1000.0))  return "m";
            if (Approx(mmPerUnit, 25.4))    return "in";
            if (Approx(mmPerUnit, 304.8))   return "ft";
            return "";
        }

        /// <summary>mm → drawing units (divide by the ratio).
        /// Zero/negative ratio → unchanged (fail safe).</summary>
        public static double ToDrawing(double mm, double mmPerUnit)
            => mmPerUnit > 0 ? mm / mmPerUnit : mm;

        /// <summary>
        /// b must be positive for the tolerance to be meaningful. All callers pass positive
        /// candidates.
        /// </summary>
        private static bool Approx(double a, double b) => Math.Abs(a - b) <= b * 1e-4;

        /// <summary>Predicate: does a point (mm) lie inside the file's drawn extent,
        /// widened by marginMm? Always true when the extent can't be read.</summary>
        public static Func<double, double, bool> InDrawing(
            string path, double mmPerUnit, double marginMm = 500.0)
        {
            try
            {
                // A non-positive ratio is treated as 1, meaning mm.
                double ratio = mmPerUnit > 0 ? mmPerUnit : 1.0;
                if (string.IsNullOrEmpty(path) || !File.Exists(path) ||
                    !TryGetFileExtent(path, out double minX, out double minY,
                                      out double maxX, out double maxY))
                    return (a, b) => true;
                // Extent units become mm and are then widened by the margin. An extent of 0..50 at
                // ratio 1000 with a 500 mm margin accepts x from −500 to 50500.
                double minMm = minX * ratio - marginMm;
                double minMy = minY * ratio - marginMm;
                double maxMx = maxX * ratio + marginMm;
                double maxMy = maxY * ratio + marginMm;
                return (a, b) => a >= minMm && a <= maxMx && b >= minMy && b <= maxMy;
            }
            catch { return (a, b) => true; }
        }

        private static bool TryGetFileExtent(string path,
                                             out double minX, out double minY,
                                             out double maxX, out double maxY)
        {
            minX = minY = maxX = maxY = 0;
            var info = ReadFile(path);
            if (info == null || !info.IsValid) return false;
            minX = info.MinX; minY = info.MinY; maxX = info.MaxX; maxY = info.MaxY;
            return true;
        }

        /// <summary>
        /// MmPerUnit2 is 0 when the header names no supported unit. Min/Max are meaningful only
        /// when IsValid is true.
        /// </summary>
        private sealed class CadFileInfo
        {
            public bool IsValid;
            public double MinX, MinY, MaxX, MaxY;
            public double MmPerUnit2;
        }
    }

    /// <summary>
    /// CAD layer visibility: an entity counts as hidden when its layer is off or frozen.
    /// </summary>
    public static class CadLayers
    {
        public static bool Hidden(ACadSharp.Entities.Entity e, bool inBlock = false)
        {
            // Any failure → NOT hidden (show it).
            try
            {
                var l = e?.Layer;
                // An entity with no layer is shown.
                if (l is null) return false;
                // Inside a block, layer "0" follows the block itself, so it is never hidden here.
                if (inBlock && string.Equals(l.Name, "0", StringComparison.Ordinal))
                    return false;
                const int Frozen = 0b0000_0000_0001;   // layer frozen flag
                // Bit 1 of the DXF layer flags is the frozen bit. A layer that is off or frozen
                // hides the entity.
                return !l.IsOn || ((int)l.Flags & Frozen) != 0;
            }
            catch { return false; }
        }
    }
}

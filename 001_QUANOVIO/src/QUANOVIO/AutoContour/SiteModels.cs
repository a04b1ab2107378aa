/*
 * Holds imported site data: building footprints with optional holes and attributes, and
 * elevation-tagged contour polylines, along with import options and rectangular bounds. Clip
 * bounds can be given in TM metres and converted to longitude/latitude when the source is
 * geographic. SiteAnchorStore keeps one pipe-separated line per document in a text file under the
 * roaming application-data folder, and a save replaces only the matching key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUANOVIO.AutoContour
{
    /// <summary>
    /// 대지(건물배치 + 등고선) 모델 — 원본 좌표계 그대로의 평면 X·Y.
    /// 건물외곽선과 등고선을 한 모델로 모은다. SiteOptions.UnitScale로 단위를 보정한다.
    /// </summary>
    public struct SitePoint
    {
        public double X;
        public double Y;
        public SitePoint(double x, double y) { X = x; Y = y; }
    }

    public class SiteBuilding
    {
        public List<SitePoint> Outline = new List<SitePoint>();
        public List<List<SitePoint>> Holes = new List<List<SitePoint>>();
        public string Name;
        public string Usage;
        public int? Floors;
        public int? Basements;
        public double? Height;
        public string SourceId;
    }

    public class SiteContour
    {
        public double Elevation;
        public List<SitePoint> Points = new List<SitePoint>();
    }

    public class SiteDataset
    {
        public List<SiteBuilding> Buildings = new List<SiteBuilding>();
        public List<SiteContour> Contours = new List<SiteContour>();
        public string Source;
        public KoreanTM.Belt Belt = KoreanTM.Belt.Central; // TM 원점(기본)
    }

    public class SiteOptions
    {
        public double FloorHeight = 3.0;
        public double DefaultHeight = 9.0;
        public TerrainStyle Style;
        public bool MergeIntoOneElement = true;
        public bool CreateTerrain = true;
        public double TerrainPointSpacing = 2.0;
        public int TerrainMaxPoints = 60000;
        public double StepHeight = 5.0;
        public double UnitScale = 1.0;       // 원본 좌표 단위 → m 추가 보정
        public SiteBounds Clip;              // 클리핑 범위(옵션)
    }

    public class SiteBounds
    {
        public double MinX, MinY, MaxX, MaxY;
        /// <summary>
        /// A bounds with zero width or height, such as a single point or points on one axis line,
        /// is not valid.
        /// </summary>
        public bool IsValid => MaxX > MinX && MaxY > MinY;

        /// <summary>
        /// Example: Grow(5) applied to 0..10 on both axes gives −5..15 on each.
        /// </summary>
        public SiteBounds Grow(double m) =>
            new SiteBounds { MinX = MinX - m, MinY = MinY - m, MaxX = MaxX + m, MaxY = MaxY + m };

        /// <summary>
        /// All four edges are inclusive.
        /// </summary>
        public bool Contains(double x, double y) => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;

        public static SiteBounds FromPoints(IEnumerable<SitePoint> pts)
        {
            // Starts at inverted extremes so that the first point sets all four values; an empty
            // sequence returns null instead of these sentinels.
            var b = new SiteBounds { MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue };
            bool any = false;
            foreach (var p in pts)
            {
                if (p.X < b.MinX) b.MinX = p.X; if (p.Y < b.MinY) b.MinY = p.Y;
                if (p.X > b.MaxX) b.MaxX = p.X; if (p.Y > b.MaxY) b.MaxY = p.Y;
                any = true;
            }
            return any ? b : null;
        }

        /// <summary>TM 범위를 벌트에 따라 경도·위도 범위로 바꾼다(lonLat이 false면 그대로).</summary>
        public SiteBounds ToSource(bool lonLat, KoreanTM.Belt belt)
        {
            if (!lonLat) return this;
            var lons = new List<double>();
            var lats = new List<double>();
            // All four corners are converted because constant-easting and constant-northing lines
            // are not constant longitude or latitude, so any corner may hold an extreme.
            var corners = new[] { new[] { MinX, MinY }, new[] { MinX, MaxY }, new[] { MaxX, MinY }, new[] { MaxX, MaxY } };
            foreach (var c in corners)
            {
                KoreanTM.ToLonLat(c[0], c[1], belt, out var lon, out var lat);
                lons.Add(lon); lats.Add(lat);
            }
            return new SiteBounds { MinX = lons.Min(), MaxX = lons.Max(), MinY = lats.Min(), MaxY = lats.Max() };
        }
    }

    /// <summary>
    /// 문서별 기준점 XY를 저장하는 저장소.
    /// 같은 문서는 새 값으로 갱신하고, 다른 문서의 항목은 그대로 보존한다.
    /// </summary>
    public static class SiteAnchorStore
    {
        /// <summary>
        /// Computed on every access and creates the folder when it can; a creation failure is
        /// ignored here and surfaces inside the callers' try blocks.
        /// </summary>
        private static string FilePath
        {
            get
            {
                string dir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "QUANOVIO", "autocontour");
                try { System.IO.Directory.CreateDirectory(dir); } catch { }
                return System.IO.Path.Combine(dir, "anchors.txt");
            }
        }

        /// <summary>
        /// Saved documents are keyed on their lower-cased full path, and unsaved ones on a fixed
        /// prefix plus the title, so two unsaved documents with the same title share an entry. A
        /// null document gives "", which both callers treat as having no key.
        /// </summary>
        private static string Key(Autodesk.Revit.DB.Document d)
        {
            if (d == null) return "";
            string p = d.PathName;
            return string.IsNullOrEmpty(p) ? "(미저장)" + d.Title : p.ToLowerInvariant();
        }

        public static bool TryGet(Autodesk.Revit.DB.Document doc, out double x, out double y)
        {
            // The outputs are zeroed first so they are defined on every false return.
            x = y = 0;
            string k = Key(doc);
            if (k.Length == 0) return false;
            try
            {
                if (!System.IO.File.Exists(FilePath)) return false;
                foreach (var line in System.IO.File.ReadAllLines(FilePath))
                {
                    var p = line.Split('|');
                    // Keys compare case-insensitively and lines without exactly three fields are
                    // skipped. The first matching line decides, and a failed number parse returns
                    // false without checking later lines.
                    if (p.Length == 3 && string.Equals(p[0], k, StringComparison.OrdinalIgnoreCase))
                        return double.TryParse(p[1], System.Globalization.NumberStyles.Any,
                                   System.Globalization.CultureInfo.InvariantCulture, out x) &&
                               double.TryParse(p[2], System.Globalization.NumberStyles.Any,
                                   System.Globalization.CultureInfo.InvariantCulture, out y);
                }
            }
            catch { }
            return false;
        }

        public static void Save(Autodesk.Revit.DB.Document doc, double x, double y)
        {
            string k = Key(doc);
            if (k.Length == 0) return;
            try
            {
                var lines = new System.Collections.Generic.List<string>();
                if (System.IO.File.Exists(FilePath))
                {
                    foreach (var line in System.IO.File.ReadAllLines(FilePath))
                    {
                        var p = line.Split('|');
                        if (p.Length == 3 && string.Equals(p[0], k, StringComparison.OrdinalIgnoreCase))
                            continue; // 같은 키는 새 값으로 교체
                        // Blank lines are dropped and other documents' lines are kept in order;
                        // the new entry is appended last.
                        if (line.Trim().Length > 0) lines.Add(line);
                    }
                }
                // Round-trip "R" formatting with the invariant culture lets TryGet parse back the
                // same double.
                lines.Add(string.Join("|", k,
                    x.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    y.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
                // Any exception in reading or writing is swallowed, so no error reaches the
                // caller.
                QUANOVIO.Shared.SafeFile.WriteAllLines(FilePath, lines, null);
            }
            catch { }
        }
    }
}

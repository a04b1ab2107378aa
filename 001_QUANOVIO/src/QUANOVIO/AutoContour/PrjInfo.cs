/*
 * Reads a .prj WKT text into the projection parameters needed to move coordinates between a source
 * system and a chosen Korean TM belt. Read and Parse return null instead of throwing on a missing
 * file, a read error or blank text. Text that does not start with PROJCS is marked geographic.
 * Otherwise every value that is absent or unparsable keeps its Central-belt default. ToTarget and
 * FromTarget both pass through longitude/latitude, so any parsed source reaches any belt.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace QUANOVIO.AutoContour
{
    /// <summary>
    /// 등고선 원본(.prj)이 쓰는 좌표계 정보(TM 원점 파라미터).
    /// WKT의 PROJCS에서 타원체·중앙경선·가좌표·축척계수를 읽어
    /// TM → 경위도 역변환할 수 있게 한다.
    /// </summary>
    public class PrjInfo
    {
        /// <summary>true면 Tm이 무시되는 경위도 WKT.</summary>
        public bool IsGeographic;

        /// <summary>
        /// Filled only when Parse sees PROJCS; for geographic input it stays default and the
        /// conversions skip it.
        /// </summary>
        public KoreanTM.TmParams Tm;
        public string Name;

        public static PrjInfo Read(string prjPath)
        {
            try
            {
                if (!File.Exists(prjPath)) return null;
                return Parse(File.ReadAllText(prjPath));
            }
            catch { return null; }
        }

        public static PrjInfo Parse(string wkt)
        {
            if (string.IsNullOrWhiteSpace(wkt)) return null;
            var info = new PrjInfo();
            info.Name = ExtractName(wkt) ?? "";

            if (!wkt.TrimStart().StartsWith("PROJCS", StringComparison.OrdinalIgnoreCase))
            {
                info.IsGeographic = true; // GEOGCS 경위도
                return info;
            }

            // 타원체 — 장반경·역편평률
            var sphd = Regex.Match(wkt, "SPHEROID\\[\"[^\"]+\",\\s*([\\d.eE+-]+)\\s*,\\s*([\\d.eE+-]+)", RegexOptions.IgnoreCase);
            // The defaults are GRS80, so a WKT without a SPHEROID keeps the ellipsoid that the
            // Korean belts use.
            double a = 6378137.0, invf = 298.257222101;
            if (sphd.Success)
            {
                Num(sphd.Groups[1].Value, ref a);
                Num(sphd.Groups[2].Value, ref invf);
            }
            info.Tm = new KoreanTM.TmParams
            {
                SemiMajorAxis = a,
                Flattening = invf > 0 ? 1.0 / invf : 1.0 / 298.257222101,
                Lat0 = GetParam(wkt, "latitude_of_origin", 38),
                Lon0 = GetParam(wkt, "central_meridian", 127),
                ScaleFactor = GetParam(wkt, "scale_factor", 1),
                FalseEasting = GetParam(wkt, "false_easting", 200000),
                FalseNorthing = GetParam(wkt, "false_northing", 600000),
            };
            return info;
        }

        private static double GetParam(string wkt, string name, double @default)
        {
            // Matches PARAMETER["name",number] with no space after the comma; a spaced form does
            // not match and the default is returned.
            var m = Regex.Match(wkt,
                @"PARAMETER\[""" + Regex.Escape(name) + @""",([\d.eE+-]+)",
                RegexOptions.IgnoreCase);
            double v = @default;
            if (m.Success) Num(m.Groups[1].Value, ref v);
            return v;
        }

        private static void Num(string s, ref double v)
        {
            // The invariant culture keeps "." as the decimal separator whatever the user locale; a
            // failed parse leaves v at its previous value.
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) v = d;
        }

        private static string ExtractName(string wkt)
        {
            // PROJCS["이름",... 또는 GEOGCS["이름",...
            var m = Regex.Match(wkt, @"^(?:PROJCS|GEOGCS)\[""([^""]+)""");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>TM 원본 XY → 사용자 TM(벌트 target) XY.</summary>
        public void ToTarget(double x, double y, KoreanTM.Belt target, out double tx, out double ty)
        {
            double lon, lat;
            // For geographic sources, x is longitude and y is latitude in degrees.
            if (IsGeographic) { lon = x; lat = y; }
            else KoreanTM.ToLonLat(x, y, Tm, out lon, out lat);
            KoreanTM.ToTM(lon, lat, target, out tx, out ty);
        }

        /// <summary>사용자 TM(벌트 target) XY → TM 원본 XY.</summary>
        public void FromTarget(double tx, double ty, KoreanTM.Belt target, out double x, out double y)
        {
            KoreanTM.ToLonLat(tx, ty, target, out var lon, out var lat);
            if (IsGeographic) { x = lon; y = lat; return; }
            KoreanTM.ToTM(lon, lat, Tm, out x, out y);
        }
    }
}

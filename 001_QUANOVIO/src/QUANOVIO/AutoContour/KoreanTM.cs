/*
 * Converts between geographic longitude/latitude and transverse Mercator grid XY using series
 * expansions on an ellipsoid. The four fixed belts share the GRS80 constants, the 38° origin
 * latitude, unit scale and the 200000/600000 false offsets, and differ only in central meridian.
 * TmParams carries the same inputs for any other origin, and the belt overloads only build
 * TmParams.ForBelt and forward to it. Both directions measure northing from the meridian arc at
 * Lat0, so the origin latitude on the central meridian maps to exactly (FalseEasting,
 * FalseNorthing).
 */
using System;

namespace QUANOVIO.AutoContour
{
    /// <summary>
    /// 대한민국 TM 원점 공통 정의 (Gauss–Krüger).
    /// 경위도 ↔ TM 변환 수식을 한곳에 모은다(타원체 GRS80).
    /// </summary>
    public static class KoreanTM
    {
        // 타원체 GRS80
        private const double Grs80SemiMajorAxis = 6378137.0;
        /// <summary>
        /// Stored as one over the inverse flattening; each conversion derives eccentricity squared
        /// from it as f(2−f).
        /// </summary>
        private const double Grs80Flattening = 1 / 298.257222101;
        // TM 원점
        private const double OriginFalseEasting = 200000.0;
        private const double OriginFalseNorthing = 600000.0;
        private const double OriginScaleFactor = 1.0;
        private const double OriginLatitude = 38.0;

        /// <summary>
        /// The enum values equal the numbers FromEpsg accepts, so casting a Belt to int gives back
        /// the number that FromEpsg maps to it.
        /// </summary>
        public enum Belt
        {
            West = 5185, Central = 5186, East = 5187, EastSea = 5188,
        }

        /// <summary>
        /// Any value other than West, East or EastSea falls through to 127°, including Central and
        /// undefined casts.
        /// </summary>
        public static double CenterMeridianDeg(Belt belt)
        {
            switch (belt)
            {
                case Belt.West: return 125.0;
                case Belt.East: return 129.0;
                case Belt.EastSea: return 131.0;
                default: return 127.0;
            }
        }

        /// <summary>
        /// Returns null for any number outside the four belt values, so callers can tell an
        /// unsupported code apart from Central.
        /// </summary>
        public static Belt? FromEpsg(int epsg)
        {
            switch (epsg)
            {
                case 5185: return Belt.West;
                case 5186: return Belt.Central;
                case 5187: return Belt.East;
                case 5188: return Belt.EastSea;
                default: return null;
            }
        }

        public static void ToTM(double lonDeg, double latDeg, Belt belt, out double x, out double y)
            => ToTM(lonDeg, latDeg, TmParams.ForBelt(belt), out x, out y);

        public static void ToLonLat(double x, double y, Belt belt, out double lonDeg, out double latDeg)
            => ToLonLat(x, y, TmParams.ForBelt(belt), out lonDeg, out latDeg);

        // ------------------------------------------------------------------
        //  임의의 TM 원점(파라미터)에 대한 변환 — .prj(WKT)에서 읽은 좌표계도 처리
        // ------------------------------------------------------------------
        public struct TmParams
        {
            public double SemiMajorAxis;    // 장반경
            public double Flattening;       // 편평률
            public double Lat0;
            public double Lon0; // 중앙경선
            public double ScaleFactor;
            public double FalseEasting;
            public double FalseNorthing;
            /// <summary>한국 TM 벌트 표준 원점.</summary>
            public static TmParams ForBelt(Belt belt) => new TmParams
            {
                SemiMajorAxis = Grs80SemiMajorAxis, Flattening = Grs80Flattening, Lat0 = OriginLatitude, Lon0 = CenterMeridianDeg(belt),
                ScaleFactor = OriginScaleFactor, FalseEasting = OriginFalseEasting, FalseNorthing = OriginFalseNorthing,
            };
        }

        /// <summary>
        /// Forward series: l is the longitude difference in radians scaled by cos(lat). x adds odd
        /// powers of l to the false easting, and y adds the arc difference M−M0 plus even powers.
        /// Example: on the central meridian l is 0, so x equals FalseEasting and y equals
        /// FalseNorthing plus the scaled arc from Lat0.
        /// </summary>
        public static void ToTM(double lonDeg, double latDeg, TmParams p, out double x, out double y)
        {
            // e2 is the first eccentricity squared and ep2 the second; for GRS80, f ≈ 1/298.257
            // gives e2 ≈ 0.00669.
            double e2 = p.Flattening * (2 - p.Flattening), ep2 = e2 / (1 - e2);
            double L = ToRadians(latDeg), Lon = ToRadians(lonDeg), L0 = ToRadians(p.Lon0);
            double sn = Math.Sin(L), cs = Math.Cos(L), tn = Math.Tan(L);
            double N = p.SemiMajorAxis / Math.Sqrt(1 - e2 * sn * sn);
            double t2 = tn * tn, eta2 = ep2 * cs * cs;
            double l = (Lon - L0) * cs;
            double M = MeridianArc(p.SemiMajorAxis, L, e2), M0 = MeridianArc(p.SemiMajorAxis, ToRadians(p.Lat0), e2);
            double l2 = l * l, l3 = l2 * l, l4 = l3 * l, l5 = l4 * l, l6 = l5 * l;
            x = p.FalseEasting + p.ScaleFactor * N * (l
                + (1 - t2 + eta2) * l3 / 6
                + (5 - 18 * t2 + t2 * t2 + 72 * eta2 - 58 * ep2) * l5 / 120);
            y = p.FalseNorthing + p.ScaleFactor * ((M - M0) + N * tn * (l2 / 2
                + (5 - t2 + 9 * eta2 + 4 * eta2 * eta2) * l4 / 24
                + (61 - 58 * t2 + t2 * t2 + 600 * eta2 - 330 * ep2) * l6 / 720));
        }

        /// <summary>
        /// Inverse series: first finds the footpoint latitude Li whose meridian arc matches the
        /// northing. It then corrects latitude by even powers and longitude by odd powers of dx,
        /// the easting offset divided by N1·ScaleFactor.
        /// </summary>
        public static void ToLonLat(double x, double y, TmParams p, out double lonDeg, out double latDeg)
        {
            double e2 = p.Flattening * (2 - p.Flattening), ep2 = e2 / (1 - e2);
            double L0 = ToRadians(p.Lon0);
            double M0 = MeridianArc(p.SemiMajorAxis, ToRadians(p.Lat0), e2);
            // g1 is the rectifying latitude: the unscaled northing above the false northing, plus
            // M0 to measure from the equator, divided by the leading coefficient of MeridianArc.
            double g1 = ((y - p.FalseNorthing) / p.ScaleFactor + M0) / (p.SemiMajorAxis * (1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256));
            // n is the third flattening; the sin(2g1)…sin(8g1) series turns g1 into the footpoint
            // latitude Li.
            double n = (1 - Math.Sqrt(1 - e2)) / (1 + Math.Sqrt(1 - e2)), n2 = n * n, n3 = n2 * n, n4 = n3 * n;
            double Li = g1 + (3 * n / 2 - 27 * n3 / 32) * Math.Sin(2 * g1)
                + (21 * n2 / 16 - 55 * n4 / 32) * Math.Sin(4 * g1)
                + 151 * n3 / 96 * Math.Sin(6 * g1)
                + 1097 * n4 / 512 * Math.Sin(8 * g1);
            double Ls = Math.Sin(Li), Lc = Math.Cos(Li), Lt = Math.Tan(Li);
            double eta2 = ep2 * Lc * Lc, t2 = Lt * Lt;
            double N1 = p.SemiMajorAxis / Math.Sqrt(1 - e2 * Ls * Ls);
            double R1 = p.SemiMajorAxis * (1 - e2) / Math.Pow(1 - e2 * Ls * Ls, 1.5);
            double dx = (x - p.FalseEasting) / (N1 * p.ScaleFactor);
            double dx2 = dx * dx, dx3 = dx2 * dx, dx4 = dx3 * dx, dx5 = dx4 * dx, dx6 = dx5 * dx;
            double latR = Li - (N1 * Lt / R1) * (dx2 / 2
                - (5 + 3 * t2 + 10 * eta2 - 4 * eta2 * eta2 - 9 * ep2) * dx4 / 24
                + (61 + 90 * t2 + 298 * eta2 + 45 * t2 * t2 - 252 * ep2 - 3 * eta2 * eta2) * dx6 / 720);
            // Dividing by cos(Li) turns distance along the parallel into a longitude difference;
            // the result grows without bound as Li nears ±90°.
            double lonR = L0 + (dx - (1 + 2 * t2 + eta2) * dx3 / 6
                + (5 - 2 * eta2 + 28 * t2 - 3 * eta2 * eta2 + 8 * ep2 + 24 * t2 * t2) * dx5 / 120) / Lc;
            latDeg = ToDegrees(latR);
            lonDeg = ToDegrees(lonR);
        }

        // ------------------------------------------------------------------

        private static double MeridianArc(double d, double e, double f)
        {
            double g = f * f, h = g * f;
            return d * ((1 - f / 4 - 3 * g / 64 - 5 * h / 256) * e
                       - (3 * f / 8 + 3 * g / 32 + 45 * h / 1024) * Math.Sin(2 * e)
                       + (15 * g / 256 + 45 * h / 1024) * Math.Sin(4 * e)
                       - (35 * h / 3072) * Math.Sin(6 * e));
        }

        private static double ToRadians(double d) => d * Math.PI / 180;
        private static double ToDegrees(double d) => d * 180 / Math.PI;
    }
}

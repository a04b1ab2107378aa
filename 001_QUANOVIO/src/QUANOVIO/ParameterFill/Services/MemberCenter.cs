/*
 * Finds a member's plan center line in world XY for BeamLocator. Of tries FromLocationCurve first
 * and falls back to FromBoundingBox, which projects the four bottom bounding-box corners onto two
 * grid normals and takes the longer extent as the member's length. InsertPos and AxisSpan supply a
 * LocationPoint position checked against the same corner projection. Points pass through the
 * bounding box's own transform, then the caller's transform t, and Z is dropped or ignored
 * throughout.
 */
using System;
using Autodesk.Revit.DB;

namespace QUANOVIO.ParameterFill.Services
{
    // 部材(梁)の平面上の位置計算
    /// <summary>
    /// 部材1本の平面上の中心線(2 点=両端 + その方向)。
    /// LocationCurve 由来なら線分として伸びがあるが、BBox 由来は合成の線分(Dir へスパン)となる。
    /// </summary>
    public class PlanCenterLine
    {
        /// <summary>
        /// P0 and P1 are flat end points with Z 0, Dir is a unit XY vector, and FromCurve tells
        /// BeamLocator whether to try the node position instead.
        /// </summary>
        public XYZ P0;
        public XYZ P1;
        public XYZ Dir;
        public bool FromCurve;
    }

    /// <summary>
    /// 部材の平面中心線の取得。
    /// 方針 2 段: 1) LocationCurve の線分(伸びを持つ)。 2) BoundingBox の長軸(Curve が取れない梁)。
    /// 部材と通芯はどちらも world 座標に集約して扱う。
    /// </summary>
    public static class MemberCenter
    {
        public const double PosTol = 0.0033; // 平面位置比較の許容(約 1mm、BeamLocator と一致)

        /// <summary>
        /// Unlike a full dot product this skips Z, so points at any height compare alike; (3, 4, 9)
        /// on normal (1, 0, 0) gives 3.
        /// </summary>
        public static double Project(XYZ p, XYZ normal)
        {
            // 平面(XY)上で normal へ投影した座標(Z は無視)。
            return p.X * normal.X + p.Y * normal.Y;
        }

        /// <summary>world 座標で中心線を求める。線分 > BBox の順で取得。</summary>
        public static PlanCenterLine Of(Element el, Transform t, XYZ nA, XYZ dA, XYZ nB, XYZ dB)
        {
            // The bounding box runs only when the curve result is null.
            return FromLocationCurve(el, t) ?? FromBoundingBox(el, t, nA, dA, nB, dB);
        }

        /// <summary>LocationCurve の線分(伸びあり)。取れない/長さがない場合 null。</summary>
        public static PlanCenterLine FromLocationCurve(Element el, Transform t)
        {
            try
            {
                var lc = el?.Location as LocationCurve;
                var curve = lc?.Curve;
                if (curve == null) return null;
                var a = curve.GetEndPoint(0);
                var b = curve.GetEndPoint(1);
                if (t != null && !t.IsIdentity)
                {
                    a = t.OfPoint(a);
                    b = t.OfPoint(b);
                }
                // Z is dropped after the transform so a sloped beam still yields its plan length.
                var A = new XYZ(a.X, a.Y, 0.0);
                var B = new XYZ(b.X, b.Y, 0.0);
                var d = new XYZ(B.X - A.X, B.Y - A.Y, 0.0);
                // A vertical or degenerate curve has no plan length; null lets Of fall back to the
                // bounding box.
                if (d.GetLength() < 1e-9)
                    return null;
                return new PlanCenterLine { Dir = d.Normalize(), P0 = A, P1 = B, FromCurve = true };
            }
            catch
            {
                // Any failure reading the location counts as having no curve.
                return null;
            }
        }

        /// <summary>
        /// BoundingBox の底面 4 角を world 化して長軸を決める(Curve が取れない梁の代替)。
        /// nA / nB 上の外接範囲を求め、伸びの大きい方を長軸とする。
        /// </summary>
        public static PlanCenterLine FromBoundingBox(Element el, Transform t, XYZ nA, XYZ dA, XYZ nB, XYZ dB)
        {
            if (el == null || nA == null || nB == null) return null;
            BoundingBoxXYZ bb = null;
            try { bb = el.get_BoundingBox(null); } catch { }
            if (bb == null || bb.Min == null || bb.Max == null) return null;

            double minA = double.MaxValue, maxA = double.MinValue;
            double minB = double.MaxValue, maxB = double.MinValue;
            // Corners go through the box's own transform first, then t, in the same order as
            // AxisSpan.
            var o = bb.Transform;
            for (int ix = 0; ix < 2; ix++)
            {
                for (int iy = 0; iy < 2; iy++)
                {
                    var p = new XYZ(ix == 0 ? bb.Min.X : bb.Max.X, iy == 0 ? bb.Min.Y : bb.Max.Y, bb.Min.Z);
                    if (o != null && !o.IsIdentity) p = o.OfPoint(p);
                    if (t != null && !t.IsIdentity) p = t.OfPoint(p);
                    // Only the extents along nA and nB are kept, e.g. corners at 0 and 20 on nA
                    // and 3 and 3.5 on nB give spanA 20 and spanB 0.5.
                    double pa = Project(p, nA), pb = Project(p, nB);
                    if (pa < minA) minA = pa;
                    if (pa > maxA) maxA = pa;
                    if (pb < minB) minB = pb;
                    if (pb > maxB) maxB = pb;
                }
            }

            double spanA = maxA - minA, spanB = maxB - minB; // nA 上の伸び / nB 上の伸び
            // A box with no extent on either normal has no length to take.
            if (spanA < 1e-6 && spanB < 1e-6) return null;

            double mb = (minB + maxB) / 2.0, ma = (minA + maxA) / 2.0;
            // In the example spanA wins, so P0 and P1 sit at 0 and 20 on nA at 3.25 on nB; Dir is
            // copied from dB, so BeamLocator finds sine 0 against the axis whose direction is dB.
            // Equal spans choose nA.
            if (spanA >= spanB)
                // 部材は nA 方向に伸びる → 中心線は nA 上の位置が変化し mb が一定
                return new PlanCenterLine { P0 = Edge(minA, mb, nA, nB), P1 = Edge(maxA, mb, nA, nB),
                    Dir = new XYZ(dB.X, dB.Y, 0.0).Normalize(), FromCurve = false };
            else
                // 部材は nB 方向に伸びる → 中心線は nB 上の位置が変化し ma が一定
                return new PlanCenterLine { P0 = Edge(ma, minB, nA, nB), P1 = Edge(ma, maxB, nA, nB),
                    Dir = new XYZ(dA.X, dA.Y, 0.0).Normalize(), FromCurve = false };
        }

        // (pos on nA, pos on nB) を world XY へ戻す
        static XYZ Edge(double pos, double posB, XYZ nA, XYZ nB)
        {
            // Inverts Project only when nA and nB are perpendicular unit vectors.
            return new XYZ(pos * nA.X + posB * nB.X, pos * nA.Y + posB * nB.Y, 0.0);
        }

        /// <summary>
        /// 法線方向(normal)の位置座標。LocationPoint の節点を normal へ投影して得る。
        /// 節点が取得できない、または位置が部材の normal 方向スパンに収まらない場合は false
        /// (呼出側が中心線の位置を使う)。
        /// </summary>
        public static bool InsertPos(Element el, Transform t, XYZ normal, out double pos)
        {
            // Only LocationPoint members have a node; for any other location node stays null and
            // false is returned.
            pos = 0.0;
            XYZ node = null;
            try
            {
                var lp = el?.Location as LocationPoint;
                if (lp != null && lp.Point != null)
                {
                    // Z is zeroed before t, so the transform may reintroduce a Z value, which
                    // Project ignores.
                    node = new XYZ(lp.Point.X, lp.Point.Y, 0.0);
                    if (t != null && !t.IsIdentity) node = t.OfPoint(node);
                }
            }
            catch { }
            if (node == null) return false;
            double loPos = Project(node, normal);

            // 返す位置が BBox の normal 方向スパンに収まるかを検査(外れたら不採用)。
            if (!AxisSpan(el, t, normal, out double spMin, out double spMax)) return false;
            // A node outside the member's extent plus PosTol is rejected, e.g. span 10 to 10.5 and
            // node 10.6 return false.
            if (loPos < spMin - PosTol || loPos > spMax + PosTol) return false;

            pos = loPos;
            return true;
        }

        /// <summary>
        /// 部材の normal 軸上のスパン [lo, hi](BBox 底面 4 角の normal 射影)。
        /// </summary>
        public static bool AxisSpan(Element el, Transform t, XYZ normal, out double lo, out double hi)
        {
            // True is returned whenever a bounding box exists; lo and hi carry the span only then.
            lo = 0.0; hi = 0.0;
            if (el == null || normal == null) return false;
            BoundingBoxXYZ bb = null;
            try { bb = el.get_BoundingBox(null); } catch { }
            if (bb == null || bb.Min == null || bb.Max == null) return false;

            var o = bb.Transform;
            double min = double.MaxValue, max = double.MinValue;
            for (int ix = 0; ix < 2; ix++)
                for (int iy = 0; iy < 2; iy++)
                {
                    var p = new XYZ(ix == 0 ? bb.Min.X : bb.Max.X, iy == 0 ? bb.Min.Y : bb.Max.Y, bb.Min.Z);
                    if (o != null && !o.IsIdentity) p = o.OfPoint(p);
                    if (t != null && !t.IsIdentity) p = t.OfPoint(p);
                    double pos = Project(p, normal);
                    if (pos < min) min = pos;
                    if (pos > max) max = pos;
                }
            lo = min; hi = max;
            return true;
        }
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.Arc, a circular arc, computed for real.
// Point(t) = Center + Radius * (cos t * XDirection + sin t * YDirection); the raw parameter is the angle in radians.
namespace Autodesk.Revit.DB
{
    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, XYZ xDirection, XYZ yDirection)
        {
            Center = center; Radius = radius; XDirection = xDirection; YDirection = yDirection;
        }

        public XYZ Center { get; }
        public double Radius { get; }
        internal XYZ XDirection { get; }
        internal XYZ YDirection { get; }
        internal XYZ Normal => XDirection.CrossProduct(YDirection);

        /// <summary>Arc through three points: its two ends and a point on it between them.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end1 - end0, b = pointOnArc - end0;
            XYZ n = a.CrossProduct(b);
            double n2 = n.DotProduct(n);
            if (n2 < 1e-18) throw new ArgumentException("The points are collinear.");
            // Circumcentre of the triangle (end0, end1, pointOnArc).
            XYZ center = end0 + (b.CrossProduct(n) * a.DotProduct(a) + n.CrossProduct(a) * b.DotProduct(b)) / (2 * n2);
            double radius = center.DistanceTo(end0);
            XYZ x = (end0 - center).Normalize();
            // end0 -> pointOnArc -> end1 runs counterclockwise about b x a = -n, so the sweep is the angle to end1.
            XYZ y = (-n).Normalize().CrossProduct(x);
            var arc = new Arc(center, radius, x, y);
            double end = AngleAround(arc, end1);
            arc.MakeBound(0, end);
            return arc;
        }

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            var arc = new Arc(center, radius, xAxis.Normalize(), yAxis.Normalize());
            arc.MakeBound(startAngle, endAngle);
            return arc;
        }

        private static double AngleAround(Arc arc, XYZ point)
        {
            XYZ v = point - arc.Center;
            double t = Math.Atan2(v.DotProduct(arc.YDirection), v.DotProduct(arc.XDirection));
            return t < 0 ? t + 2 * Math.PI : t;
        }

        protected override XYZ PointAt(double t) => Center + (XDirection * Math.Cos(t) + YDirection * Math.Sin(t)) * Radius;
        protected override XYZ FirstDerivativeAt(double t) => (XDirection * -Math.Sin(t) + YDirection * Math.Cos(t)) * Radius;

        protected override double ClosestParameter(XYZ point)
        {
            double t = AngleAround(this, point);
            // Into [start, start + 2pi); Curve.Project takes the nearer end for angles past the arc's end.
            while (t < _t0) t += 2 * Math.PI;
            while (t - 2 * Math.PI >= _t0) t -= 2 * Math.PI;
            return t;
        }

        protected override Curve Copy()
        {
            var arc = new Arc(Center, Radius, XDirection, YDirection);
            arc.MakeBound(_t0, _t1);
            return arc;
        }

        /// <summary>Same circle with YDirection flipped: angle -t then gives the point angle t gave.</summary>
        protected override Curve ReversedCopy()
        {
            var arc = new Arc(Center, Radius, XDirection, -YDirection);
            arc.MakeBound(-_t1, -_t0);
            return arc;
        }

        protected override Curve TransformedCopy(Transform transform)
        {
            XYZ x = transform.OfVector(XDirection);
            var arc = new Arc(transform.OfPoint(Center), Radius * x.GetLength(), x.Normalize(), transform.OfVector(YDirection).Normalize());
            arc.MakeBound(_t0, _t1);
            return arc;
        }

        public override IList<XYZ> Tessellate()
        {
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(_t1 - _t0) / (Math.PI / 36)));
            var points = new List<XYZ>(n + 1);
            for (int i = 0; i <= n; i++) points.Add(PointAt(_t0 + (_t1 - _t0) * i / n));
            return points;
        }
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.Line, computed for real. Raw parameter = signed distance from Origin along Direction.
namespace Autodesk.Revit.DB
{
    public class Line : Curve
    {
        private Line(XYZ origin, XYZ direction) { Origin = origin; Direction = direction; }

        internal const double ShortCurveTolerance = 0.00256;

        /// <summary>
        /// Internal here, while Revit's Line exposes Origin publicly, so code built against this
        /// stub cannot read a line's origin.
        /// </summary>
        internal XYZ Origin { get; }
        /// <summary>Unit direction.</summary>
        public XYZ Direction { get; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double length = endpoint1.DistanceTo(endpoint2);
            // Revit refuses curves shorter than its short-curve tolerance (about 1/32 inch).
            if (length < ShortCurveTolerance) throw new ArgumentException("Curve length is too small for Revit's tolerance.");
            var line = new Line(endpoint1, (endpoint2 - endpoint1) / length);
            line.MakeBound(0, length);
            return line;
        }

        protected override XYZ PointAt(double t) => Origin + Direction * t;
        protected override XYZ FirstDerivativeAt(double t) => Direction;
        protected override double ClosestParameter(XYZ point) => (point - Origin).DotProduct(Direction);

        protected override Curve Copy()
        {
            var line = new Line(Origin, Direction);
            line.MakeBound(_t0, _t1);
            return line;
        }

        protected override Curve ReversedCopy() => CreateBound(GetEndPoint(1), GetEndPoint(0));

        protected override Curve TransformedCopy(Transform transform) =>
            CreateBound(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)));
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.Curve, a bounded parametric curve, computed for real.
// Raw parameters run from GetEndParameter(0) to GetEndParameter(1); normalized ones from 0 to 1.
namespace Autodesk.Revit.DB
{
    public abstract class Curve : GeometryObject
    {
        protected double _t0;
        protected double _t1;

        /// <summary>Point at raw parameter t.</summary>
        protected abstract XYZ PointAt(double t);
        /// <summary>First derivative at raw parameter t.</summary>
        protected abstract XYZ FirstDerivativeAt(double t);
        /// <summary>Raw parameter of the point of the whole (unbounded) line or circle closest to point.</summary>
        protected abstract double ClosestParameter(XYZ point);
        protected abstract Curve Copy();
        /// <summary>Same curve in the transformed space (rigid or uniformly scaled transforms).</summary>
        protected abstract Curve TransformedCopy(Transform transform);
        protected abstract Curve ReversedCopy();

        public double GetEndParameter(int index) =>
            index == 0 ? _t0 : index == 1 ? _t1 : throw new ArgumentOutOfRangeException(nameof(index));

        public XYZ GetEndPoint(int index) => PointAt(GetEndParameter(index));

        public double Length => FirstDerivativeAt(_t0).GetLength() * Math.Abs(_t1 - _t0);

        private double ToRaw(double parameter, bool normalized) => normalized ? _t0 + parameter * (_t1 - _t0) : parameter;

        public XYZ Evaluate(double parameter, bool normalized) => PointAt(ToRaw(parameter, normalized));

        public IntersectionResult Project(XYZ point)
        {
            double t = ClosestParameter(point);
            if (t < _t0 || t > _t1)
                t = PointAt(_t0).DistanceTo(point) <= PointAt(_t1).DistanceTo(point) ? _t0 : _t1;
            XYZ p = PointAt(t);
            return new IntersectionResult { XYZPoint = p, Parameter = t, Distance = p.DistanceTo(point) };
        }

        public double Distance(XYZ point) => Project(point).Distance;

        public Curve Clone() => Copy();

        public Curve CreateTransformed(Transform transform) => TransformedCopy(transform);

        public Curve CreateReversed() => ReversedCopy();

        public void MakeBound(double startParameter, double endParameter)
        {
            _t0 = startParameter; _t1 = endParameter;
        }

        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    }
}

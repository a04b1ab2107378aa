// Stand-in for Revit's API: Autodesk.Revit.DB.CurveLoop, a chain of curves, computed for real.
// CreateViaOffset handles loops of straight lines only (each line moved sideways, neighbours re-joined at their crossings).
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public CurveLoop() { }

        internal static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (Curve c in curves) loop.Append(c);
            return loop;
        }

        public void Append(Curve curve)
        {
            if (_curves.Count > 0 && !_curves[^1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6))
                throw new ArgumentException("The curve does not start where the loop ends.");
            _curves.Add(curve);
        }

        public int NumberOfCurves() => _curves.Count;

        public bool IsOpen() =>
            _curves.Count == 0 || !_curves[^1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), 1e-6);

        /// <summary>Area vector (normal x area) of a closed planar loop: half the integral of r x dr, exact for lines and arcs.</summary>
        internal static XYZ AreaVector(CurveLoop loop)
        {
            XYZ sum = XYZ.Zero;
            foreach (Curve c in loop)
            {
                XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
                if (c is Arc a)
                {
                    double sweep = a.GetEndParameter(1) - a.GetEndParameter(0);
                    sum += a.Center.CrossProduct(p1 - p0) * 0.5 + a.Normal * (0.5 * a.Radius * a.Radius * sweep);
                }
                else sum += p0.CrossProduct(p1) * 0.5;
            }
            return sum;
        }

        public bool IsCounterclockwise(XYZ normal)
        {
            if (IsOpen()) throw new InvalidOperationException("The curve loop is open.");
            return AreaVector(this).DotProduct(normal) > 0;
        }

        /// <summary>Whether all the points of the (closed) loop lie in one plane, the one its area vector is normal to.</summary>
        internal bool IsPlanar()
        {
            XYZ n = AreaVector(this);
            if (n.GetLength() < 1e-12) return false;
            n = n.Normalize();
            List<XYZ> points = _curves.SelectMany(c => c.Tessellate()).ToList();
            return points.All(p => Math.Abs((p - points[0]).DotProduct(n)) <= 1e-6);
        }

        /// <summary>Moves every line by offsetDist towards direction x normal (outwards for a counterclockwise loop); straight lines only.</summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            var lines = original._curves.Select(c => c as Line ?? throw new ArgumentException("Only straight loops are offset by this stand-in.")).ToList();
            var moved = lines.Select(l =>
            {
                XYZ side = l.Direction.CrossProduct(normal).Normalize() * offsetDist;
                return (Start: l.GetEndPoint(0) + side, End: l.GetEndPoint(1) + side);
            }).ToList();
            bool closed = !original.IsOpen();
            int n = moved.Count;
            var starts = new XYZ[n];
            var ends = new XYZ[n];
            for (int i = 0; i < n; i++) { starts[i] = moved[i].Start; ends[i] = moved[i].End; }
            for (int i = 0; i < n; i++)
            {
                int next = i + 1;
                if (next == n) { if (!closed) break; next = 0; }
                XYZ joint = Crossing(moved[i].Start, moved[i].End, moved[next].Start, moved[next].End, normal) ?? moved[i].End;
                ends[i] = joint;
                starts[next] = joint;
            }
            var loop = new CurveLoop();
            for (int i = 0; i < n; i++) loop._curves.Add(Line.CreateBound(starts[i], ends[i]));
            return loop;
        }

        /// <summary>Crossing of the two infinite lines in the plane of normal; null when parallel.</summary>
        private static XYZ Crossing(XYZ a0, XYZ a1, XYZ b0, XYZ b1, XYZ normal)
        {
            XYZ da = a1 - a0, db = b1 - b0;
            XYZ cross = da.CrossProduct(db);
            double denom = cross.DotProduct(normal);
            if (Math.Abs(denom) < 1e-12 * da.GetLength() * db.GetLength()) return null;
            double t = (b0 - a0).CrossProduct(db).DotProduct(normal) / denom;
            return a0 + da * t;
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

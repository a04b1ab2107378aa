// Stand-in for Revit's API: Autodesk.Revit.DB.PlanarFace, a face lying in a plane.
namespace Autodesk.Revit.DB
{
    public class PlanarFace : Face
    {
        private readonly XYZ _x;
        private readonly XYZ _y;

        internal PlanarFace(XYZ origin, XYZ normal, IEnumerable<CurveLoop> loops) : base(loops)
        {
            Plane plane = Plane.CreateByNormalAndOrigin(normal, origin);
            Origin = origin; FaceNormal = plane.Normal; _x = plane.XVec; _y = plane.YVec;
        }

        public XYZ Origin { get; }
        public XYZ FaceNormal { get; }

        /// <summary>Area enclosed by the outer loop less the inner ones.</summary>
        public override double Area
        {
            get
            {
                List<double> areas = GetEdgesAsCurveLoops().Select(l => Math.Abs(CurveLoop.AreaVector(l).DotProduct(FaceNormal))).ToList();
                return areas.Count == 0 ? 0 : 2 * areas.Max() - areas.Sum();
            }
        }

        /// <summary>The point's foot on the face's plane, or null when it falls outside the face (even-odd test over its loops).</summary>
        public override IntersectionResult Project(XYZ point)
        {
            XYZ v = point - Origin;
            XYZ foot = point - FaceNormal * v.DotProduct(FaceNormal);
            double u = v.DotProduct(_x), w = v.DotProduct(_y);
            bool inside = false;
            foreach (CurveLoop loop in GetEdgesAsCurveLoops())
            {
                List<(double U, double W)> ring = loop.SelectMany(c => c.Tessellate().Skip(1))
                    .Select(p => ((p - Origin).DotProduct(_x), (p - Origin).DotProduct(_y))).ToList();
                for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                {
                    if ((ring[i].W > w) != (ring[j].W > w) &&
                        u < (ring[j].U - ring[i].U) * (w - ring[i].W) / (ring[j].W - ring[i].W) + ring[i].U)
                        inside = !inside;
                }
            }
            return inside ? new IntersectionResult { XYZPoint = foot, Distance = Math.Abs(v.DotProduct(FaceNormal)) } : null;
        }
    }
}

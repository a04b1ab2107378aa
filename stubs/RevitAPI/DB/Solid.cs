// Stand-in for Revit's API: Autodesk.Revit.DB.Solid.
// Only prisms are modelled (GeometryCreationUtilities.CreateExtrusionGeometry): the profile loops and the extrusion vector are kept,
// and Volume, GetBoundingBox, Faces and Edges come from them. Solid booleans and curve intersection are Revit's own
// engine: they give empty results, as does every solid not made by an extrusion.
namespace Autodesk.Revit.DB
{
    public class Solid : GeometryObject
    {
        private readonly List<CurveLoop> _profile;
        private readonly XYZ _extrusion;

        private Solid(List<CurveLoop> profile, XYZ extrusion) { _profile = profile; _extrusion = extrusion; }

        internal static Solid Empty() => new Solid(new List<CurveLoop>(), XYZ.Zero);

        internal static Solid Prism(IEnumerable<CurveLoop> profile, XYZ extrusion) => new Solid(profile.ToList(), extrusion);

        private bool IsEmpty => _profile.Count == 0;

        /// <summary>Net profile area: the largest loop is the outer one, every other loop a hole in it.</summary>
        private double ProfileArea()
        {
            List<double> areas = _profile.Select(l => CurveLoop.AreaVector(l).GetLength()).ToList();
            return areas.Count == 0 ? 0 : 2 * areas.Max() - areas.Sum();
        }

        private CurveLoop Outer() => _profile.OrderByDescending(l => CurveLoop.AreaVector(l).GetLength()).First();

        private XYZ ProfileNormal() => CurveLoop.AreaVector(Outer()).Normalize();

        public double Volume => IsEmpty ? 0 : ProfileArea() * Math.Abs(_extrusion.DotProduct(ProfileNormal()));

        public FaceArray Faces => new FaceArray(IsEmpty ? Enumerable.Empty<Face>() : BuildFaces());

        public EdgeArray Edges
        {
            get
            {
                var edges = new List<Edge>();
                Transform up = Transform.CreateTranslation(_extrusion);
                foreach (CurveLoop loop in _profile)
                    foreach (Curve c in loop)
                    {
                        edges.Add(new Edge(c));
                        edges.Add(new Edge(c.CreateTransformed(up)));
                        edges.Add(new Edge(Line.CreateBound(c.GetEndPoint(0), c.GetEndPoint(0) + _extrusion)));
                    }
                return new EdgeArray(edges);
            }
        }

        private IEnumerable<Face> BuildFaces()
        {
            Transform up = Transform.CreateTranslation(_extrusion);
            XYZ n = ProfileNormal();
            // Caps face away from the solid: the bottom against the extrusion, the top along it.
            XYZ outward = _extrusion.DotProduct(n) >= 0 ? n : -n;
            XYZ origin = _profile[0].First().GetEndPoint(0);
            yield return new PlanarFace(origin, -outward, _profile);
            yield return new PlanarFace(origin + _extrusion, outward, _profile.Select(l => CurveLoop.Create(l.Select(c => c.CreateTransformed(up)).ToList())).ToList());
            CurveLoop outer = Outer();
            foreach (CurveLoop loop in _profile)
            {
                // Side normals leave the solid: away from the outer loop's inside, into each hole.
                double turn = Math.Sign(CurveLoop.AreaVector(loop).DotProduct(_extrusion)) * (loop == outer ? 1 : -1);
                foreach (Curve c in loop)
                {
                    XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
                    Curve top = c.CreateTransformed(up);
                    var side = CurveLoop.Create(new List<Curve>
                    {
                        c.Clone(), Line.CreateBound(p1, p1 + _extrusion), top.CreateReversed(), Line.CreateBound(p0 + _extrusion, p0),
                    });
                    if (c is Arc a)
                    {
                        XYZ axis = _extrusion.Normalize();
                        double area = a.Length * Math.Abs(_extrusion.DotProduct(a.Normal));
                        yield return new CylindricalFace(axis, a.XDirection * a.Radius, a.YDirection * a.Radius, area, new[] { side });
                    }
                    else
                    {
                        XYZ normal = (p1 - p0).CrossProduct(_extrusion).Normalize() * turn;
                        yield return new PlanarFace(p0, normal, new[] { side });
                    }
                }
            }
        }

        /// <summary>Axis-aligned box around the prism; null for an empty solid.</summary>
        public BoundingBoxXYZ GetBoundingBox()
        {
            if (IsEmpty) return null;
            var points = _profile.SelectMany(l => l.SelectMany(c => c.Tessellate())).ToList();
            points.AddRange(points.Select(p => p + _extrusion).ToList());
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options) => new SolidCurveIntersection();

        internal Solid Transformed(Transform transform) =>
            new Solid(_profile.Select(l => CurveLoop.Create(l.Select(c => c.CreateTransformed(transform)).ToList())).ToList(), transform.OfVector(_extrusion));
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.Face, a bounded face of a solid given by its edge loops.
// Triangulating faces is Revit's own engine: Triangulate gives an empty mesh. Project is computed on planar faces only (others give null).
namespace Autodesk.Revit.DB
{
    public abstract class Face : GeometryObject
    {
        private readonly List<CurveLoop> _loops;

        protected Face(IEnumerable<CurveLoop> loops) { _loops = loops.ToList(); }

        public abstract double Area { get; }
        public ElementId MaterialElementId { get; } = ElementId.InvalidElementId;

        public IList<CurveLoop> GetEdgesAsCurveLoops() =>
            _loops.Select(l => CurveLoop.Create(l.Select(c => c.Clone()).ToList())).ToList();

        /// <summary>The face's point nearest to the given one, or null.</summary>
        public virtual IntersectionResult Project(XYZ point) => null;

        public Mesh Triangulate(double levelOfDetail) => new Mesh(Array.Empty<XYZ>(), Array.Empty<int[]>());
    }
}

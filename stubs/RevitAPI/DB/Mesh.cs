// Stand-in for Revit's API: Autodesk.Revit.DB.Mesh, a triangle mesh (vertices and index triples).
// Meshes come from Revit's own engine (face triangulation, shape building), so the stand-in's are empty.
namespace Autodesk.Revit.DB
{
    public class Mesh : GeometryObject
    {
        private readonly List<XYZ> _vertices;
        private readonly List<int[]> _triangles;

        internal Mesh(IEnumerable<XYZ> vertices, IEnumerable<int[]> triangles)
        {
            _vertices = vertices.ToList();
            _triangles = triangles.ToList();
        }

        public IList<XYZ> Vertices => _vertices;
        public int NumTriangles => _triangles.Count;
        public ElementId MaterialElementId { get; } = ElementId.InvalidElementId;

        public MeshTriangle get_Triangle(int index)
        {
            int[] t = _triangles[index];
            return new MeshTriangle(t, t.Select(i => _vertices[i]).ToArray());
        }
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.MeshTriangle, one triangle of a Mesh.
namespace Autodesk.Revit.DB
{
    public class MeshTriangle
    {
        private readonly int[] _indices;
        private readonly XYZ[] _vertices;

        internal MeshTriangle(int[] indices, XYZ[] vertices) { _indices = indices; _vertices = vertices; }

        public uint get_Index(int idx) => (uint)_indices[idx];
        public XYZ get_Vertex(int idx) => _vertices[idx];
    }
}

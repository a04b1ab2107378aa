// Stand-in for Revit's API: Autodesk.Revit.DB.TessellatedFace, one planar polygon given to a TessellatedShapeBuilder.
namespace Autodesk.Revit.DB
{
    public class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> vertices, ElementId materialId) { Vertices = vertices.ToList(); MaterialId = materialId; }

        internal IList<XYZ> Vertices { get; }
        internal ElementId MaterialId { get; }
    }
}

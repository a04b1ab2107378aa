// Stand-in for Revit's API: Autodesk.Revit.DB.Edge, an edge of a solid along a curve.
namespace Autodesk.Revit.DB
{
    public class Edge : GeometryObject
    {
        private readonly Curve _curve;

        internal Edge(Curve curve) { _curve = curve; }

        public IList<XYZ> Tessellate() => _curve.Tessellate();
    }
}

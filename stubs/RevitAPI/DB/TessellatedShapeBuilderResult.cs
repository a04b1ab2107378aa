// Stand-in for Revit's API: Autodesk.Revit.DB.TessellatedShapeBuilderResult; shape building is Revit's own engine, so it holds no geometry.
namespace Autodesk.Revit.DB
{
    public class TessellatedShapeBuilderResult
    {
        internal TessellatedShapeBuilderResult() { }

        public IList<GeometryObject> GetGeometricalObjects() => new List<GeometryObject>();
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.GeometryInstance, geometry placed by a transform.
// Revit makes these during geometry extraction (its own engine); the stand-in never does, so none exist at run time.
namespace Autodesk.Revit.DB
{
    public class GeometryInstance : GeometryObject
    {
        private GeometryInstance() { }

        public Transform Transform { get; } = Transform.Identity;

        public GeometryElement GetInstanceGeometry() => GeometryElement.Empty();
        public GeometryElement GetSymbolGeometry() => GeometryElement.Empty();
    }
}

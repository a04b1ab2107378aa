// Stand-in for Revit's API: Autodesk.Revit.DB.SketchPlane, an element holding a plane.
namespace Autodesk.Revit.DB
{
    public class SketchPlane : Element
    {
        private Plane _plane;

        protected internal SketchPlane() { }

        public static SketchPlane Create(Document document, Plane plane) => document.AddElement(new SketchPlane { _plane = plane });

        public Plane GetPlane() => _plane;
    }
}

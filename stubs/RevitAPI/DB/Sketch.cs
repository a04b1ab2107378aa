// Stand-in for Revit's API: Autodesk.Revit.DB.Sketch, a sketch owned by a wall, floor or ceiling; its profile is made of
// the model curves that belong to it, chained into loops in the order they were drawn.
namespace Autodesk.Revit.DB
{
    public class Sketch : Element
    {
        protected internal Sketch() { }

        internal ElementId OwnerId { get; private set; } = ElementId.InvalidElementId;
        internal ElementId SketchPlaneId { get; private set; } = ElementId.InvalidElementId;

        public SketchPlane SketchPlane => Document?.GetElement(SketchPlaneId) as SketchPlane;

        public CurveArrArray Profile
        {
            get
            {
                var result = new CurveArrArray();
                CurveArray loop = null;
                XYZ loopStart = null, last = null;
                foreach (var mc in Document.AllElements.OfType<CurveElement>().Where(c => c.SketchId == Id))
                {
                    var curve = mc.GeometryCurve;
                    bool continues = last != null && last.IsAlmostEqualTo(curve.GetEndPoint(0)) && !last.IsAlmostEqualTo(loopStart);
                    if (loop == null || !continues)
                    {
                        loop = new CurveArray();
                        result.Append(loop);
                        loopStart = curve.GetEndPoint(0);
                    }
                    loop.Append(curve);
                    last = curve.GetEndPoint(1);
                }
                return result;
            }
        }

        protected internal override bool DependsOn(ElementId id) => base.DependsOn(id) || OwnerId == id;

        internal static Sketch Create(Document document, ElementId ownerId, Plane plane, IEnumerable<Curve> curves)
        {
            var sketchPlane = SketchPlane.Create(document, plane);
            var sketch = document.AddElement(new Sketch { OwnerId = ownerId, SketchPlaneId = sketchPlane.Id });
            foreach (var c in curves) document.AddElement(new ModelCurve(c, sketchPlane.Id) { SketchId = sketch.Id });
            return sketch;
        }

        internal static Sketch CreateFromLoops(Document document, ElementId ownerId, IList<CurveLoop> loops)
        {
            var curves = loops.SelectMany(l => l).ToList();
            var origin = curves.Count > 0 ? curves[0].GetEndPoint(0) : XYZ.Zero;
            return Create(document, ownerId, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, origin), curves);
        }
    }
}

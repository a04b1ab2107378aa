// Stand-in for Revit's API: Autodesk.Revit.DB.CurveElement, the base of model and detail curves, keeping its curve and sketch plane.
namespace Autodesk.Revit.DB
{
    public class CurveElement : Element
    {
        protected internal CurveElement() { }

        internal CurveElement(Curve curve, ElementId sketchPlaneId)
        {
            GeometryCurve = curve;
            SketchPlaneId = sketchPlaneId;
            Location = new LocationCurve(curve);
        }

        public Curve GeometryCurve
        {
            get => (Location as LocationCurve)?.Curve;
            set => Location = new LocationCurve(value);
        }

        internal ElementId SketchPlaneId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in only: the sketch the curve belongs to.</summary>
        internal ElementId SketchId { get; set; } = ElementId.InvalidElementId;

        protected internal override bool DependsOn(ElementId id) => base.DependsOn(id) || SketchId == id;
    }
}

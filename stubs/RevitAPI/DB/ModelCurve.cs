// Stand-in for Revit's API: Autodesk.Revit.DB.ModelCurve, a model line.
namespace Autodesk.Revit.DB
{
    public class ModelCurve : CurveElement
    {
        protected internal ModelCurve() { }

        internal ModelCurve(Curve curve, ElementId sketchPlaneId) : base(curve, sketchPlaneId) { }
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.LocationCurve, a curve location (walls, beams, lines).
namespace Autodesk.Revit.DB
{
    public class LocationCurve : Location
    {
        /// <summary>Stand-in only: made by creation calls, or by a test for an element only Revit places.</summary>
        public LocationCurve(Curve curve) { Curve = curve; }

        public Curve Curve { get; set; }

        internal override void Apply(Transform transform) => Curve = Curve.CreateTransformed(transform);
    }
}

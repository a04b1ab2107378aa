// Stand-in for Revit's API: Autodesk.Revit.DB.SolidCurveIntersection, the pieces of a curve inside a solid.
// Intersecting solids is Revit's own engine: the stand-in's results hold no segment.
namespace Autodesk.Revit.DB
{
    public class SolidCurveIntersection
    {
        private readonly List<Curve> _segments = new List<Curve>();

        internal SolidCurveIntersection() { }

        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.BoundingBoxIntersectsFilter, elements whose bounding box meets an outline.
namespace Autodesk.Revit.DB
{
    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted = false) : this(outline, 0.0, inverted) { }

        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted = false) : base(inverted)
        {
            Outline = outline;
            Tolerance = tolerance;
        }

        internal Outline Outline { get; }
        internal double Tolerance { get; }

        internal override bool Matches(Element element)
        {
            var box = element.get_BoundingBox(null);
            if (box == null) return false;
            XYZ lo = Outline.MinimumPoint, hi = Outline.MaximumPoint, bMin = box.Transform.OfPoint(box.Min), bMax = box.Transform.OfPoint(box.Max);
            return Math.Min(bMin.X, bMax.X) <= hi.X + Tolerance && Math.Max(bMin.X, bMax.X) >= lo.X - Tolerance
                && Math.Min(bMin.Y, bMax.Y) <= hi.Y + Tolerance && Math.Max(bMin.Y, bMax.Y) >= lo.Y - Tolerance
                && Math.Min(bMin.Z, bMax.Z) <= hi.Z + Tolerance && Math.Max(bMin.Z, bMax.Z) >= lo.Z - Tolerance;
        }
    }
}

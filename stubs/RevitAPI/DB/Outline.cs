// Stand-in for Revit's API: Autodesk.Revit.DB.Outline, an axis-aligned box given by its two corners.
namespace Autodesk.Revit.DB
{
    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }

        internal XYZ MinimumPoint { get; }
        internal XYZ MaximumPoint { get; }
    }
}

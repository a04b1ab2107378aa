// Stand-in for Revit's API: Autodesk.Revit.DB.IntersectionResult, the result of a projection or intersection.
namespace Autodesk.Revit.DB
{
    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }
}

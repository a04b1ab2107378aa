// Stand-in for Revit's API: Autodesk.Revit.DB.ExtrusionAnalyzer. Analysing a solid's extrusion is Revit's own engine:
// the analyzer finds no base face.
namespace Autodesk.Revit.DB
{
    public class ExtrusionAnalyzer
    {
        private ExtrusionAnalyzer() { }

        public static ExtrusionAnalyzer Create(Solid solid, Plane plane, XYZ direction) => new ExtrusionAnalyzer();

        public Face GetExtrusionBase() => null;
    }
}

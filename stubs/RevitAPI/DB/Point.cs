// Stand-in for Revit's API: Autodesk.Revit.DB.Point, a point geometry object (the code only names the type).
namespace Autodesk.Revit.DB
{
    public class Point : GeometryObject
    {
        private Point() { }
    }
}

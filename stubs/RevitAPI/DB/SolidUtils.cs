// Stand-in for Revit's API: Autodesk.Revit.DB.SolidUtils.
namespace Autodesk.Revit.DB
{
    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) => solid.Transformed(transform);
    }
}

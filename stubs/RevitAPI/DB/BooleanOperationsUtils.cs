// Stand-in for Revit's API: Autodesk.Revit.DB.BooleanOperationsUtils.
// Solid booleans are Revit's own engine: the result here is always an empty solid.
namespace Autodesk.Revit.DB
{
    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType) => Solid.Empty();
    }
}

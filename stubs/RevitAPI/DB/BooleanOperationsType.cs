// Stand-in for Revit's API: Autodesk.Revit.DB.BooleanOperationsType.
namespace Autodesk.Revit.DB
{
    public enum BooleanOperationsType
    {
        Difference = 1,
        Intersect = 2,
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.BooleanOperationsType.
namespace Autodesk.Revit.DB
{
    public enum BooleanOperationsType
    {
        Union = 0,
        Difference = 1,
        Intersect = 2,
    }
}

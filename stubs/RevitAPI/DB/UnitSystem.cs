// Stand-in for Revit's API: Autodesk.Revit.DB.UnitSystem.
namespace Autodesk.Revit.DB
{
    public enum UnitSystem
    {
        Imperial = 0,
        Metric = 1,
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.SolidCurveIntersectionOptions.
namespace Autodesk.Revit.DB
{
    public class SolidCurveIntersectionOptions
    {
    }
}

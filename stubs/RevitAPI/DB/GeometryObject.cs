// Stand-in for Revit's API: Autodesk.Revit.DB.GeometryObject, the base of every geometry type.
namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject
    {
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.SpatialElement, the base of rooms, areas and spaces.
namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        protected internal SpatialElement() { }
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.SolidOptions, the material and graphics style given to a created solid.
namespace Autodesk.Revit.DB
{
    public class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { }
    }
}

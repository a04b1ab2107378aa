// Stand-in for Revit's API: Autodesk.Revit.DB.CategoryType.
namespace Autodesk.Revit.DB
{
    public enum CategoryType
    {
        Model = 1,
        Annotation = 2,
    }
}

// Stand-in for Revit's API: Autodesk.Revit.DB.ImageFileType, an image export file type.
namespace Autodesk.Revit.DB
{
    public enum ImageFileType
    {
        PNG
    }
}

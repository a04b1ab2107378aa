// Stand-in for Revit's API: Autodesk.Revit.DB.ImageResolution, an image export resolution.
namespace Autodesk.Revit.DB
{
    public enum ImageResolution
    {
        DPI_150
    }
}

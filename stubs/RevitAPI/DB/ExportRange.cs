// Stand-in for Revit's API: Autodesk.Revit.DB.ExportRange, which views an image export covers.
namespace Autodesk.Revit.DB
{
    public enum ExportRange
    {
        SetOfViews
    }
}

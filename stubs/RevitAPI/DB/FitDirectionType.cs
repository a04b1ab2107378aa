// Stand-in for Revit's API: Autodesk.Revit.DB.FitDirectionType, the direction an exported image fits.
namespace Autodesk.Revit.DB
{
    public enum FitDirectionType
    {
        Horizontal
    }
}

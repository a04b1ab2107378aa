// Stand-in for Revit's API: Autodesk.Revit.DB.ViewFamily, the family of a view type.
namespace Autodesk.Revit.DB
{
    public enum ViewFamily
    {
        Invalid,
        ThreeDimensional
    }
}

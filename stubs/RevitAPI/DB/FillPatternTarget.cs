// Stand-in for Revit's API: Autodesk.Revit.DB.FillPatternTarget, what a fill pattern is for (Drafting is the default value).
namespace Autodesk.Revit.DB
{
    public enum FillPatternTarget
    {
        Drafting,
        Model
    }
}

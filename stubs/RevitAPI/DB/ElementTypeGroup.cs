// Stand-in for Revit's API: Autodesk.Revit.DB.ElementTypeGroup (named after the type classes it stands for).
namespace Autodesk.Revit.DB
{
    public enum ElementTypeGroup
    {
        WallType = 1,
    }
}

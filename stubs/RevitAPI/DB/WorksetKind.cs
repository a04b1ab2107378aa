// Stand-in for Revit's API: Autodesk.Revit.DB.WorksetKind.
namespace Autodesk.Revit.DB
{
    public enum WorksetKind
    {
        OtherWorkset = 0,
        UserWorkset = 1,
    }
}

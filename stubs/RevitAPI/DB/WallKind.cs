// Stand-in for Revit's API: Autodesk.Revit.DB.WallKind, the kind of a wall type.
namespace Autodesk.Revit.DB
{
    public enum WallKind
    {
        Basic,
        Curtain
    }
}

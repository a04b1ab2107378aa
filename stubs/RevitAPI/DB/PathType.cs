// Stand-in for Revit's API: Autodesk.Revit.DB.PathType, how an external file reference keeps its path.
namespace Autodesk.Revit.DB
{
    public enum PathType
    {
        Relative = 0,
        Absolute = 1,
        Server = 2,
    }
}
